// The host's part: build a small scene, register it, run the query given on the command line.
// Usage: Scene [--json] [--change] [--dry-run] 'query'   or   Scene --schema [Type]
using Rql.Execution;
using Scene;

// Builds four units and an editor over that same list, registers both as query sources on an
// engine with the Vec3 adapter and mutations enabled, then runs the command line. Arguments
// starting with "--" are flags and the rest, joined by spaces, form the query text. --schema
// prints the schema and exits 0, a missing query exits 2, and otherwise the rendered result exits
// 0 on success or 1 on failure.
var units = new List<Unit>
{
    new() { Id = 1, Name = "Ann", Kind = UnitKind.Soldier, Hp = 12, Position = new Vec3(0, 0, 0), Tags = ["front", "veteran"], Props = new() { ["rank"] = "captain" } },
    new() { Id = 2, Name = "Bob", Kind = UnitKind.Worker, Hp = 4, Position = new Vec3(3, 0, 1), Tags = ["builder"], Props = new() { ["tool"] = "hammer" } },
    new() { Id = 3, Name = "Cid", Kind = UnitKind.Scout, Hp = 7, Position = new Vec3(-2, 0, 5), Tags = ["fast"] },
    new() { Id = 4, Name = "Dee", Kind = UnitKind.Soldier, Hp = 9, Position = new Vec3(1, 0, -4), Tags = ["front"], Props = new() { ["rank"] = "private" } },
};
// The editor holds the same list object the units source returns, so a unit it creates shows up in
// later reads of units.
var editor = new Editor(units);

var engine = new RqlEngine();
engine.AddAdapter(new Vec3Adapter());
engine.AddSource("units", () => units, "the units in the scene");
engine.AddSource("editor", () => editor, "creates units");
engine.Mutations.Enabled = true;

// Any argument starting with "--" counts as a flag, so an unknown flag is not part of the query.
var flags = args.Where(a => a.StartsWith("--")).ToHashSet();
var rest = args.Where(a => !a.StartsWith("--")).ToList();
if (flags.Contains("--schema"))
{
    Console.WriteLine(AgentFormat.Schema(engine, rest.FirstOrDefault()));
    return 0;
}
if (rest.Count == 0)
{
    Console.Error.WriteLine("usage: Scene [--json] [--change] [--dry-run] 'query'  |  Scene --schema [Type]");
    return 2;
}
// Mutations are enabled on the engine, but a single query may change data only when --change is
// given.
var options = new QueryOptions { AllowMutation = flags.Contains("--change"), DryRun = flags.Contains("--dry-run") };
QueryResult result = engine.Execute(string.Join(" ", rest), options: options);
Console.WriteLine(AgentFormat.Render(result, flags.Contains("--json") ? OutputFormat.Json : OutputFormat.Table));
return result.Ok ? 0 : 1;
