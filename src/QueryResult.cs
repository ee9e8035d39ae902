using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>What a result holds: one value, a table of rows, a list of items or values, or type descriptors.</summary>
public enum ResultKind
{
    Value,
    Table,
    Items,
    Values,
    Types,
    Schema,
}

/// <summary>Counters of one run.</summary>
public sealed class QueryStats
{
    public long Visited { get; set; }
    public long MembersRead { get; set; }
    public double ElapsedMs { get; set; }
}

/// <summary>One statement of a script: its text and either its result or why it did not run.</summary>
public sealed class StatementResult
{
    /// <summary>The text is kept without the blanks that stand for the statements before it.</summary>
    public StatementResult(string text) { Text = text.Trim(); }

    public string Text { get; }
    public QueryResult? Result { get; set; }
    public string? Skipped { get; set; }
}

/// <summary>The outcome of a query: its data in the shape <see cref="Kind"/> names, the diagnostics, and the stats.</summary>
public sealed class QueryResult
{
    public bool Ok { get; set; }
    public ResultKind Kind { get; set; }
    public JsonNode? Value { get; set; }
    public bool HasValue { get; set; }
    public List<string> Columns { get; set; } = [];
    public List<JsonNode?[]> Rows { get; set; } = [];
    public List<JsonNode?> Items { get; set; } = [];
    public JsonArray Types { get; set; } = [];
    /// <summary>How many rows or items there were in all, when more may have been produced than are listed.</summary>
    public long? Total { get; set; }
    public bool Truncated { get; set; }
    /// <summary>The table is the receipt of a change.</summary>
    public bool Receipt { get; set; }
    public bool DryRun { get; set; }
    /// <summary>How many assignments left their value as it was (and are not listed in the receipt).</summary>
    public int? Unchanged { get; set; }
    public List<Diagnostic> Diagnostics { get; } = [];
    /// <summary>The errors of the first cells that could not be read (three at most), as code and detail.</summary>
    public List<string> CellErrors { get; set; } = [];
    public IReadOnlyList<StatementResult>? Statements { get; set; }
    public QueryStats Stats { get; } = new();

    /// <summary>A failed result carrying the given diagnostics.</summary>
    public static QueryResult Fail(IEnumerable<Diagnostic> diagnostics)
    {
        var r = new QueryResult { Ok = false };
        r.Diagnostics.AddRange(diagnostics);
        return r;
    }

    /// <summary>The JSON form: camelCase fields, only those that carry something; <paramref name="stats"/> adds the counters.</summary>
    public string ToJson(bool indented, bool stats) => ToNode(stats).ToJsonString(new JsonSerializerOptions { WriteIndented = indented });

    private JsonObject ToNode(bool stats)
    {
        var o = new JsonObject { ["ok"] = Ok };
        if (Statements == null && Ok)
        {
            o["kind"] = JsonNamingPolicy.CamelCase.ConvertName(Kind.ToString());
            switch (Kind)
            {
                case ResultKind.Value:
                    o["value"] = Value?.DeepClone();
                    break;
                case ResultKind.Table:
                    o["columns"] = new JsonArray(Columns.Select(c => (JsonNode?)c).ToArray());
                    o["rows"] = new JsonArray(Rows.Select(r => (JsonNode?)new JsonArray(r.Select(c => c?.DeepClone()).ToArray())).ToArray());
                    break;
                case ResultKind.Items:
                case ResultKind.Values:
                    o["items"] = new JsonArray(Items.Select(i => i?.DeepClone()).ToArray());
                    break;
                case ResultKind.Types:
                case ResultKind.Schema:
                    o["types"] = Types.DeepClone();
                    break;
            }
        }
        if (Total != null) o["total"] = Total;
        if (Truncated) o["truncated"] = true;
        if (Receipt) o["receipt"] = true;
        if (DryRun) o["dryRun"] = true;
        if (Unchanged != null) o["unchanged"] = Unchanged;
        if (CellErrors.Count > 0) o["cellErrors"] = new JsonArray(CellErrors.Select(c => (JsonNode?)c).ToArray());
        if (Diagnostics.Count > 0)
        {
            o["diagnostics"] = new JsonArray(Diagnostics.Select(d => (JsonNode?)new JsonObject
            {
                ["severity"] = d.Severity == DiagnosticSeverity.Error ? "error" : "warning",
                ["code"] = d.Code,
                ["message"] = d.Message,
                ["hint"] = d.Hint,
            }).ToArray());
        }
        if (Statements != null)
        {
            o["statements"] = new JsonArray(Statements.Select(s =>
            {
                var so = new JsonObject { ["text"] = s.Text };
                if (s.Result != null) so["result"] = s.Result.ToNode(stats);
                else so["skipped"] = s.Skipped;
                return (JsonNode?)so;
            }).ToArray());
        }
        if (stats)
        {
            o["stats"] = new JsonObject { ["visited"] = Stats.Visited, ["membersRead"] = Stats.MembersRead, ["elapsedMs"] = Stats.ElapsedMs };
        }
        return o;
    }
}
