/*
 * Resolve tries each candidate by position first, and then by name for a lone object literal, and
 * stops at the first that binds; both routes run through Bind. Every failed attempt adds a Miss to
 * one shared list, which Explain ranks with Miss.CompareTo to build the error. Bind checks every
 * value with Coerce.CanConvert before converting any with Coerce.TryTo. When nothing binds, a
 * permission-denied error from a check replaces the ranked explanation, and the returned flag is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rql.Execution;

// Picking which definition of a callable a call means.
//
// Arguments are first bound by position. A call with one object literal may instead bind the
// literal's keys to parameters by name: an exact match first, else the one parameter whose name
// matches ignoring ASCII case. If nothing fits, the error names the closest miss, or every miss
// that is equally close.
internal static class Overloads
{
    /// <summary>
    /// Returns the chosen method and its full argument array with an empty message, or null, null
    /// and a message. The flag is true only when that message is a permission denial.
    /// </summary>
    public static (CallableMethod, object[], string, bool) Resolve(RqlKernel kernel, IReadOnlyList<CallableMethod> candidates, object[] given, object outer)
    {
        var misses = new List<Miss>();
        // Holds only the first permission denial seen across all candidates and both binding
        // routes.
        string denied = null;

        foreach (CallableMethod method in candidates)
        {
            IReadOnlyList<CallableParameter> ps = method.Parameters;
            // A positional call fills a prefix of the parameters, so every parameter past the
            // given arguments needs a default. For example, (a, b = 1, c) rejects two arguments
            // because c has none.
            if (ps.Count < given.Length || ps.Skip(given.Length).Any(p => !p.HasDefault))
            {
                misses.Add(new Miss(method, false, 0, 0, "", false));
                continue;
            }

            // The identity mapping sends argument i to parameter i.
            int[] slots = Enumerable.Range(0, given.Length).ToArray();
            object[] bound = Bind(kernel, method, given, slots, "argument", outer, misses, ref denied);
            if (bound != null)
                return (method, bound, "", false);
        }

        if (given.Length == 1 && given[0] is ObjectValue literal)
        {
            object[] values = literal.Values.ToArray();
            foreach (CallableMethod method in candidates)
            {
                int[] slots = BindNames(method, literal, misses);
                if (slots == null)
                    continue;

                object[] bound = Bind(kernel, method, values, slots, "parameter", outer, misses, ref denied);
                if (bound != null)
                    return (method, bound, "", false);
            }
        }

        // A denial wins over every ordinary miss, even one that ranks closer.
        if (denied == null)
            return (null, null, Explain(misses, given.Length), false);
        return (null, null, denied, true);
    }

    /// <summary>
    /// Binds vals[i] to parameter slots[i], with every unfilled parameter keeping its default. On
    /// failure it records a single Miss for the first failing value and returns null.
    /// </summary>
    private static object[] Bind(RqlKernel kernel, CallableMethod m, object[] vals, int[] slots, string kind, object outer, List<Miss> misses, ref string denied)
    {
        IReadOnlyList<CallableParameter> ps = m.Parameters;
        int matched = 0;
        int depth = 0;
        string why = null;

        for (int i = 0; i < slots.Length; i++)
        {
            CallableParameter p = ps[slots[i]];
            bool ok;
            string reason;
            int reached;
            try
            {
                ok = Coerce.CanConvert(kernel, vals[i], p.Type, out reason, out reached, outer);
            }
            catch (RqlException ex) when (ex.Code == "permission-denied")
            {
                // A denial still counts as an ordinary failure here, so checking carries on and
                // the miss is recorded as usual.
                if (denied == null)
                    denied = kind + " '" + p.Name + "': " + ex.Message;
                ok = false;
                reason = ex.Message;
                reached = 0;
            }

            if (ok)
            {
                matched++;
            }
            else if (why == null)
            {
                why = kind + " '" + p.Name + "': " + reason;
                depth = reached;
            }
        }

        if (why != null)
        {
            // A named attempt reaching this point has already matched every key, so it ranks by
            // key count rather than by values that converted.
            misses.Add(new Miss(m, true, kind == "parameter" ? slots.Length : matched, depth, why, false));
            return null;
        }

        // Conversion starts only after every check passed, so no partly filled array is returned.
        object[] result = ps.Select(p => p.Default).ToArray();
        for (int i = 0; i < slots.Length; i++)
        {
            CallableParameter p = ps[slots[i]];
            if (!Coerce.TryTo(kernel, vals[i], p.Type, out result[slots[i]], out string error, outer))
            {
                // int.MaxValue ranks this miss above any failed check, because the call passed
                // every check and failed only in the real conversion.
                misses.Add(new Miss(m, true, int.MaxValue, 0, kind + " '" + p.Name + "': " + error, false));
                return null;
            }
        }
        return result;
    }

    /// <summary>
    /// Gives one plus the index of the last parameter without a default, because positional binding
    /// cannot skip it. For example, (a, b = 1, c) gives 3.
    /// </summary>
    private static int MinArity(IReadOnlyList<CallableParameter> ps)
    {
        int min = 0;
        for (int i = 0; i < ps.Count; i++)
        {
            if (!ps[i].HasDefault)
                min = i + 1;
        }
        return min;
    }

    /// <summary>
    /// Only A to Z are folded, by adding 32. So "Limit" equals "LIMIT", but non-ASCII letters must
    /// match exactly.
    /// </summary>
    private static bool AsciiEqualsIgnoreCase(string a, string b)
    {
        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            char x = a[i];
            char y = b[i];
            if (x >= 'A' && x <= 'Z')
                x = (char)(x + 32);
            if (y >= 'A' && y <= 'Z')
                y = (char)(y + 32);
            if (x != y)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Maps each literal key, in key order, to a parameter index. It returns null after recording a
    /// Miss when a key is unknown, a parameter is named twice, or a required parameter is left out.
    /// </summary>
    private static int[] BindNames(CallableMethod m, ObjectValue literal, List<Miss> misses)
    {
        IReadOnlyList<CallableParameter> ps = m.Parameters;
        int[] slots = new int[literal.Count];
        bool[] named = new bool[ps.Count];
        int next = 0;
        int matched = 0;
        string unknown = null;

        foreach (string key in literal.Keys)
        {
            int index = -1;
            for (int i = 0; i < ps.Count; i++)
            {
                if (ps[i].Name == key)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                // The loose match is used only when it is unique. With parameters "id" and "ID",
                // the key "Id" matches both loosely, so it counts as unknown.
                List<int> loose = Enumerable.Range(0, ps.Count).Where(j => AsciiEqualsIgnoreCase(ps[j].Name, key)).ToList();
                if (loose.Count == 1)
                    index = loose[0];
            }

            if (index < 0)
            {
                if (unknown == null)
                    unknown = key;
                // Only the first unknown key is reported. Scanning goes on so that matched and
                // named cover every known key.
                slots[next++] = -1;
            }
            else
            {
                // This catches two keys that reach one parameter, such as "limit" and "Limit" when
                // a parameter is named "limit".
                if (named[index])
                {
                    misses.Add(new Miss(m, true, matched, 0, "parameter '" + ps[index].Name + "' is named twice", false));
                    return null;
                }
                named[index] = true;
                slots[next++] = index;
                matched++;
            }
        }

        string list = string.Join(", ", ps.Select(p => p.Name));

        if (unknown != null)
        {
            // Suggestions come only from parameters that no other key has already taken.
            string suggestion = Suggest.ClosestParameter(unknown, ps.Where((p, j) => !named[j]).Select(p => p.Name).ToList());
            misses.Add(new Miss(m, true, matched, 0,
                "no parameter '" + unknown + "'"
                + (suggestion != null ? " (did you mean '" + suggestion + "'?)" : "")
                + (ps.Count > 0 ? "; parameters: " + list : "; it takes no parameters"),
                suggestion != null));
            return null;
        }

        for (int i = 0; i < ps.Count; i++)
        {
            if (!named[i] && !ps[i].HasDefault)
            {
                misses.Add(new Miss(m, true, matched, 0, "missing parameter '" + ps[i].Name + "'; parameters: " + list, false));
                return null;
            }
        }
        return slots;
    }

    /// <summary>
    /// Reports arity only when no candidate fitted the argument count. Otherwise it reports the
    /// closest miss, or all misses that tie for closest.
    /// </summary>
    private static string Explain(List<Miss> misses, int given)
    {
        List<Miss> fitting = misses.Where(x => x.ArityFits).ToList();

        if (fitting.Count == 0)
        {
            // For example, candidates (a) and (a, b = 1) called with 3 arguments give "expects 1
            // or 1 to 2 argument(s), got 3".
            IEnumerable<string> ranges = misses
                .Select(x => (Min: MinArity(x.Method.Parameters), Max: x.Method.Parameters.Count))
                .Distinct()
                .OrderBy(r => r.Min)
                .ThenBy(r => r.Max)
                .Select(r => r.Min == r.Max ? $"{r.Min}" : $"{r.Min} to {r.Max}");
            return $"expects {string.Join(" or ", ranges)} argument(s), got {given}";
        }

        Miss best = fitting[0];
        foreach (Miss miss in fitting)
        {
            if (miss.CompareTo(best) > 0)
                best = miss;
        }

        // A method can tie with both its positional and its named miss, so only its first miss is
        // kept.
        List<Miss> closest = fitting
            .Where(x => x.CompareTo(best) == 0)
            .GroupBy(x => x.Method)
            .Select(g => g.First())
            .ToList();

        if (closest.Count == 1)
            return best.Why;

        return "no overload fits: " + string.Join("; ", closest.Select(x => x.Method.Signature + ": " + x.Why));
    }

    /// <summary>
    /// One failed binding attempt. Matched and Depth measure how close the attempt came, and
    /// Misspelt marks an unknown name that has a suggestion.
    /// </summary>
    private readonly struct Miss
    {
        public Miss(CallableMethod method, bool arityFits, int matched, int depth, string why, bool misspelt = false)
        {
            Method = method;
            ArityFits = arityFits;
            Matched = matched;
            Depth = depth;
            Why = why;
            Misspelt = misspelt;
        }

        public CallableMethod Method { get; }
        public bool ArityFits { get; }
        public int Matched { get; }
        public int Depth { get; }
        public string Why { get; }
        public bool Misspelt { get; }

        /// <summary>
        /// Positive means this miss is closer than o. Closeness is judged first by fitting arity,
        /// then by more matches, then by a misspelling with a suggestion, then by greater
        /// conversion depth.
        /// </summary>
        public int CompareTo(Miss o)
        {
            if (ArityFits != o.ArityFits)
                return ArityFits ? 1 : -1;
            if (Matched != o.Matched)
                return Matched.CompareTo(o.Matched);
            if (Misspelt != o.Misspelt)
                return Misspelt ? 1 : -1;
            return Depth.CompareTo(o.Depth);
        }
    }
}
