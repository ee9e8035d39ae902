/*
 * Exercises the engine's mutation path: set and call stages run against in-memory sources that the
 * constructor registers, and each test checks both the returned receipt or diagnostic and the real
 * state of the objects afterwards. xUnit builds a fresh instance per test, so the three units
 * always start at hp 5,10,0, and Hps is the common proof that a refused, failed or dry run wrote
 * nothing. A change needs two switches: engine-wide through Mutations.Enabled and per query
 * through QueryOptions.AllowMutation, which Run supplies by default. Scripts, policy hooks,
 * liveness and nested struct, map and list targets are covered the same way.
 */
namespace Rql.Tests;

public class ChangeTests
{
    /// <summary>
    /// Public fields on a struct held in a property: setting position.x has to copy the value out,
    /// change it and assign the copy back, which the nested-targets test checks.
    /// </summary>
    public struct Vec3 { public double X; public double Y; public double Z; }

    /// <summary>
    /// The default "Old" is what the literal-replace test expects in the receipt's old column.
    /// </summary>
    public class Pet { public string Name { get; set; } = "Old"; }

    /// <summary>
    /// Most members here each trigger one rule: Level and Home are read-only, Flaky's getter always
    /// throws, Mood's setter rejects "bad", and Explode throws only for Bob.
    /// </summary>
    public class Unit
    {
        private string _mood = "calm";
        /// <summary>
        /// Refs render from this id, so Bob shows as Unit#2 in receipts.
        /// </summary>
        [RqlId] public int Id { get; set; }
        /// <summary>
        /// The display name appears in parentheses in refs, as in Unit#100(Tile0).
        /// </summary>
        [RqlDisplay] public string Name { get; set; } = "";
        public int Hp { get; set; }
        [RqlReadOnly] public int Level { get; set; } = 1;
        public Vec3 Position { get; set; }
        public List<int> Slots { get; set; } = new() { 1, 2 };
        public Dictionary<string, int> Props { get; set; } = new();
        public Pet Pet { get; set; } = new();
        public Unit? Buddy { get; set; }
        /// <summary>
        /// Assigning flaky is expected to fail with getter-threw, not succeed, even though the
        /// setter accepts anything.
        /// </summary>
        public int Flaky { get => throw new InvalidOperationException(); set { } }
        [RqlReadOnly] public Vec3 Home { get; set; }
        /// <summary>
        /// Used with hp = 99 in one batch: the setter's exception gives write-failed and hp must
        /// stay unwritten too.
        /// </summary>
        public string Mood { get => _mood; set => _mood = value == "bad" ? throw new ArgumentException("no bad moods") : value; }
        [RqlCallable] public void Heal(int amount) => Hp += amount;
        /// <summary>
        /// Takes a Unit so an object literal argument becomes a new Unit instead of the current
        /// item being filled in.
        /// </summary>
        [RqlCallable] public int HpOf(Unit u) => u.Hp;
        /// <summary>
        /// Bob is the second of three units, so Ann has already been set to 0 when it throws:
        /// expected Hps 0,10,0.
        /// </summary>
        [RqlCallable] public void Explode() { if (Name == "Bob") throw new InvalidOperationException("boom"); Hp = 0; }
    }

    /// <summary>
    /// Reachable only as a source; units lack CreateObject, which is what the member-unknown hint
    /// test relies on.
    /// </summary>
    public class Editor
    {
        public List<Unit> Made { get; } = new();
        [RqlCallable] public Unit CreateObject(string name, double[]? position = null)
        {
            // Ids follow Made.Count from 100, so three creations give Unit#100 to #102; Hp takes
            // position[0], so position [$ * 2, 0, 0] with $ = 2 gives Hp 4.
            var u = new Unit { Id = 100 + Made.Count, Name = name, Hp = (int)(position?[0] ?? 0) };
            Made.Add(u);
            return u;
        }
    }

    /// <summary>
    /// Baseline hp 5, 10, 0 in list order, the "5,10,0" most tests assert after a refusal.
    /// </summary>
    private readonly List<Unit> _units = new()
    {
        new Unit { Id = 1, Name = "Ann", Hp = 5 },
        new Unit { Id = 2, Name = "Bob", Hp = 10 },
        new Unit { Id = 3, Name = "Cid", Hp = 0 },
    };
    private readonly Editor _editor = new();
    private readonly Dictionary<string, int> _settings = new() { ["a"] = 1, ["b"] = 2 };
    private readonly RqlEngine _engine = new();
    private static readonly QueryOptions Change = new() { AllowMutation = true };

