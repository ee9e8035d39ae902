/*
 * Runs the query engine end to end. Each test builds a fresh engine over fixed in-memory fixtures
 * and runs a pipe-separated query string through Execute or EvaluateLive. It then checks the
 * rendered table text, the JSON form or the result's fields. The fixtures are instance state: a
 * four-unit list with one hero subclass, a small node tree, and sources that throw, hold a
 * dictionary or nest a list. Expected rows can be traced by hand from those values. Budgets passed
 * to Execute cap rows, output bytes or visited objects, and the tests check how each cap shows up
 * in the output.
 */
namespace Rql.Tests;

public class PipeUnit
{
    public string Name { get; set; } = "";
    public int Hp { get; set; }
    public string Kind { get; set; } = "";
    public List<string> Tags { get; set; } = new();
}

public class PipeHero : PipeUnit
{
    public int Level { get; set; }
}

public class PipeNode
{
    public string Name { get; set; } = "";
    public List<PipeNode> Children { get; set; } = new();
}

/// <summary>
/// Its getter throws on every read, so a query that selects it must report the throw instead of
/// failing.
/// </summary>
public class PipeBoom
{
    public int Bad => throw new InvalidOperationException("nope");
}

public class PipeWorld
{
    public List<PipeUnit> Units { get; set; } = new();
}

public class PipelineTests
{
    /// <summary>
    /// Hp values are 9, 3, 7 and 12 with kinds archer, knight, archer, knight; most expected
    /// outputs below are worked from these. Bob is the only PipeHero, which is why describe lists
    /// two types.
    /// </summary>
    private readonly List<PipeUnit> _units = new()
    {
        new PipeUnit { Name = "ann", Hp = 9, Kind = "archer", Tags = { "a" } },
        new PipeHero { Name = "bob", Hp = 3, Kind = "knight", Tags = { "a" }, Level = 2 },
        new PipeUnit { Name = "cy", Hp = 7, Kind = "archer", Tags = { "b" } },
        new PipeUnit { Name = "di", Hp = 12, Kind = "knight", Tags = { "a" } },
    };

    /// <summary>
    /// The tree has five nodes: r, a, a1, a1x and b. a1x sits at depth 3, so max-depth 2 leaves it
    /// out while a plain recurse counts all five.
    /// </summary>
    private readonly PipeNode _root = new()
    {
        Name = "r",
        Children = { new PipeNode { Name = "a", Children = { new PipeNode { Name = "a1", Children = { new PipeNode { Name = "a1x" } } } } }, new PipeNode { Name = "b" } },
    };

    /// <summary>
    /// Each call returns a new engine, so a test that sets DisableTopN or adds to the tree affects
    /// only its own run.
    /// </summary>
    private RqlEngine Engine()
    {
        var plain = new List<PipeUnit> { new() { Name = "p", Hp = 1 } };
        // The "broken" source throws when invoked. Stage "t.times" multiplies its first positional
        // argument by its named argument "by"; both arguments arrive as functions of the current
        // item.
        return new RqlEngine()
            .AddSource("units", () => _units)
            .AddSource("root", () => _root)
            .AddSource("plain", () => plain)
            .AddSource("game.units", () => _units)
            .AddSource("world", () => new PipeWorld { Units = _units })
            .AddSource("booms", () => new List<PipeBoom> { new() })
            .AddSource("stock", () => new Dictionary<string, int> { ["iron"] = 3, ["gold"] = 0 })
            .AddSource("broken", () => throw new InvalidOperationException("off"))
            .AddStage("t.times", (input, args, named) => input.Select(i => (object)(Convert.ToInt32(args[0](i)) * Convert.ToInt32(named["by"](i)))));
    }

    private static string Text(QueryResult r) => AgentFormat.Render(r, OutputFormat.Table);

    private static string Json(QueryResult r) => AgentFormat.Render(r, OutputFormat.Json);

    private string Run(string query, Budgets? budgets = null) => Text(Engine().Execute(query, budgets));

    [Fact]
    public void WhereSortSelectGivesTableInOrder()
    {
        var r = Engine().Execute("units | where hp > 5 | sort hp desc | select name, hp");

        // Sorting the kept units by hp descending gives di 12, ann 9, cy 7; the JSON carries the
        // same rows under "rows".
        Assert.Equal("3 results\nname|hp\ndi|12\nann|9\ncy|7", Text(r));
        Assert.Contains("\"kind\":\"table\",\"columns\":[\"name\",\"hp\"],\"rows\":[[\"di\",12],[\"ann\",9],[\"cy\",7]]", Json(r));
    }

    [Fact]
    public void GroupByGivesKeyCountAndItems()
    {
        // The average uses hp per kind: archers 9 and 7 give 8, knights 3 and 12 give 7.5. The
        // second query names the key column k instead of key.
        Assert.Equal("2 results\nkey|count|avg\narcher|2|8\nknight|2|7.5", Run("units | group-by kind | select key, count, avg = items.avg(hp)"));
        Assert.Equal("2 results\nk|count\narcher|2\nknight|2", Run("units | group-by k = kind | select k, count"));
    }

