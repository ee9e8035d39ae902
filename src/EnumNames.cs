using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rql.Execution;

/// <summary>
/// <b>Enum names are a shared vocabulary.</b> Every role that speaks names —
/// members, literals, filters, steps — resolves them here: the integer, the
/// declared form, a host alias (<c>task.alias('doing', 'InProgress')</c>),
/// the final component of a qualified name, case-insensitive, the spelling
/// without its <c>NN_</c> ordinal prefix — and for [Flags] enums a comma
/// list OR'd through the same resolution (<c>'deleted,archived'</c>).
/// </summary>
internal static class EnumNames
{
    internal enum Outcome
    {
        Found,
        NotFound,
        Ambiguous
    }

    private readonly struct Result
    {
        public Result(Outcome outcome, object? value, string? why)
        {
            this.Outcome = outcome;
            this.Value = value;
            this.Why = why;
        }

        public Outcome Outcome { get; }

        public object? Value { get; }

        public string? Why { get; }
    }

    /// <summary>
    /// Built once per enum type and shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Entries> EntriesOf = new();

    /// <summary>
    /// Keyed by alias map identity, not its contents, so an equal but separate alias dictionary
    /// misses the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, object?, string), Result> Memo = new();

    /// <summary>The number of cached results before the memo is cleared (unbounded text input otherwise).</summary>
    private const int MemoLimit = 4096;

    /// <summary>
    /// Parses <paramref name="text" />: the integer itself, the declared name,
    /// the <paramref name="aliases" />, the final component of a qualified
    /// name, the name without its ordinal prefix. On success
    /// <paramref name="value" /> is the member; on failure
    /// <paramref name="why" /> says how.
    /// </summary>
    internal static Outcome Resolve(Type type, string text, IReadOnlyDictionary<string, string>? aliases, out object? value, out string? why)
    {
        var key = (type, (object?)aliases, text);
        if (!Memo.TryGetValue(key, out var r))
        {
            r = Compute(type, text, aliases);
            // Clearing everything at the limit keeps memory bounded; concurrent callers may
            // briefly push it past the limit, which only costs recomputation.
            if (Memo.Count >= MemoLimit) Memo.Clear();
            Memo[key] = r;
        }

        value = r.Value;
        why = r.Why;
        return r.Outcome;
    }

    private static Result Compute(Type type, string text, IReadOnlyDictionary<string, string>? aliases)
    {
        var s = text.Trim();

        // Pure digit strings are handled as numbers only; an in-range integer is accepted even
        // when no member has that value.
        if (TryInteger(type, s, out var number, out var isInteger))
            return new Result(Outcome.Found, number, null);

        // Digits that overflow the underlying type are reported as not found instead of being
        // tried as names.
        if (isInteger)
            return new Result(Outcome.NotFound, null, Expected(type));

        var e = EntriesOf.GetOrAdd(type, t => new Entries(t));

        // A comma is treated as a list only for [Flags] enums; otherwise the whole text goes to
        // name resolution and usually fails.
        if (s.IndexOf(',', StringComparison.Ordinal) >= 0 && type.IsDefined(typeof(FlagsAttribute), false))
        {
            ulong bits = 0;
            foreach (var part in s.Split(','))
            {
                var r = Compute(type, part, aliases);
                // The first part that is not found or is ambiguous rejects the whole list.
                if (r.Outcome != Outcome.Found) return r;
                bits |= ToBits(r.Value!);
            }

            return new Result(Outcome.Found, Enum.ToObject(type, bits), null);
        }

        return ResolveName(type, e, s, aliases);
    }