    /// <summary>
    /// Sources are factories read per query; byName rebuilds its dictionary on each read, but its
    /// values are the same Unit objects, so writing value.hp reaches _units.
    /// </summary>
    public ChangeTests()
    {
        _engine.AddSource("units", () => _units);
        _engine.AddSource("editor", () => _editor);
        _engine.AddSource("settings", () => _settings);
        _engine.AddSource("byName", () => _units.ToDictionary(u => u.Name));
        _engine.Mutations.Enabled = true;
    }

    /// <summary>
    /// Null options fall back to Change, so passing new QueryOptions() runs the same text with
    /// AllowMutation off.
    /// </summary>
    private QueryResult Run(string q, QueryOptions? o = null, Budgets? b = null) => _engine.Execute(q, b, o ?? Change);
    /// <summary>
    /// Table output: first line is the result count, second the column header joined with '|', then
    /// one line per row.
    /// </summary>
    private static string Text(QueryResult r) => AgentFormat.Render(r, OutputFormat.Table);
    /// <summary>
    /// Fails the test unless exactly one error diagnostic is present.
    /// </summary>
    private static string Code(QueryResult r) => Assert.Single(r.Diagnostics, d => d.Severity == DiagnosticSeverity.Error).Code;
    private string Hps => string.Join(",", _units.Select(u => u.Hp));

    [Fact]
    public void SetChangesTheTargetAndTheReceiptShowsOldAndNew()
    {
        // Only Bob matches: 10 + 5 = 15, and the receipt row pairs the old 10 with the new 15.
        var r = Run("units | where name == \"Bob\" | set hp = hp + 5");

        Assert.Equal("5,15,0", Hps);
        Assert.Equal("1 result\n$ref|member|old|new\nUnit#2|hp|10|15", Text(r));
    }

    [Fact]
    public void AnUnchangedValueIsCountedNotListed()
    {
        // All three assignments leave hp as it was, so no row is listed but the footer counts the
        // 3.
        var r = Run("units | set hp = hp");

        Assert.True(r.Ok);
        Assert.Empty(r.Rows);
        Assert.Equal("0 results (3 unchanged assignment(s) not listed)\n$ref|member|old|new", Text(r));
    }

    [Fact]
    public void ADryRunChangesNothingAndSaysSo()
    {
        // The dry run still builds the receipt, prefixed with the dry-run notice, while hp stays
        // 5,10,0.
        var r = Run("units | where name == \"Bob\" | set hp = hp + 5", new QueryOptions { AllowMutation = true, DryRun = true });

        Assert.Equal("5,10,0", Hps);
        Assert.StartsWith("DRY RUN — nothing changed; 1 result\n", Text(r));
    }

    [Fact]
    public void AReadHoldingSetIsRefused()
    {
        var r = Run("units | set hp = 1", new QueryOptions());

        Assert.Equal("permission-denied", Code(r));
        Assert.Contains("the mutation tool", r.Diagnostics[0].Hint);
        Assert.Equal("5,10,0", Hps);
    }

    [Fact]
    public void AReadOnlyMemberIsRefusedAndNothingElseIsWritten()
    {
        // Level is read-only, so the whole batch is refused, including hp = 7 on every unit.
        var r = Run("units | set hp = 7, level = 2");

        Assert.Equal("permission-denied", Code(r));
        Assert.Equal("5,10,0", Hps);
        Assert.All(_units, u => Assert.Equal(1, u.Level));
    }

    [Fact]
    public void MoreTargetsThanTheLimitAreRefusedWithTheLimitHint()
    {
        // Thirty items each calling CreateObject exceed the target limit; an empty Made shows the
        // check comes before any call.
        var r = Run("range(0, 30) | call editor.CreateObject(\"x\")");

        Assert.Equal("limit-exceeded", Code(r));
        Assert.Contains("pass budgets.maxMutationTargets = 30", r.Diagnostics[0].Hint);
        Assert.Empty(_editor.Made);
    }

    [Fact]
    public void AZeroTargetLimitIsRefusedBeforeAnyWork()
    {
        // Counting factory calls shows the zero limit is refused as invalid-value before the
        // source is even read.
        int reads = 0;
        _engine.AddSource("counted", () => { reads++; return _units; });

        var r = Run("counted | set hp = 1", b: new Budgets { MaxMutationTargets = 0 });

        Assert.Equal("invalid-value", Code(r));
        Assert.Equal(0, reads);
    }

    [Fact]
    public void ASourceCallCreatesOneObjectPerItemAndListsTheirRefs()
    {
        // $ is the range item and the object literal's keys name CreateObject's parameters; the
        // third item gets position [4, 0, 0], hence Hp 4.
        var r = Run("range(0, 3) | call editor.CreateObject({name: \"Tile\" + $, position: [$ * 2, 0, 0]})");

        Assert.Equal(new[] { "Tile0", "Tile1", "Tile2" }, _editor.Made.Select(u => u.Name));
        Assert.Equal(4, _editor.Made[2].Hp);
        Assert.Equal("3 results\nmethod: CreateObject\nresult\nUnit#100(Tile0)\nUnit#101(Tile1)\nUnit#102(Tile2)", Text(r));
    }

