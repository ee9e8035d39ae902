using System ;
using System.Collections.Generic ;

namespace Rql.Execution
{
    // Distinct identifies rows by value: numbers, strings, rows, lists and structs compare
    // value by value, and the hash agrees with that equality. Other objects keep reference
    // identity. Walks are depth-capped and guarded against throwing getters.
    internal sealed class DistinctComparer : IEqualityComparer<object?>
    {
        private readonly TypeModel _model ;
        /// <summary>
        /// Struct walks stop after three nested levels; past that point StructEquals reads as equal
        /// and Hash stops adding members.
        /// </summary>
        private const int MaxStructKeyDepth = 3 ;
        /// <summary>
        /// Shared across calls, so one comparer instance should not be used from several threads at
        /// once.
        /// </summary>
        private int _structDepth ;
        public DistinctComparer(TypeModel model) { _model = model ; }

        public new bool Equals(object? a, object? b) => Equals(a, b, 0) ;

        private bool Equals(object? a, object? b, int depth)
        {
            if (a is null || b is null) return a is null && b is null ;
            // Numbers compare by numeric value, so equal values stored as different numeric types
            // count as the same.
            if (V.TryNumber(a, out var na) && V.TryNumber(b, out var nb)) return na.Equals(nb) ;
            if (a is Enum && b is Enum) return a.Equals(b) ;
            if (V.IsString(a) && V.IsString(b)) return V.AsString(a) == V.AsString(b) ;
            if (a is bool ba && b is bool bb) return ba == bb ;
            if (a is RowValue ra && b is RowValue rb)
            {
                if (ra.Values.Length != rb.Values.Length) return false ;
                for (int i = 0 ; i < ra.Values.Length ; i++)
                    if (!Equals(ra.Values[i], rb.Values[i], depth)) return false ;
                return true ;
            }
            if (V.IsList(a) && V.IsList(b))
            {
                if (ReferenceEquals(a, b)) return true ;        // cycle guard
                // Past 32 nested list levels, lists that are not the same instance count as
                // different rows.
                if (depth >= 32) return false ;   // beyond the depth cap: not equal
                var la = System.Linq.Enumerable.ToList(V.Iterate(a!)) ;
                var lb = System.Linq.Enumerable.ToList(V.Iterate(b!)) ;
                if (la.Count != lb.Count) return false ;
                for (int i = 0 ; i < la.Count ; i++)
                    if (!Equals(_model.Live(la[i]), _model.Live(lb[i]), depth + 1)) return false ;
                return true ;
            }
            if (a.GetType().IsValueType && a.GetType() == b.GetType())
            {
                var info = _model.Info(a.GetType()) ; // implicit $ for a struct is its own value
                // Value types that the model doesn't treat as structs fall back to their own
                // Equals.
                if (!info.IsStruct) return a.Equals(b) ;
                return StructEquals(info, a, b, depth) ;
            }
            return ReferenceEquals(a, b) ;
        }

        /// <summary>
        /// One shared instance, so two failing reads compare by reference as equal.
        /// </summary>
        private static readonly object Threw = new object();   // distinct getter-failure marker
        // Value equality across the implicit members, skipping members of the struct's own
        // type. Number-like members compare rounded (see Rounded); everything else goes
        // through the same structural Equals.
        private bool StructEquals(TypeInfo info, object a, object b, int depth)
        {
            // Nesting budget: mutually recursive structs don't blow the stack; beyond it
            // they read as equal, and the hash stops at the same point.
            if (info.ImplicitMembers.Count == 0) return a.Equals(b) ;
            // Past the budget a struct reads as equal; Hash stops at the same depth, so equal
            // values still hash alike.
            if (_structDepth >= MaxStructKeyDepth) return true ;
            _structDepth++;
            try
            {
                foreach (var m in info.ImplicitMembers)
                {
                    // Members of the struct's own type are skipped here and in Hash alike, which
                    // keeps the two in step.
                    if (m.Type == info.Type) continue;
                    var va = Read(m, a); var vb = Read(m, b);
                    if (V.TryNumber(va, out var na, out var na32) && V.TryNumber(vb, out var nb, out var nb32))
                    {
                        // Rounding absorbs tiny float differences, e.g. 0.1 + 0.2 and 0.3 both
                        // round to 0.3 at 12 digits.
                        if (Rounded(na, na32).Equals(Rounded(nb, nb32))) continue;
                        return false;
                    }
                    if (!Equals(va, vb, depth + 1)) return false;
                }
                return true;
            }
            finally { _structDepth--; }
        }

