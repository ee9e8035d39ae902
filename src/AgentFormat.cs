using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>The compact, line-oriented text form of a <see cref="QueryResult"/>: a headered pipe-delimited table,
/// diagnostics, distinct values one per line, and descriptor blocks for the schema. Referenced members
/// (<c>{"$ref":…}</c>) render as <c>key(name)</c>, or the bare key when they carry no <c>name</c>; structs render as
/// JSON-ish <c>{x:1.5,y:2.5}</c>; <c>error(msg)</c> marks failed cells. Strings that are empty, contain <c>|</c> or
/// line breaks, have leading or trailing whitespace, or read <c>null</c> are quoted (with <c>\n \r \t \b \f</c>
/// escapes and <c>\u00XX</c> for other control characters); everything else prints bare.</summary>
public static class AgentFormat
{
    /// <summary>How many receipt rows a table with receipts lists by default; the header always states the true
    /// total and the end states how many rows were not shown.</summary>
    public const int DefaultReceiptRows = 50;

    /// <summary>How much of a statement's text the statement echo shows before ellipsizing.</summary>
    internal const int StatementEcho = 120;

    /// <summary>Maps an output-format name to <see cref="OutputFormat"/>: "json" (any case) → Json; anything
    /// else → Table.</summary>
    public static OutputFormat Parse(string s) => s.Equals("json", StringComparison.OrdinalIgnoreCase)
        ? OutputFormat.Json : OutputFormat.Table;

    /// <summary>Renders a result in the chosen format: JSON, or compact text.</summary>
    public static string Render(QueryResult r, OutputFormat format) => Render(r, format, DefaultReceiptRows);

    /// <summary>
    /// Same as the three-argument overload with no override for the trailing note that follows
    /// cut-off receipt rows.
    /// </summary>
    public static string Render(QueryResult r, OutputFormat format, int maxReceiptRows) => Render(r, format, maxReceiptRows, null);