    [Fact]
    public void MapEntriesDrivingACallAreNamedByWhatItMade()
    {
        // The two map entries each drive one call, and the row shows the created Unit's ref rather
        // than the entry.
        Assert.Equal("Unit#100 Unit#101", string.Join(" ", Run("settings | call editor.CreateObject(key)").Rows.Select(row => row[0])));
    }

    [Fact]
    public void ALiteralArgumentIsANewValueNotTheTargetFilledIn()
    {
        // {hp: 50} becomes a new Unit for HpOf, so no existing unit's hp changes.
        var r = Run("units | call HpOf({hp: 50})", new QueryOptions { AllowMutation = true, DryRun = true });

        Assert.True(r.Ok);
        Assert.Equal("5,10,0", Hps);
    }

    [Fact]
    public void APerItemCallRunsOnEachItem()
    {
        // Heal(2) runs once per unit: 7,12,2, with one row per call.
        var r = Run("units | call Heal(2)");

        Assert.Equal("7,12,2", Hps);
        Assert.Equal(3, r.Rows.Count);
    }

    [Fact]
    public void AMethodTheItemsLackNamesTheSourcesThatHaveIt()
    {
        var r = Run("units | call createObject(\"x\")");

        Assert.Equal("member-unknown", Code(r));
        Assert.Contains("the source 'editor' has createObject", r.Diagnostics[0].Hint);
    }

    [Theory]
    [InlineData("units | where x > 0", false, "Position.X")]
    [InlineData("units | set level = 2", true, "lib_schema marks them ro")]
    [InlineData("units | call Heel(2)", true, "did you mean Heal?")]
    public void HintsOfferNestedMembersCloseMethodsAndTheSchemaTool(string query, bool change, string hint)
    {
        _engine.SchemaHint = "lib_schema";

        Assert.Contains(Run(query, new QueryOptions { AllowMutation = change }).Diagnostics, d => d.Hint?.Contains(hint) == true);
    }

    [Fact]
    public void DestroyedItemsAreNeitherCountedSelectedSetNorCalled()
    {
        // Bob counts as dead: count gives 2, and set hp = 1 then Heal(2) reach only Ann and Cid (1
        // + 2 = 3), leaving Bob at 10.
        _engine.IsAlive = o => o is not Unit { Name: "Bob" };

        Assert.Equal(2, (int)_engine.EvaluateLive("units | count", out _)[0]);
        Assert.Equal("2 results\nname\nAnn\nCid", Text(Run("units | select name", new QueryOptions())));
        Run("units | set hp = 1");
        Run("units | call Heal(2)");
        Assert.Equal("3,10,3", Hps);
    }

    [Fact]
    public void ThePolicyHooksSeeTheBatch()
    {
        var seen = new List<string>();
        // ValidateBatch sees each pending assignment and accepts by returning null; BeforeWrite
        // runs before any write and Committed after all, as the hp snapshots 5,10,0 and 0,0,0
        // show.
        _engine.Mutations.ValidateBatch = b => { seen.Add("validate " + string.Join(",", b.Select(m => m.Member + "=" + m.New))); return null; };
        _engine.Mutations.BeforeWrite = b => seen.Add("before " + b.Count + " hp " + Hps);
        _engine.Mutations.Committed = b => seen.Add("committed " + b.Count + " hp " + Hps);

        Run("units | where hp > 0 | set hp = 0");

        Assert.Equal(new[] { "validate hp=0,hp=0", "before 2 hp 5,10,0", "committed 2 hp 0,0,0" }, seen);
    }

    [Fact]
    public void AChangeThatDoesNotEndWithSetOrCallIsRefused()
    {
        var r = Run("units | where hp > 0");

        Assert.Equal("syntax-error", Code(r));
        Assert.Contains("must end with set or call", r.Diagnostics[0].Message);
    }

    [Fact]
    public void ScriptStatementsRunInOrderAndEachSeesTheOneBefore()
    {
        // The second statement sees the first's writes: every hp becomes 1, every unit then
        // matches hp == 1, and each becomes 2.
        var r = Run("units | set hp = 1; units | where hp == 1 | set hp = hp + 1");

        Assert.True(r.Ok);
        Assert.Equal("2,2,2", Hps);
    }

