using System;
using Rql.Execution;
using Rql.Parsing;

namespace Rql.Execution;

/// <summary>Static language help for hosts' tool descriptions and "how to write a query" topics.</summary>
public static class RqlLanguageGuide
{
    /// <summary>The language rules hosts embed in their tool descriptions, kept in one place.</summary>
    public const string Rules = """
        Language rules:
        - Conditions are booleans. where, and / or / not, ?: and the predicates of .any() .all() .count() .first() take a comparison or has(), never a bare value: where material != null (or has(material)), where count > 0, where name != "", where len(tags) > 0. A number, string, object or list there fails with type-mismatch; null counts as false.
        - cond ? a : b (the same as if(cond, a, b)) picks a value and evaluates only the taken branch: set y = (y < 0 ? 0 : y). Inside select, wrap computed values in parentheses: select kind = (intensity > 2 ? "bright" : "dim").
        - Lists compare by value, in order: tags == ["a", "b"], x in [[1, 2], [3, 4]]; distinct and group-by merge equal lists.
        - group-by gives rows with key (or one column per key), count and the group's items: group-by kind | select key, count, avg = items.avg(weight); also items.sum(e), items.min(e), items.max(e), items.count(pred), items.first().name. Group by the item's type with $type (group-by $type); a bare type is a member that most items do not have.
        - Receipts list only real changes: a set row whose value stayed the same is left out and counted as unchanged, so no rows with N unchanged means the values already matched.
        - call Method(args) runs the method of each item (the items must be objects). call source.Method(args) runs the method of that one source object once per stream item, with $, $index, $path and $depth in the arguments being the item's; every call counts against the target limit, and every argument is checked before the first call (a dry run checks without calling).
        - Bulk create: range(start, end[, step]) streams numbers (end excluded), and a list literal streams its elements, so one call creates many objects: range(0, 300) | call editor.CreateObject("Cube", {position: [($ % 15) * 2, 0, floor($ / 15) * 2]}) builds a 15-wide grid, [["A", 1], ["B", 2]] | call editor.CreateObject($[0], $[1]) one object per entry (editor.CreateObject stands for the host's source and creation method). The receipt has one row per call with the $ref of the created object.
        - Vectors and colors the host marks as component-wise compute component by component: set Scale = Scale * 1.5, Position + [0, 1, 0], Position - Offset, -Velocity, v / 2. Adding a number to a vector is a type-mismatch (add [x, y, z] instead); quaternions and other types without that mark stay type-mismatch. Lists of numbers are vectors too: [x, 0, z] * k, [1, 2] + [3, 4]. Vector functions work on both: length(v) (or v.length(), magnitude), normalize(v), distance(a, b), dot(a, b), lerp(a, b, t); len(x) stays the size of a string or list.
        - Trigonometry is in radians: sin, cos, tan, asin, acos, atan, atan2(y, x), pi(), deg(x), rad(x); trigonometric results are rounded (sin(pi()) is 0). In a set value or call argument $count is the number of items entering the stage ($index runs 0 to $count - 1), so set position = [5 * cos(2 * pi() * $index / $count), 0, 5 * sin(2 * pi() * $index / $count)] lays the items out on a circle of radius 5.
        - A missing map entry reads as null: props["k"] == null and props["k"] is null are true without the entry, and has(props["k"]) tests whether it exists. A misspelt member is not null: it stays unknown and is reported.
        - Arguments by name: call Method({name: value, ...}) with one object literal that no overload takes as a whole binds each key to the parameter of that name; parameters left out keep their defaults, and an unknown name fails listing the parameters: range(0, 10) | call editor.CreateObject({name: "Tile" + $, position: [$ * 2, 0, 0]}). Engine objects (scene objects, nodes, actors) are never built from an object literal: pass an existing one, e.g. ref("Type#id"). Value-like assets and owned subobjects that the host marks are built from a typed literal: set mesh = {$type: "TypeName", size: 2}.
        - Several statements in one call: separate them with ; and they run in order, each with its own result block headed [i/n] (at most 10 per call). A read runs every statement. In a change every statement must end with set or call and is its own all-or-nothing change that sees the earlier ones; nothing runs unless every statement parses and ends with set or call, and the first one that fails (a misspelt member included) stops the rest (the earlier changes stay).

        """;