    /// <summary>
    /// maxReceiptRows caps rows only when the result is a receipt; zero or a negative value lists
    /// every receipt row. moreRowsNote, when given, replaces the default trailing note.
    /// </summary>
    public static string Render(QueryResult r, OutputFormat format, int maxReceiptRows, string? moreRowsNote)
    {
        if (format == OutputFormat.Json) return r.ToJson(false, false);

        var sb = new StringBuilder();
        // Diagnostics come first and are written even when the result failed, so a failed result
        // still says why.
        foreach (var d in r.Diagnostics)
        {
            sb.Append(d.Severity == DiagnosticSeverity.Error ? "error " : "warning ").Append(d.Code).Append(": ").Append(d.Message);
            if (d.Hint != null) sb.Append(" — hint: ").Append(d.Hint);
            sb.Append('\n');
        }

        if (r.Statements != null)
        {
            // Each statement's text echoed as a bracketed header — its position of the total, then the
            // statement on a single line.
            for (int i = 0; i < r.Statements.Count; i++)
            {
                var st = r.Statements[i];
                if (i > 0) sb.Append('\n');
                sb.Append('[').Append(i + 1).Append('/').Append(r.Statements.Count).Append("] ").Append(StatementLine(st.Text)).Append('\n');
                // Each nested result is rendered with the same cap and note; the recursion returns
                // trimmed text, so the newline here supplies the break.
                sb.Append(st.Result != null ? Render(st.Result, format, maxReceiptRows, moreRowsNote) : "not run: " + st.Skipped).Append('\n');  // a statement that did not run says why
            }
            // A multi-statement result is only the per-statement blocks; its own Kind is not
            // rendered.
            return sb.ToString().TrimEnd();
        }

        // A failed result shows only its diagnostics, never a partial table.
        if (!r.Ok) return sb.ToString().TrimEnd();

        switch (r.Kind)
        {
            case ResultKind.Value:
                sb.Append(Cell(r.Value!));
                break;
            case ResultKind.Table:
                Header(sb, r, r.Rows.Count, r.DryRun ? "DRY RUN — nothing changed; " : "",
                    r.Unchanged is > 0 ? $" ({r.Unchanged} unchanged assignment(s) not listed)" : "");
                // Column indexes rather than names, so CompactReceipt can drop folded columns
                // while rows still index by position.
                var shown = r.Columns.Select((_, i) => i).ToList();   // columns still shown
                int rowCap = r.Rows.Count;                       // rows still shown
                if (r.Receipt)   // after the header (which states the true total), before the rows
                {
                    CompactReceipt(sb, r, shown);
                    // The header above has already stated the full count, so capping here loses no
                    // information about the total.
                    if (maxReceiptRows > 0 && rowCap > maxReceiptRows) rowCap = maxReceiptRows;
                }
                sb.Append(string.Join("|", shown.Select(c => r.Columns[c]))).Append('\n');
                for (int i = 0; i < rowCap; i++) sb.Append(string.Join("|", shown.Select(c => Cell(r.Rows[i][c])))).Append('\n');
                if (rowCap < r.Rows.Count)
                {   // the tail is explained, not silently cut
                    // When the result is already truncated the JSON form lacks the rest too, so no
                    // note points to it.
                    string tail = moreRowsNote ?? (r.Truncated ? "" : "(the json format lists every row)");
                    // Truncated results count against the engine's total; e.g. 50 shown of Total
                    // 200 prints "… 150 more row(s)".
                    long total = !r.Truncated ? r.Rows.Count : r.Total ?? r.Rows.Count;
                    sb.Append("… ").Append(total - rowCap).Append(" more row(s) not shown").Append(tail.Length > 0 ? " " + tail : "").Append('\n');
                }
                // Error cells are listed once more after the table so they are not lost among the
                // rows.
                foreach (var name in r.CellErrors) sb.Append("note: error cell ").Append(name).Append('\n');
                break;
            case ResultKind.Values:
            case ResultKind.Items:
                Header(sb, r, r.Items.Count, "");
                foreach (var it in r.Items) sb.Append(Cell(it)).Append('\n');
                break;
            case ResultKind.Schema:
            case ResultKind.Types:
                // Schema items render without base folding; that folding happens only in Schema().
                foreach (var d in r.Types) AppendType(sb, (JsonObject)d!, null);
                break;
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>The statement echo line: the statement's text with every run of whitespace (newlines included)
    /// collapsed to a single space, truncated past the cap with an ellipsis mark.</summary>
    private static string StatementLine(string text)
    {
        // Splitting on null separators splits on all whitespace; e.g. "a\n  b" becomes "a b".
        string flat = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cut is by UTF-16 code units, so 120 chars plus "…" gives 121 at most.
        return flat.Length > StatementEcho ? flat[..StatementEcho] + "…" : flat;
    }

    /// <summary>The compact receipt rendering: with at least two rows, a <c>method</c> column whose cells all share
    /// one value leads a <b>method:</b> line instead, and a <c>$ref</c> column that equals each row's result
    /// <c>$ref</c> folds away entirely. Never folds when it can't prove it.</summary>
    private static void CompactReceipt(StringBuilder sb, QueryResult r, List<int> columns)
    {
        var rows = r.Rows;
        // A single row proves nothing about sharing, so nothing folds.
        if (rows.Count < 2) return;
        int refCol = r.Columns.IndexOf("$ref"), methodCol = r.Columns.IndexOf("method"), resultCol = r.Columns.IndexOf("result");
        // Without both method and result columns no folding is attempted, not even the $ref fold.
        if (methodCol < 0 || resultCol < 0) return;
        string? method = Text(rows[0][methodCol]);
        // Non-string cells give null from Text, which blocks folding because null never equals the
        // string method.
        if (method != null && rows.All(row => Text(row[methodCol]) == method))
        {
            sb.Append("method: ").Append(method).Append('\n');
            // Removes by value, the column index, not by position in the list.
            columns.Remove(methodCol);
        }
        if (refCol >= 0 && rows.All(row => Text(row[refCol]) is string key
            && row[resultCol] is JsonObject o && Text(o["$ref"]) == key))
            columns.Remove(refCol);
    }

    /// <summary>Plain-string unwrap: the node's string value, or null.</summary>
    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static void Header(StringBuilder sb, QueryResult r, int shown, string prefix, string suffix = "")
    {
        // Without an engine total the count shown doubles as the total.
        long total = r.Total ?? shown;
        sb.Append(prefix);   // "DRY RUN — nothing changed; " reads as a lead-in to the rest of the header line
        // Receipt tables get a shorter phrase because the cut is explained at the bottom.
        if (r.Truncated && r.Receipt) sb.Append(shown).Append(" of ").Append(total).Append(" receipt rows");
        else if (r.Truncated) sb.Append(shown).Append(" of ").Append(total).Append(" (truncated; page with skip N | first M, or count)");
        else sb.Append(total).Append(total == 1 ? " result" : " results");
        sb.Append(suffix);
        sb.Append('\n');
    }

    /// <summary>One cell in the text form: a referenced member renders as <c>key(name)</c>; structs as
    /// JSON-ish <c>{x:1.5,y:2.5}</c>; lists bracketed <c>[a,b]</c>; <c>error(msg)</c> marks failed cells;
    /// scalars stay bare unless they'd be ambiguous.</summary>
    public static string Cell(JsonNode? n) => Cell(n, false);

    /// <summary>Wraps a string in double quotes, escaping quotes, backslashes and control characters.</summary>
    internal static string Quote(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // Other control characters below space get four lowercase hex digits.
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Characters that would make a nested string look like structure in {k:v} or [a,b] output.
    /// </summary>
    private static readonly char[] NestedSeparators = [',', ':', '{', '}', '[', ']', '"', ' ', '\t'];
    /// <summary>
    /// Only JSON numbers with a fraction or exponent are reformatted; integers keep their exact
    /// JSON text.
    /// </summary>
    private static readonly char[] FractionMarks = ['.', 'e', 'E'];
    /// <summary>
    /// The $ref arm comes before the $error arm, so an object with both renders as a reference.
    /// </summary>
    private static string Cell(JsonNode? n, bool nested) => n switch   // `nested`: inside an object or list, strings that could read as separators, booleans or numbers are quoted too
    {
        null => "null",
        JsonValue v when v.TryGetValue<string>(out var s) =>
            s.Length == 0 || s.IndexOfAny(['|', '\n', '\r']) >= 0 || s == "null" || s.Trim() != s
            || (nested && (s.IndexOfAny(NestedSeparators) >= 0 || s == "true" || s == "false" || LooksNumeric(s)))
                ? Quote(s) : s,
        JsonValue v => v.ToJsonString() is { Length: > 0 } js && (js[0] is '-' or >= '0' and <= '9') && js.IndexOfAny(FractionMarks) >= 0 && double.TryParse(js, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? FormatNumber(d)   // fractional numbers render through FormatNumber
            : v.ToJsonString(),
        JsonObject o when o["$ref"] is JsonValue rv && rv.TryGetValue<string>(out var key) =>
            o.TryGetPropertyValue("name", out var nd) && nd is JsonValue nv && nv.TryGetValue<string>(out var name)
                ? key + "(" + name + ")" : key,
        JsonObject o when o["$error"] is JsonValue ev && ev.TryGetValue<string>(out var msg) => "error(" + msg + ")",
        JsonObject o => "{" + string.Join(",", o.Select(kv => Key(kv.Key) + ":" + Cell(kv.Value, true))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(x => Cell(x, true))) + "]",
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// A key needing quoting, such as "a b" or "1x", goes through Quote.
    /// </summary>
    private static string Key(string key) => key.Length > 0 && IsKeyStart(key[0])    // bare: ^[A-Za-z_$][\w$]*$
        && key.Skip(1).All(IsKeyRest) ? key : Quote(key);
    private static bool IsKeyStart(char c) => char.IsLetter(c) || c == '_' || c == '$';
    private static bool IsKeyRest(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';
    /// <summary>Invariant-parseable as a number — such a string is quoted when nested so it can't pass for a
    /// number.</summary>
    private static bool LooksNumeric(string s) => double.TryParse(s,
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);

    /// <summary>The schema descriptor in text form. With no filter it first indexes the engine's sources
    /// (name and element type, with description) and functions (name and description), then lists every type,
    /// derived types showing only the members and methods they add. With a type filter it prints the matching
    /// type's full member list, or an unknown-type error with suggestions.</summary>
    public static string Schema(RqlEngine engine, string? typeFilter = null)
    {
        // Read first because the base-type lookup below needs every type, even with a filter.
        var catalog = engine.DescribeTypes();
        var sb = new StringBuilder();
        if (typeFilter == null)   // source + function index
        {
            sb.Append("sources:\n");
            foreach (var s in engine.Sources.Values)
            {
                // Reads the source's current value only to name its runtime type; a throwing or
                // null getter shows "?".
                object? current; try { current = s.Getter(); } catch { current = null; }
                sb.Append("  ").Append(s.Name).Append(": ").Append(current == null ? "?" : SourceTypeName(engine, current.GetType()));
                if (s.Description != null) sb.Append(" — ").Append(s.Description);
                sb.Append('\n');
            }
            // Ordinal sort keeps the function list the same across cultures.
            foreach (var f in engine.Functions.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                sb.Append("  ").Append(f).Append("(…)")
                  .Append(engine.FunctionDescriptions.TryGetValue(f, out var d) ? " — " + d : "").Append('\n');
            }
            sb.Append("types (members: name type; ").Append(engine.Mutations.Enabled ? "ro = read-only; " : "").Append("derived types list only added members):\n");
        }
        var byName = new Dictionary<string, JsonObject>();
        // TryAdd keeps the first descriptor when two share a name.
        foreach (var t in catalog) byName.TryAdd(t["name"]!.GetValue<string>(), t);
        // The filter ignores case, so "foo" matches "Foo"; several may match and all print.
        var forDump = catalog.Where(t => typeFilter == null || string.Equals(t["name"]!.GetValue<string>(), typeFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (typeFilter != null && forDump.Count == 0) return AgentFormat.UnknownTypeError(typeFilter, byName.Keys.ToList());
        foreach (var t in forDump)
        {
            JsonObject? baseType = null;
            if (t.TryGetPropertyValue("base", out var b) && b is not null) byName.TryGetValue(b.GetValue<string>(), out baseType);
            // With a filter the type prints in full, so no base is passed.
            AppendType(sb, t, typeFilter == null ? baseType : null, engine.Mutations.Enabled);
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>One type's descriptor block in text form; when <paramref name="inheritedFrom"/> is given, only
    /// the members and methods not declared on it are listed.</summary>
    public static string TypeSchema(RqlEngine engine, Type type, Type? inheritedFrom = null, bool markExplicitOnly = false)
    {
        var sb = new StringBuilder();
        var descriptor = Describe.TypeDescriptor(engine.Types, type, engine.Mutations.Enabled);
        var baseDescriptor = inheritedFrom == null ? null : Describe.TypeDescriptor(engine.Types, inheritedFrom, engine.Mutations.Enabled);
        AppendType(sb, descriptor, baseDescriptor, engine.Mutations.Enabled, markExplicitOnly);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists up to three close names from the candidates, or none when none is close enough.
    /// </summary>
    public static string UnknownTypeError(string typeName, IReadOnlyCollection<string> candidates)
    {
        var close = Suggest.Closest(typeName, candidates, 3);
        return "error unknown-type: no type '" + typeName + "'"
            + (close.Count > 0 ? " — did you mean " + string.Join(" / ", close) + "?" : "");
    }

    /// <summary>A source's descriptor type name: a non-public or nested list type names its element
    /// (<c>list of</c> + the element's name); everything else its own friendly name.</summary>
    private static string SourceTypeName(RqlEngine engine, Type t)
    {
        var info = engine.Types.Info(t);
        // Public top-level list types keep their own name; only hidden or nested ones print "list
        // of" their element.
        return info.IsList && !(t.IsPublic && !t.IsNested) && info.ElementType != null
            ? "list of " + TypeModel.FriendlyName(info.ElementType)
            : TypeModel.FriendlyName(t);
    }

    private static void AppendType(StringBuilder sb, JsonObject t, JsonObject? baseType, bool markReadOnly = false, bool markExplicitOnly = false)
    {
        var name = t["name"]!.GetValue<string>();
        var kind = t["kind"]!.GetValue<string>();
        if (kind == "enum")
        {
            sb.Append("enum ").Append(name).Append(": ").Append(string.Join(" ", ((JsonArray)t["values"]!).Select(v => v!.GetValue<string>()))).Append('\n');
            return;
        }
        sb.Append(kind == "struct" ? "struct " : "").Append(name);
        if (t.TryGetPropertyValue("base", out var bn) && bn is not null) sb.Append(" : ").Append(bn.GetValue<string>());
        sb.Append(" {");
        // a derived type names only what it adds to its base
        var inherited = baseType == null ? new HashSet<string>() : AllMemberNames(baseType).ToHashSet();
        var members = new List<string>();
        foreach (var m in ((JsonArray)t["members"]!).Cast<JsonObject>())
        {
            var mname = m["name"]!.GetValue<string>();
            // Members are left out by name only, so a member redeclared with another type is
            // hidden too.
            if (baseType != null && inherited.Contains(mname)) continue;   // declared on the base type
            var row = mname + " " + m["type"]!.GetValue<string>();
            // A member missing "writable", or with it null, counts as read-only.
            if (markReadOnly && (!m.TryGetPropertyValue("writable", out var w) || w is null || !w.GetValue<bool>())) row += " ro";
            if (markExplicitOnly && m.ContainsKey("explicitOnly")) row += " explicit-only";
            if (m.TryGetPropertyValue("description", out var md) && md is not null) row += " (" + md.GetValue<string>() + ")";
            members.Add(row);
        }
        sb.Append(string.Join(", ", members)).Append('}');
        if (t.TryGetPropertyValue("methods", out var mn) && mn is JsonArray methods && methods.Count > 0)
        {
            var inheritedMethods = baseType != null && baseType.TryGetPropertyValue("methods", out var bm) && bm is JsonArray bma
                ? bma.Select(x => x!.GetValue<string>()) : [];   // declared on the base type
            var fresh = methods.Select(x => x!.GetValue<string>()).Where(m => !inheritedMethods.Contains(m)).ToList();
            if (fresh.Count > 0) sb.Append(baseType != null ? " +methods: " : " methods: ").Append(string.Join(" | ", fresh));
        }
        if (t.TryGetPropertyValue("description", out var d) && d is not null) sb.Append(" — ").Append(d.GetValue<string>());
        sb.Append('\n');
    }

    /// <summary>All member names an object type's descriptor lists.</summary>
    private static IEnumerable<string> AllMemberNames(JsonObject t) =>
        ((JsonArray)t["members"]!).Select(m => ((JsonObject)m!)["name"]!.GetValue<string>());

    /// <summary>Float rendering in the invariant culture with 15 significant digits; whole values drop the
    /// ".0".</summary>
    public static string FormatNumber(double d) => d.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);

}