    [Theory]
    [InlineData("units | set hp = 3; units | where", "statement 2 is invalid")]
    [InlineData("units | set hp = 3; units | where hp > 0", "statement 2 is invalid")]
    [InlineData("units | set hp = hp + 1; units | set hp = \"x\"; units | set hp = 9", "statement 2 failed")]
    public void AnInvalidStatementStopsAllAndAFailedOneTheRest(string script, string skipped)
    {
        // A statement that does not parse as a change stops the whole script, so nothing runs
        // (5,10,0); one that fails while running keeps the earlier +1 (6,11,1) and skips the rest.
        var r = Run(script);

        Assert.False(r.Ok);
        Assert.Contains(r.Statements!, s => s.Skipped?.StartsWith(skipped) == true);
        Assert.Equal(skipped.Contains("invalid") ? "5,10,0" : "6,11,1", Hps);
    }

    [Theory]
    [InlineData("units | set hp = \"abc\"", "type-mismatch")]
    [InlineData("units | set hp = 1 | count", "syntax-error")]
    [InlineData("units | set $ = 1", "invalid-value")]
    [InlineData("units | select name | set name = \"x\"", "invalid-value")]
    [InlineData("units | set slots[5] = 1", "invalid-value")]
    [InlineData("units | call Heal(\"lots\")", "invalid-value")]
    [InlineData("units | call editor.Nope()", "member-unknown")]
    [InlineData("units | call nowhere.Heal(1)", "unknown-source")]
    [InlineData("units | set hp = 99, mood = \"bad\"", "write-failed")]
    [InlineData("units | set hp = 1, home.x = 1", "permission-denied")]
    [InlineData("units | set hp = 1, buddy = {name: \"x\", level: 2}", "permission-denied")]
    [InlineData("units | set hp = 1, props[null] = 1", "invalid-value")]
    [InlineData("units | set hp = 1, flaky = 1", "getter-threw")]
    public void RefusedChangesWriteNothing(string query, string code)
    {
        // Several cases pair a valid hp assignment with a bad one, so the refusal must cover the
        // whole batch.
        var r = Run(query);

        Assert.Equal(code, Code(r));
        Assert.Equal("5,10,0", Hps);
    }

    [Theory]
    [InlineData(false, null, "permission-denied")]
    [InlineData(true, "no more than one", "invalid-value")]
    public void TheHostCanRefuseEveryChange(bool enabled, string? batchRefusal, string code)
    {
        // With Enabled off every change gets permission-denied; a non-null ValidateBatch message
        // refuses the batch as invalid-value.
        _engine.Mutations.Enabled = enabled;
        _engine.Mutations.ValidateBatch = _ => batchRefusal;

        Assert.Equal(code, Code(Run("units | set hp = 1")));
        Assert.Equal("5,10,0", Hps);
    }

    [Fact]
    public void AFailedCallSaysHowManyRan()
    {
        // Ann's call ran (hp 0), Bob's threw and Cid's never ran, so the message reports call 2 of
        // 3.
        var r = Run("units | call Explode()");

        Assert.Equal("call-failed", Code(r));
        Assert.Contains("call 2 of 3, and the 1 call(s) before it ran", r.Diagnostics[0].Message);
        Assert.Equal("0,10,0", Hps);
    }

    [Fact]
    public void NestedTargetsWriteStructCopiesBackAndReachMapsAndLists()
    {
        // Writes through a struct copy (position), add a new map key (props), and replace the
        // second element of the list [1, 2].
        var r = Run("units | where name == \"Bob\" | set position.x = 3, position.y = 4, props[\"k\"] = 7, slots[1] = 9");
        Run("settings | where key == \"b\" | set value = 5");
        Run("byName | where key == \"Cid\" | set value.hp = 7");

        var bob = _units[1];
        Assert.True(r.Ok, Text(r));
        Assert.Equal((3.0, 4.0), (bob.Position.X, bob.Position.Y));
        Assert.Equal(7, bob.Props["k"]);
        Assert.Equal(new[] { 1, 9 }, bob.Slots);
        Assert.Equal(5, _settings["b"]);
        Assert.Equal(7, _units[2].Hp);
    }

    [Theory]
    [InlineData(true, "Old")]
    [InlineData(false, "Rex")]
    public void ALiteralFillsTheObjectItReplacesOnlyWhenTheChangeRuns(bool dryRun, string name)
    {
        // The receipt shows pet.name going from Old to Rex in both modes, but only a real run
        // changes the pet.
        var r = Run("units | where name == \"Ann\" | set pet = {name: \"Rex\"}", new QueryOptions { AllowMutation = true, DryRun = dryRun });

        Assert.EndsWith("Unit#1|pet.name|Old|Rex", Text(r));
        Assert.Equal(name, _units[0].Pet.Name);
    }
}
