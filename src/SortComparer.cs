using System ;
using System.Collections.Generic ;

namespace Rql.Execution
{
    // Lexicographic over the key columns, honouring asc/desc per key. Present values compare
    // within their family (falling back to ordinal text when the model can't order them),
    // mixed families order by tier, and absent values always sort last.
    internal sealed class SortComparer : IComparer<object?[]>
    {
        /// <summary>
        /// One flag per key column; its length sets how many columns of each row are compared, so
        /// every row must have at least that many.
        /// </summary>
        private readonly bool[] _desc;
        private readonly TypeModel _model;

        public SortComparer(bool[] desc, TypeModel model) { _desc = desc ; _model = model ; }

        public int Compare(object?[] a, object?[] b)
        {
            for (int i = 0 ; i < _desc.Length ; i++)
            {
                // The first key that differs decides; later keys only break ties.
                int c = CompareOne(a[i], b[i], _desc[i]) ;
                if (c != 0) return c ;
            }
            return 0 ;
        }

        // Ordering family: number / string / bool / other. A None/absent value is its own tier.
        private static int Rank(object? v)
        {
            // Rank 9 is the absent tier and is checked by value in CompareOne, so a new family
            // must take a rank below it.
            if (v is null || V.IsAbsent(v)) return 9 ;
            // Enums share the number tier, so they order against numbers rather than as other
            // objects.
            if (V.IsNumber(v) || v is Enum) return 0 ;
            if (V.IsString(v)) return 1 ;
            if (v is bool) return 2 ;
            return 3 ;
        }

        // Absence sorts last (rank 9) in either direction. Exactly one present and one
        // absent is fine — the bucket comes from the tier, never a throw.
        private int CompareOne(object? a, object? b, bool desc)
        {
            int ra = Rank(a), rb = Rank(b) ;
            if (ra == 9 || rb == 9) return ra.CompareTo(rb) ;                 // present < absent, also when reversed
            if (ra != rb) return desc ? rb.CompareTo(ra) : ra.CompareTo(rb) ;   // mixed present families: tier, never strings
            int cmp ;
            // Bools skip the model's comparison and order false before true.
            if (ra == 2) cmp = ((bool)a!).CompareTo((bool)b!) ;
            else
            {
                int? c = Compiler.Compare(_model, a!, b!) ;
                // When the model can't order the pair, ordinal text gives a stable order whatever
                // the culture.
                cmp = c ?? string.CompareOrdinal(Compiler.ToText(a!), Compiler.ToText(b!)) ;
            }
            // Negating the result, rather than swapping the operands, reverses the order while
            // ties stay ties.
            return desc ? -cmp : cmp ;
        }
    }
}