    [Fact]
    public void CountGivesAValue()
    {
        var r = Engine().Execute("units | count");

        Assert.Equal("4", Text(r));
        Assert.Equal("{\"ok\":true,\"kind\":\"value\",\"value\":4}", Json(r));
    }

    [Fact]
    public void SkipThenFirstPagesTheItems()
    {
        // skip 1 drops ann and first 2 keeps bob and cy; items come back keyed by member name in
        // its declared casing.
        var r = Engine().Execute("units | skip 1 | first 2");

        Assert.Equal(ResultKind.Items, r.Kind);
        Assert.Equal(new[] { "bob", "cy" }, r.Items.Select(i => (string)i!["Name"]!));
        Assert.StartsWith("2 results\n", Text(r));
    }

    [Fact]
    public void DistinctMergesEqualLists()
    {
        // Three units carry a list holding "a" and one a list holding "b"; distinct compares list
        // contents, so two rows remain.
        Assert.Equal("2 results\ntags\n[a]\n[b]", Run("units | select tags | distinct"));
    }

    [Fact]
    public void RecurseViaFollowsThePathToMaxDepth()
    {
        var r = Engine().Execute("root | recurse via children max-depth 2 | select name, d = $depth, p = $path");

        // Rows come depth-first. $path joins the source name with member names and child indices.
        Assert.Equal("4 results\nname|d|p\nr|0|root\na|1|root.children[0]\na1|2|root.children[0].children[0]\nb|1|root.children[1]", Text(r));
    }

    [Fact]
    public void DescribeGivesTheTypesOfTheItems()
    {
        var r = Engine().Execute("units | describe");

        Assert.Equal(ResultKind.Types, r.Kind);
        Assert.Equal(new[] { "PipeUnit", "PipeHero" }, r.Types.Select(t => (string)t!["name"]!));
        Assert.Contains("PipeHero", Text(r));
    }

    [Fact]
    public void RangeSourceStreamsNumbers()
    {
        // $ stands for the current item; range(0, 5) yields 0 to 4, and the evens are 0, 2 and 4.
        var r = Engine().Execute("range(0, 5) | where $ % 2 == 0");

        Assert.Equal(ResultKind.Values, r.Kind);
        Assert.Equal("3 results\n0\n2\n4", Text(r));
    }

    [Fact]
    public void ExtensionStageRunsWithItsArguments()
    {
        // Each hp times 2: 9, 3, 7, 12 become 18, 6, 14, 24.
        Assert.Equal("4 results\n18\n6\n14\n24", Run("units | t.times(hp, by: 2)"));
    }

    [Theory]
    [InlineData(2, null, "2 of 4 (truncated;")]
    [InlineData(null, 10, "warning output-truncated: output limited to 10 bytes; 1 of 4 rows returned")]
    public void PastMaxRowsOrBytesSaysHowManyOfHowMany(int? maxRows, int? maxBytes, string start)
    {
        // With MaxRows 2, two of four rows are kept. With a 10-byte cap only one row fits, and a
        // warning line comes first. Total stays 4 in both cases.
        var r = Engine().Execute("units | select name", new Budgets { MaxRows = maxRows, MaxOutputBytes = maxBytes });

        Assert.True(r.Truncated);
        Assert.Equal(4, r.Total);
        Assert.StartsWith(start, Text(r));
        Assert.Contains("\"total\":4,\"truncated\":true", Json(r));
    }

    [Fact]
    public void VisitBudgetFailsTheQuery()
    {
        // Twenty items exceed a visit cap of 10, so the whole query fails rather than returning a
        // partial count.
        Assert.StartsWith("error budget-exceeded: visited more than 10 objects", Run("range(0, 20) | count", new Budgets { MaxVisited = 10 }));
    }

    [Fact]
    public void EvaluateLiveReturnsTheLiveObjects()
    {
        // EvaluateLive returns the source objects themselves, in source order. A misspelled member
        // gives an empty list and a member-unknown diagnostic.
        var live = Engine().EvaluateLive("units | where hp > 5", out var diagnostics);

        Assert.Empty(diagnostics);
        Assert.Equal(new object[] { _units[0], _units[2], _units[3] }, live);
        Assert.Empty(Engine().EvaluateLive("units | where nme > 5", out diagnostics));
        Assert.Equal("member-unknown", Assert.Single(diagnostics).Code);
        Engine().EvaluateLive("units | sort hp desc | select level", out diagnostics, new Budgets { MaxRows = 1 });
        Assert.Empty(diagnostics);
    }

    [Fact]
    public void RefGivesBackTheLiveObjectForAnIdAndAHandle()
    {
        // Model.Unit has an [RqlId] member, so it resolves as "Unit#3". PipeUnit has none, so its
        // handle starts "PipeUnit@" and still maps back to the same instance in this engine.
        var ada = new Model.Unit { Id = 3, Name = "Ada" };
        var engine = new RqlEngine().AddSource("units", () => _units).AddSource("army", () => new List<Model.Unit> { ada });
        var handle = (string)engine.Execute("units | first 1 | select $ref").Rows[0][0]!;

        var live = engine.EvaluateLive($"[ref(\"Unit#3\"), ref(\"{handle}\")]", out var diagnostics);

        Assert.Empty(diagnostics);
        Assert.StartsWith("PipeUnit@", handle);
        Assert.Same(ada, live[0]);
        Assert.Same(_units[0], live[1]);
    }

