using System ;
using System.Collections.Generic ;
using System.Linq ;

namespace Rql.Execution
{
    /// <summary>
    /// Did-you-mean for names the engine can't resolve, and the member lists that make
    /// resolved errors actionable. Nested struct members are offered through dotted names,
    /// bounded in depth and count.
    /// </summary>
    internal static class Suggest
    {
        /// <summary>
        /// Lists longer than 12 names end with a count of the rest.
        /// </summary>
        public const int MaxListed = 12;    // cap member lists in error text
        /// <summary>
        /// A budget of 200 applies to each starting type, not to the whole call.
        /// </summary>
        public const int MaxNested = 200;   // cap nested candidates considered

        internal static string? MetaHint(string name)
        {
            foreach (var meta in MetaNames)
                if (string.Equals(meta, name, StringComparison.OrdinalIgnoreCase))
                    return "did you mean $" + meta + " (the meta member)?" ;
            return null ;
        }

        public static List<string> Closest(string name, IReadOnlyCollection<string> candidates, int max)
            => ClosestMembers(name, candidates, null, max) ;

        /// <summary>Closest known parameter to a missing key: first the closest whole name,
        /// then the word parts of each parameter, within a third of the key's length (floor
        /// of 1). Ties keep catalog order.</summary>
        public static string? ClosestParameter(string key, IReadOnlyList<string> names)
        {
            var byDist = Closest(key, names, 1);      // whole-name match first
            // Whole-name distance wins, so word matching only runs when no whole name comes close.
            if (byDist.Count > 0) return byDist[0];
            // A key of one or two letters gets no word-part match.
            if (key.Length < 3) return null;          // a <3-letter key has no honest words match
            var lower = key.ToLowerInvariant();
            // Allowed edits are a third of the key length, at least 1; e.g. a 10-letter key allows
            // 3.
            var limit = Math.Max(1, key.Length / 3);
            string? best = null; var bestD = int.MaxValue;
            foreach (var a in names)
                foreach (var w in Words(a))
                    if (w.Length >= 3)
                    {
                        int d = Distance(lower, w);
                        // Strictly less keeps the first parameter at the best distance, which
                        // keeps catalog order on ties.
                        if (d <= limit && d < bestD) { best = a; bestD = d; }
                    }
            return best;
        }

        private static string AsciiLower(string s)
        {
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (c[i] >= 'A' && c[i] <= 'Z') c[i] = (char)(c[i] + 32);
            return new string(c);
        }

        /// <summary>Identifier words: split on underscores and camelCase boundaries,
        /// lower-cased ASCII (never culture-lowered).</summary>
        private static IEnumerable<string> Words(string name)
        {
            int start = 0;
            for (int i = 1; i <= name.Length; i++)
            {
                bool boundary = i == name.Length
                    || name[i] == '_'
                    || (IsUpper(name[i]) && !IsUpper(name[i - 1]))
                    || (IsUpper(name[i]) && IsUpper(name[i - 1]) && i + 1 < name.Length && IsLower(name[i + 1]));
                if (!boundary) continue;
                // Each boundary at an underscore starts the next piece with that underscore, so
                // Trim drops it; pieces made only of underscores are skipped.
                var w = name.Substring(start, i - start).Trim('_');
                if (w.Length > 0) yield return AsciiLower(w);
                start = i;
            }
        }

        private static bool Contains(string name, string candidate)
            => name.Length >= 3 && candidate.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 // key in name
               || candidate.Length * 2 >= name.Length && name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0;

        public static string TypeNameHint(string name, IReadOnlyCollection<string> known)
        {
            var close = Closest(name, known, 3) ;
            return close.Count > 0
                ? " (did you mean " + string.Join(" / ", close.Select(c => "'" + c + "'")) + "?)"
                : "" ;
        }

        public static string MemberList(IReadOnlyCollection<string> names)
            => "members: " + string.Join(" ", names.Take(MaxListed))
               + (names.Count > MaxListed ? string.Format(" … ({0} more)", names.Count - MaxListed) : "") ;

        public static List<string> BySimilarity(string name, IEnumerable<string> names)
        {
            var lower = name.ToLowerInvariant() ;
            // The order is by edit distance, then ordinal name, so the result is the same on every
            // run.
            return names.Distinct().Select(c => (c, dist: Distance(lower, c.ToLowerInvariant())))
                        .OrderBy(t => t.dist).ThenBy(t => t.c, StringComparer.Ordinal)
                        .Select(t => t.c).ToList() ;
        }

        private static readonly string[] MetaNames = { "type", "ref", "path", "index", "depth" };