    /// <summary>The bulk-create examples the rules carry, naming the host call in their place.</summary>
    private const string ExampleCall = "editor.CreateObject";
    /// <summary>
    /// The leading space is part of the constant, so removing the note leaves no double space in
    /// the rules.
    /// </summary>
    private const string ExampleNote = " (editor.CreateObject stands for the host's source and creation method)";
    /// <summary>
    /// These must match the text in Rules exactly; ReplaceOnce silently leaves the rules unchanged
    /// when a shape is not found.
    /// </summary>
    private const string GridExample =
        "range(0, 300) | call editor.CreateObject(\"Cube\", {position: [($ % 15) * 2, 0, floor($ / 15) * 2]})";
    private const string PerEntryExample =
        "[[\"A\", 1], [\"B\", 2]] | call editor.CreateObject($[0], $[1])";
    private const string NamedExample = "editor.CreateObject({name: \"Tile\" + $, position: [$ * 2, 0, 0]})";

    /// <summary>The rules with the bulk-create examples naming <paramref name="createCall"/>, the
    /// host's path and creation method (omit for the generic <c>editor.CreateObject</c>).</summary>
    public static string RulesFor(string? createCall)
        => RulesWith(createCall is null ? null : new RqlRuleExamples { CreateCall = createCall });

    /// <summary>The same rules with the bulk-create examples rewritten to the host's own callable:
    /// any of them may be given, each on its own, and anything left out keeps the generic call.</summary>
    public static string RulesWith(RqlRuleExamples? examples)
    {
        // Blank or whitespace values count as not given, and given values are trimmed.
        var createCall = NullIfBlank(examples?.CreateCall);
        var grid = NullIfBlank(examples?.Grid);
        var perEntry = NullIfBlank(examples?.PerEntry);
        var named = NullIfBlank(examples?.Named);
        // With nothing given, the constant is returned as it is rather than rebuilt.
        if (createCall is null && grid is null && perEntry is null && named is null)
        {
            // The canonical text, the constant itself.
            return Rules;
        }
        // The note is dropped when a create call is given or when all three examples are supplied
        // whole, since then no example still names editor.CreateObject. With no call and any one
        // example left generic, the note stays.
        var rules = createCall is null && (grid is null || perEntry is null || named is null) ? Rules : ReplaceOnce(Rules, ExampleNote, "");
        // Each shape is replaced once, at its first occurrence, so the order of examples in Rules
        // does not matter.
        foreach (var (shape, replacement) in new[]
        {
            (GridExample, grid),
            (PerEntryExample, perEntry),
            (NamedExample, named),
        })
        {
            // A given example is used as it is; otherwise the example names the host's call when
            // one is given and stays generic when not.
            rules = ReplaceOnce(rules, shape, replacement
                ?? (createCall is null ? shape : shape.Replace(ExampleCall, createCall)));
        }
        return rules;
    }

    private static string ReplaceOnce(string text, string from, string to)
    {
        var at = text.IndexOf(from, StringComparison.Ordinal);
        // Ordinal match; when from is missing, the text comes back unchanged.
        return at < 0 ? text : text[..at] + to + text[(at + from.Length)..];
    }

    /// <summary>
    /// Internal so other engine parts apply the same blank rule.
    /// </summary>
    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>The rule examples a host has worked out from its own API, each apart from the
/// others. Any or all may be given; an example left out keeps the generic call.</summary>
public sealed class RqlRuleExamples
{
    /// <summary>The host's object-creation method (<c>editor.CreateObject</c> stands for it).</summary>
    public string? CreateCall { get; set; }
    /// <summary>A bulk-create grid example, given whole.</summary>
    public string? Grid { get; set; }
    public string? PerEntry { get; set; }
    public string? Named { get; set; }
}