    /// <summary>
    /// An integer member of any size — sbyte through ulong — or "not an
    /// integer at all" so the caller can pass it through to other forms.
    /// </summary>
    private static bool TryInteger(Type type, string s, out object? value, out bool isInteger)
    {
        value = null;
        // A sign on its own, or an empty string, is not an integer.
        var start = s.Length > 0 && (s[0] == '+' || s[0] == '-') ? 1 : 0;
        isInteger = start < s.Length && s.Skip(start).All(c => c is >= '0' and <= '9');
        if (!isInteger) return false;

        object? raw;
        if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed))
            raw = signed;
        else if (ulong.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var unsigned))
            raw = unsigned;
        else
            return false;

        try
        {
            // Values too large for the underlying type throw OverflowException, e.g. 300 for a
            // byte enum.
            value = Enum.ToObject(type, Convert.ChangeType(raw, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture)!);
        }
        catch (OverflowException)
        {
            return false;
        }

        return true;
    }

    /// <summary>Exact name or alias → qualified tail → case-insensitive name or alias → name without its ordinal prefix.</summary>
    private static Result ResolveName(Type type, Entries e, string s, IReadOnlyDictionary<string, string>? aliases)
    {
        var match =
            Step(e, aliases, s, StringComparison.Ordinal, prefix: false)
            ?? QualifiedTail(e, aliases, s);
        // Priority order: the first step with any hit wins, so an exact match shadows
        // case-insensitive and prefix matches.
        match ??= Step(e, aliases, s, StringComparison.OrdinalIgnoreCase, prefix: false)
                  ?? Step(e, null, s, StringComparison.OrdinalIgnoreCase, prefix: true);

        if (match is null)
            return new Result(Outcome.NotFound, null, Expected(type));

        var first = e.Values[match[0]];
        // Several hits are fine if they share one value, such as two names for the same number;
        // ambiguous only when the values differ.
        if (match.Any(i => !e.Values[i].Equals(first)))
            return new Result(Outcome.Ambiguous, null, "\"" + s + "\" is ambiguous for " + type.Name + ": " + string.Join(", ", match.Select(i => e.Names[i])));

        return new Result(Outcome.Found, first, null);
    }

    /// <summary>
    /// One match step across the declared (or, with <paramref name="prefix" />,
    /// the unprefixed) spellings and the aliases — a hit from either merges
    /// its indices via <see cref="Push" />.
    /// </summary>
    private static List<int>? Step(Entries e, IReadOnlyDictionary<string, string>? aliases, string s, StringComparison cmp, bool prefix)
    {
        List<int>? found = null;

        var names = prefix ? e.Unprefixed : e.Names;
        for (int i = 0; i < names.Length; i++)
            if (string.Equals(names[i], s, cmp))
                Push(ref found, i);

        if (aliases is not null)
            foreach (var a in aliases)
                if (string.Equals(a.Key, s, cmp))
                {
                    // An alias whose target is not a declared name is silently ignored.
                    int i = Array.IndexOf(e.Names, a.Value);
                    if (i >= 0) Push(ref found, i);
                }

        return found;
    }

    private static void Push(ref List<int>? list, int i)
    {
        list ??= new();
        if (!list.Contains(i)) list.Add(i);
    }

    /// <summary>
    /// A qualified name (<c>ontology::object::lifecycle::Deleted</c>,
    /// <c>Lifecycle.Deleted</c>) resolves by its final component — after the
    /// last "::", else the last "." — through the exact, case-insensitive and
    /// unprefixed steps.
    /// </summary>
    private static List<int>? QualifiedTail(Entries e, IReadOnlyDictionary<string, string>? aliases, string s)
    {
        var cut = s.LastIndexOf("::", StringComparison.Ordinal);
        var sep = cut >= 0 ? cut + 2 : s.LastIndexOf('.') + 1;
        // Rejects text with no separator, a leading ".", or one at the end; "a::" gives no tail.
        if (sep <= 0 || sep >= s.Length) return null;

        var tail = s.Substring(sep);
        return Step(e, aliases, tail, StringComparison.Ordinal, prefix: false)
               ?? Step(e, aliases, tail, StringComparison.OrdinalIgnoreCase, prefix: false)
               ?? Step(e, null, tail, StringComparison.OrdinalIgnoreCase, prefix: true);
    }

    /// <summary>The real names without their ordinal prefix ('08_InProgress' → 'InProgress') — for the prefix matcher only; only spellings with digits before their first underscore qualify.</summary>
    private static string? WithoutPrefix(string name)
    {
        int i = name.IndexOf('_');
        // An underscore at the start or end gives no unprefixed form, e.g. "_X" or "X_" return
        // null, and neither does a word before it ("Not_Deleted").
        return i > 0 && i < name.Length - 1 && name.Take(i).All(char.IsAsciiDigit) ? name.Substring(i + 1) : null;
    }

    private static ulong ToBits(object e)
    {
        switch (Type.GetTypeCode(Enum.GetUnderlyingType(e.GetType())))
        {
            case TypeCode.SByte:
            case TypeCode.Int16:
            case TypeCode.Int32:
            case TypeCode.Int64:
                // Signed values go through a two's complement cast, so -1 sets every bit before
                // Enum.ToObject narrows it back.
                return (ulong)Convert.ToInt64(e, CultureInfo.InvariantCulture);
            default:
                return Convert.ToUInt64(e, CultureInfo.InvariantCulture);
        }
    }

    internal static string Expected(Type type) => "expected one of " + string.Join(", ", EntriesOf.GetOrAdd(type, t => new Entries(t)).Names);

    /// <summary>
    /// An enum type's members — the declared names and values, and the names
    /// with their ordinal prefix cut.
    /// </summary>
    private sealed class Entries
    {
        public Entries(Type type)
        {
            this.Names = Enum.GetNames(type);
            this.Values = this.Names.Select(n => Enum.Parse(type, n)).ToArray();
            this.Unprefixed = this.Names.Select(WithoutPrefix).ToArray()!;
        }

        public string[] Names { get; }

        public object[] Values { get; }

        public string?[] Unprefixed { get; }
    }
}