        /// <summary>
        /// Only out-of-memory gets past this; any other getter exception becomes Threw.
        /// </summary>
        private object? Read(MemberAccessor m, object owner)
        {
            // A getter that throws reads as the shared Threw marker, so two failing reads
            // of the same member compare (and hash) alike.
            try { return _model.Live(m.Getter!(owner)) ; }
            catch (Exception e) when (e is not OutOfMemoryException) { return Threw; }
        }

        // Rounded value of a number: 6 significant digits single-precision, 12 double;
        // magnitudes below 1e-6 (single) or 1e-9 (double) read as 0. NaN and infinities
        // stay as they are.
        internal static double Rounded(double d, bool single)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return d ;
            // Without this cut-off, tiny leftovers such as 1e-12 would keep their own digits and
            // never equal 0.
            if (Math.Abs(d) < (single ? 1e-6 : 1e-9)) return 0 ;
            // Going through G6 or G12 text and back gives the same double for values that agree to
            // that many digits.
            return double.Parse(single
                ? ((double)(float)d).ToString("G6", System.Globalization.CultureInfo.InvariantCulture)
                : d.ToString("G12", System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) ;
        }

        public int GetHashCode(object? o) => Hash(o, 0) ;

        /// <summary>Hash that agrees with the structural Equals relation: any two equal
        /// values collide.</summary>
        private int Hash(object? o, int depth)
        {
            if (o is null) return 0 ;
            if (V.TryNumber(o, out var d)) return d.GetHashCode() ;
            if (V.IsString(o)) return V.AsString(o).GetHashCode() ;
            if (o is RowValue r)
            {
                int h = r.Values.Length ;
                // The seed is the row length, so rows that differ only in length tend to hash
                // apart.
                foreach (var v in r.Values) h = h * 31 + Hash(v, depth) ;
                return h ;
            }
            if (V.IsList(o))
            {
                int h = 17 ;
                // Stops at the same depth as Equals, so lists that Equals can still check keep
                // matching hashes.
                if (depth >= 32) return h ;   // stable per-node hash; Equals decides
                foreach (var item in V.Iterate(o)) h = h * 31 + Hash(_model.Live(item), depth + 1) ;
                return h ;
            }
            if (o.GetType().IsValueType)
            {
                var info = _model.Info(o.GetType()) ; // implicit $ for a struct is its own value
                if (!info.IsStruct || info.ImplicitMembers.Count == 0) return o.GetHashCode() ;
                // The type's hash is the seed, so a struct cut off by the depth budget still
                // hashes by its type, which Equals also requires.
                int h = o.GetType().GetHashCode();
                if (_structDepth >= MaxStructKeyDepth) return h ;
                _structDepth++;
                try
                {
                    foreach (var m in info.ImplicitMembers)
                    {
                        if (m.Type == info.Type) continue;
                        var mv = Read(m, o);
                        if (V.TryNumber(mv, out var num, out var single))
                            h = h * 31 + Rounded(num, single).GetHashCode();   // same rounding as Equals
                        else if (mv == Threw)
                            h = h * 31 + 1; // same marker as Equals: a failing getter stays consistent
                        else h = h * 31 + Hash(mv, depth + 1);
                    }
                    return h ;
                }
                finally { _structDepth--; }
            }
            // Anything else is identified by reference.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