        /// <summary>Bounded nested suggestions (up to two levels of struct members) from the
        /// execution types, as dotted names.</summary>
        public static List<string> NestedMembers(TypeModel model, IEnumerable<TypeInfo> types)
        {
            var result = new List<string>() ;
            foreach (var info in types)
            {
                int budget = MaxNested ;
                Walk(model, info, "" , 1, ref budget, result) ;
            }
            return result.Distinct().ToList() ;
        }

        private static void Walk(TypeModel model, TypeInfo info, string prefix, int level, ref int budget, List<string> result)
        {
            foreach (var m in info.Members)
            {
                var t = Nullable.GetUnderlyingType(m.Type) ?? m.Type ;
                // Only non-scalar value types can hold nested struct members.
                if (!t.IsValueType || TypeModel.IsScalarType(t)) continue ;   // struct members only
                var nested = model.Info(t) ;
                if (!nested.IsStruct) continue ;
                var p = prefix + m.Name + "." ;
                foreach (var sm in nested.Members)
                {
                    // The shared budget ends the whole walk for this type, deeper levels included.
                    if (budget-- <= 0) return ;
                    result.Add(p + sm.Name) ;
                }
                // Level-2 descent, still bounded by the shared budget.
                if (level < 2) Walk(model, nested, p, level + 1, ref budget, result) ;
            }
        }

        /// <summary>Containment always qualifies and ranks first; fuzzy matches must come
        /// within a third of the name's length (at least 1) so unrelated short names aren't
        /// dragged in.</summary>
        public static List<string> ClosestMembers(string name, IReadOnlyCollection<string> members, IReadOnlyCollection<string>? nested, int max)
        {
            var lower = name.ToLowerInvariant() ;
            var limit = Math.Max(1, name.Length / 3) ;
            IEnumerable<(string c, string n, int depth)> all = members.Select(c => (c, c, 0)) ;
            // Nested names score on their last segment only, and their dot count ranks them after
            // shallower names at the same distance.
            if (nested is not null) all = all.Concat(nested.Select(c => (c, c.Substring(c.LastIndexOf('.') + 1), c.Count(ch => ch == '.')))) ;
            var scored = all.Select(t => (t.c, t.depth, dist: Distance(lower, t.n.ToLowerInvariant()), sub: Contains(name, t.n)))
                            .Where(t => t.sub || t.dist <= limit)
                            .OrderBy(t => t.sub ? 0 : 1).ThenBy(t => t.dist).ThenBy(t => t.depth).ThenBy(t => t.c, StringComparer.Ordinal)
                            .Select(t => t.c).Distinct() ;
            return scored.Take(max).ToList() ;
        }

        /// <summary>
        /// The standard hint for a member lookup failure, one shape everywhere:
        /// the declaring-type filter, closest match, else the member list.
        /// </summary>
        public static string MemberHint(string name, IReadOnlyCollection<string> members,
            IReadOnlyList<string> declaring, IReadOnlyCollection<string>? nested = null)
        {
            var parts = new List<string>() ;
            if (declaring.Count > 0)
                parts.Add("'" + name + "' is a member of " + string.Join(", ", declaring) + ": filter to those first, e.g. where $ is "
                          + declaring[0] + " (or where has(" + name + "))") ;
            var close = ClosestMembers(name, members, nested, 3) ;
            if (close.Count > 0) parts.Add("did you mean " + string.Join(" / ", close) + "?") ;
            else if (declaring.Count == 0 && members.Count > 0) parts.Add(MemberList(BySimilarity(name, members))) ;
            return string.Join("; ", parts) ;
        }

        internal static int Distance(string a, string b)
        {
            var dp = new int[a.Length + 1, b.Length + 1] ;
            for (int i = 0 ; i <= a.Length ; i++) dp[i, 0] = i ;
            for (int j = 0 ; j <= b.Length ; j++) dp[0, j] = j ;
            for (int i = 1 ; i <= a.Length ; i++)
                for (int j = 1 ; j <= b.Length ; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1 ;
                    int val = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost) ;
                    // An adjacent swap costs one edit, e.g. "nmae" to "name" is 1, not 2.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) val = Math.Min(val, dp[i - 2, j - 2] + 1) ; // transposition
                    dp[i, j] = val ;
                }
            return dp[a.Length, b.Length] ;
        }

        // ASCII identifier classes: non-ASCII identifier chars just don't participate in
        // camelCase splitting.
        internal static bool IsUpper(char c) => c is >= 'A' and <= 'Z';
        internal static bool IsLower(char c) => c is >= 'a' and <= 'z';
    }
}