    [Fact]
    public void SeveralStatementsGiveSeveralBlocks()
    {
        var r = Engine().Execute("units | count; units | first 1 | select name");

        Assert.Equal(2, r.Statements!.Count);
        // Statements split on semicolons; each block is headed "[i/n]" plus its query text, and a
        // blank line separates blocks.
        Assert.Equal("[1/2] units | count\n4\n\n[2/2] units | first 1 | select name\n1 result\nname\nann", Text(r));
    }

    [Theory]
    [InlineData("units | sort kind | first 3 | select name", "ann cy bob")]
    [InlineData("units | sort hp desc | first 0 | select name", "")]
    [InlineData("units | sort hp | first $count - 1 | select name", "bob cy ann")]
    public void TopNGivesTheRowsOfTheFullSort(string query, string names)
    {
        // Each query runs with the top-N path both on and off, and both must match the full sort.
        // Ties on kind keep input order, so ann precedes cy. With $count - 1 = 3, ascending hp 3,
        // 7, 9 gives bob cy ann.
        foreach (var disable in new[] { false, true })
        {
            var engine = Engine();
            engine.DisableTopN = disable;
            Assert.Equal(names, string.Join(" ", engine.Execute(query).Rows.Select(row => (string)row[0]!)));
        }
    }

    [Theory]
    [InlineData("units | first -1", "invalid-value", "first takes a non-negative integer")]
    [InlineData("units | first \"2\"", "invalid-value", "first takes")]
    [InlineData("unitz | count", "unknown-source", "did you mean 'units'")]
    [InlineData("units | t.nope(1)", "unknown-stage", "registered stages: t.times")]
    [InlineData("broken | count", "getter-threw", "InvalidOperationException: off")]
    public void QueryFaultsFailWithTheirOwnCode(string query, string code, string text)
    {
        var r = Engine().Execute(query);

        Assert.False(r.Ok);
        Assert.Equal(code, r.Diagnostics[0].Code);
        Assert.Contains(text, Text(r));
    }

    [Theory]
    [InlineData("units | group-by kind, big = hp > 5 | select kind, big, count", "3 results\nkind|big|count\narcher|true|2\nknight|false|1\nknight|true|1")]
    [InlineData("units | where hp > 5 | select name, i = $index, n = $count", "3 results\nname|i|n\nann|0|3\ncy|1|3\ndi|2|3")]
    [InlineData("stock | where value > 0 | select key, p = $path", "1 result\nkey|p\niron|stock[\"iron\"]")]
    [InlineData("root | recurse | count", "5")]
    [InlineData("units | group-by kind | recurse max-depth 1 | count", "6")]
    [InlineData("game.units | count", "4")]
    [InlineData("world.units | where hp > 8 | count", "2")]
    [InlineData("units | sort hp | skip $count - 3 | first 1 | select name", "1 result\nname\ncy")]
    [InlineData("range(0, 100000) | sort $ desc | first 50000 | count", "50000")]
    [InlineData("units | where hp > 100 | select name", "0 results\nname")]
    [InlineData("[1, \"a\", null]", "3 results\n1\na\nnull")]
    public void StagesSourcesAndResultKinds(string query, string expected)
    {
        // Worked cases: archers all have hp > 5, while knights split 3 and 12, giving three
        // groups. $index and $count are taken after where. Dictionary entries expose key and
        // value. Grouping then recursing one level counts 2 groups plus their 4 items.
        // "game.units" matches a registered dotted name, while "world.units" reads the Units
        // member. With 4 units, skip $count - 3 drops only bob. An empty result keeps its header
        // row.
        Assert.Equal(expected, Run(query));
    }

    [Fact]
    public void RecurseVisitsEachObjectOnceInACycle()
    {
        // Hanging root under a1x makes a cycle, yet the count stays 5.
        _root.Children[0].Children[0].Children[0].Children.Add(_root);

        Assert.Equal("5", Run("root | recurse via children | count"));
    }

    [Theory]
    [InlineData("plain | select name, level", "warning member-missing: no item has 'level'", "PipeHero")]
    [InlineData("plain | where $ is PipeHero", "warning no-match: no item is PipeHero", "PipeUnit")]
    [InlineData("units | group-by kind | select key, name", "warning member-missing: no item has 'name' (read on rows of key, count, items)", "items.first().name")]
    [InlineData("booms | select bad", "warning getter-threw: 1 member read(s) threw", "InvalidOperationException: nope")]
    public void SitesThatNeverHitWarnAfterTheRun(string query, string warning, string named)
    {
        var text = Run(query);

        // The warning is the first line, and that line also names a hint. The hint may be a type
        // that has the member, the type the items really are, or the path to reach the member
        // through items.
        Assert.StartsWith(warning, text);
        Assert.Contains(named, text.Split('\n')[0]);
    }
}
