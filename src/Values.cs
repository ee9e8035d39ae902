using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rql.Execution
{
    /// <summary>
    /// The query's own missing sentinel: NOT .NET null.
    /// </summary>
    public sealed class Missing
    {
        /// <summary>
        /// Private constructor keeps Value as the only instance, so a reference comparison or type
        /// test identifies missing.
        /// </summary>
        private Missing() { }

        public static readonly Missing Value = new Missing();

        public override string ToString()
        {
            return "missing";
        }
    }

    /// <summary>RQL's own unknown sentinel.</summary>
    public sealed class Unknown
    {
        /// <summary>
        /// Private constructor keeps Value as the only instance.
        /// </summary>
        private Unknown() { }

        public static readonly Unknown Value = new Unknown();

        public override string ToString()
        {
            return "unknown";
        }
    }

    /// <summary>
    /// A first-class RQL error value. It counts as absent like missing, but stays distinct
    /// from Missing.
    /// </summary>
    public sealed class RqlError
    {
        public RqlError(string code, string detail = null)
        {
            Code = code;
            Detail = detail;
        }

        public string Code { get; }
        public string Detail { get; }

        public override string ToString()
        {
            return "error(" + Code + ")";
        }
    }

    /// <summary>
    /// A map entry pair. Entries that are map-owned carry an Origin recording the root,
    /// the prefix chain and the holder they came from.
    /// </summary>
    public sealed class MapEntry
    {
        public MapEntry(object key, object value)
        {
            Key = key;
            Value = value;
        }

        internal MapEntry(object key, object value, EntryOrigin origin)
            : this(key, value)
        {
            // Only internal code can attach an origin. Entries built through the public
            // constructor have a null Origin.
            Origin = origin;
        }

        public object Key { get; }
        public object Value { get; }
        internal EntryOrigin Origin { get; }
    }

    internal sealed class EntryOrigin
    {
        public EntryOrigin(object root, IReadOnlyList<Segment> prefix, object holder)
        {
            Root = root;
            Prefix = prefix;
            Holder = holder;
        }

        public object Root { get; }
        public IReadOnlyList<Segment> Prefix { get; }
        public object Holder { get; }
    }

    internal static class V
    {
        /// <summary>
        /// Booleans are boxed once and shared, so Bool never allocates.
        /// </summary>
        public static readonly object True = true;
        public static readonly object False = false;

        public static object Bool(bool b)
        {
            return b ? True : False;
        }

        public static bool IsAbsent(object v)
        {
            // Error and unknown are treated as absent in the same way as missing, while .NET null
            // is not absent.
            return v is Missing || v is RqlError || v is Unknown;
        }

        public static bool IsNumber(object v)
        {
            return v != null && IsNumericType(v.GetType());
        }

        public static bool IsNumericType(Type t)
        {
            TypeCode tc = Type.GetTypeCode(t);
            // TypeCode orders SByte through Decimal contiguously, covering every built-in numeric
            // type. Enums report their underlying integral TypeCode, so they are excluded
            // explicitly.
            return (tc >= TypeCode.SByte && tc <= TypeCode.Decimal) && !t.IsEnum;
        }

        public static bool TryNumber(object v, out double d, out bool single)
        {
            // When single is true, d holds the raw widening of a float, and callers that want the
            // decimal-looking value must still apply Widen.
            single = false;
            if (v is double) { d = (double)v; return true; }
            if (v is int) { d = (int)v; return true; }
            if (v is float) { d = (float)v; single = true; return true; }
            if (v is long) { d = (long)v; return true; }
            // Decimal to double can lose precision beyond about 15 to 17 significant digits.
            if (v is decimal) { d = (double)(decimal)v; return true; }
            if (v is short) { d = (short)v; return true; }
            if (v is byte) { d = (byte)v; return true; }
            if (v is uint) { d = (uint)v; return true; }
            // Ulong values above 2^53 round to the nearest double.
            if (v is ulong) { d = (ulong)v; return true; }
            if (v is ushort) { d = (ushort)v; return true; }
            if (v is sbyte) { d = (sbyte)v; return true; }
            d = 0;
            return false;
        }

        public static bool TryNumber(object v, out double d)
        {
            bool single;
            if (!TryNumber(v, out d, out single)) return false;
            if (single) d = Widen((float)d);
            return true;
        }

        /// <summary>
        /// Widen a float to its exact double, then round to the nearest double with at most
        /// (float precision + 1) significant decimal digits IF that round trip is exact. Two
        /// distinct floats are always >= ~one float-ulp apart in double space and the rounding
        /// error is far smaller, so round-trip-exact values are unique and equal to the user's
        /// intended decimal: (1.1f)=1.1. Raw floats that are not round-trip-exact at <=9 digits
        /// (16777217f) keep their exact widening.
        /// </summary>
        public static double Widen(float f)
        {
            // Whole floats below 2^24 are exact in both float and double, so the plain widening is
            // already the intended decimal.
            double e = f;
            if (float.IsNaN(f) || float.IsInfinity(f) ||
                (Math.Abs(e) < 16777216.0 && e == Math.Floor(e)))
                return e;
            // Decimal exponent of the magnitude, e.g. 0.15f gives -1 and 1234.5f gives 3, so p
            // significant digits means rounding at 10^(exp-p+1).
            int exp = (int)Math.Floor(Math.Log10(Math.Abs(e)));
            for (int p = 6; p <= 9; p++)
            {
                // Digits after the decimal point for p significant digits: 1.1f has exp 0, so p=6
                // rounds to 5 places and gives 1.1, which converts back to 1.1f.
                int dig = p - 1 - exp;
                // Pow10 holds only 10^0 through 10^22, so a larger shift cannot be indexed and the
                // search falls back to text formatting.
                if (dig > 22 || dig < -22) break;
                double r = dig >= 0 ? Math.Round(e * Pow10[dig]) / Pow10[dig]
                                    : Math.Round(e / Pow10[-dig]) * Pow10[-dig];
                // Accept the first rounding that narrows back to the same float, so the fewest
                // digits win.
                if ((float)r == f) return r;
            }
            // Reached for very large or very small magnitudes where the shift left the table's
            // range, or when no rounding of 6 to 9 digits came back to the same float.
            return double.Parse(FormatNumber(f), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool IsString(object v)
        {
            return v is string || v is char;
        }

        public static string AsString(object v)
        {
            return v is char c ? c.ToString() : (string)v;
        }

        public static bool IsMap(object v)
        {
            // Unlike IsList, there is no null guard here, so v must be non-null.
            return v is IDictionary || TypeModel.Get(v.GetType()).IsMap;
        }

        public static bool IsList(object v)
        {
            return v != null && !(v is string) && TypeModel.Get(v.GetType()).IsList;
        }

        public static IEnumerable<object> Enumerate(object v)
        {
            TypeInfo info = TypeModel.Get(v.GetType());
            if (info.IsMap) return EnumerateMap(v, info);
            return Cast((IEnumerable)v);
        }

        /// <summary>
        /// Hot-path iteration for emission/embedding: skips the per-element cast and object
        /// boxing of the IEnumerable path. IList is read by index — the underlying collection
        /// must not be modified during emission/embedding.
        /// The IList path itself sits behind a fast path — value arrays are `object[]`
        /// (covariant), so `list as IEnumerable<object>` covers them with a non-allocating
        /// foreach.
        /// </summary>
        public static IEnumerable<object> Iterate(object list)
        {
            // Arrays of reference types cast to IEnumerable<object> through covariance. Value-type
            // arrays and non-generic collections fall through to the slow path.
            return (list as IEnumerable<Object>) ?? IterateSlow(list);
        }

        private static IEnumerable<object> IterateSlow(object list)
        {
            IList l = list as IList;
            if (l != null)
            {
                // Reads by index with Count checked on each pass, so a modification made during
                // iteration is not detected.
                for (int i = 0; i < l.Count; i++) yield return l[i];
            }
            else
            {
                foreach (object e in (IEnumerable)list) yield return e;
            }
        }

        private static IEnumerable<object> Cast(IEnumerable e)
        {
            foreach (object x in e) yield return x;
        }

        public static IEnumerable<object> EnumerateMap(object v, TypeInfo info)
        {
            if (v is IDictionary d)
            {
                foreach (DictionaryEntry e in d) yield return new MapEntry(e.Key, e.Value);
            }
            else
            {
                // Non-dictionary maps are assumed to yield elements with public Key and Value
                // properties. Each is looked up by reflection per element, and a missing property
                // throws.
                foreach (object e in (IEnumerable)v)
                {
                    Type t = e.GetType();
                    yield return new MapEntry(t.GetProperty("Key").GetValue(e),
                        t.GetProperty("Value").GetValue(e));
                }
            }
        }

        /// <summary>
        /// Returns null when the value is neither a string, a collection, a counted type, a list
        /// nor a map. Lists and maps without a count getter are counted by a full enumeration.
        /// </summary>
        public static int? Count(object v)
        {
            if (v is string s) return s.Length;
            if (v is ICollection c) return c.Count;
            TypeInfo info = TypeModel.Get(v.GetType());
            if (info.CountGetter != null) return info.CountGetter(v);
            if (info.IsList || info.IsMap)
            {
                int n = 0;
                foreach (object e in (IEnumerable)v) n++;
                return n;
            }
            return null;
        }

        /// <summary>Short diagnostic description of a value.</summary>
        public static string Describe(object v)
        {
            if (v == null) return "null";
            if (v is Missing) return "missing";
            if (v is Unknown) return "unknown";
            if (v is RqlError re) return re.ToString();
            if (v is string s) return "\"" + s + "\"";
            return TypeModel.Get(v.GetType()).ShortName;
        }

        /// <summary>Shortest round-trip decimal text for a double (G15/G16/G17 probe).</summary>
        public static string FormatNumber(double d)
        {
            string s = "";
            // Tries G15 first, then G16 and G17. G17 always round-trips a double, so the loop
            // yields the shortest of these three that parses back equal.
            for (int p = 15; p <= 17; p++)
            {
                s = d.ToString("G" + p.ToString(), CultureInfo.InvariantCulture);
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double back) &&
                    back.Equals(d))
                    break;
            }
            return s;
        }

        public static string FormatNumber(float f)
        {
            string s = "";
            // Floats round-trip at nine significant digits at most, so G9 is the last attempt.
            for (int p = 6; p <= 9; p++)
            {
                s = f.ToString("G" + p.ToString(), CultureInfo.InvariantCulture);
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float back) &&
                    back.Equals(f))
                    break;
            }
            return s;
        }

        private static readonly double[] Pow10 = new double[]
        {
            1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
            1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22
        };
    }

    /// <summary>Identity comparer.</summary>
    internal sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();

        public bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            // Uses the object-identity hash so that it stays consistent with ReferenceEquals even
            // when a type overrides GetHashCode.
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Engine-produced map with ordinal string keys.
    /// </summary>
    public sealed class ObjectValue : Dictionary<string, object>
    {
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive and independent of culture.
        /// </summary>
        public ObjectValue()
            : base(StringComparer.Ordinal)
        {
        }
    }
}
