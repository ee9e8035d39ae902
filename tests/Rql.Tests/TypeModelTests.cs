/*
 * Tests the engine's type model: the schema text derived from attributes, reference strings,
 * adapters that reshape members, identity and liveness, excluded types, display names, is checks
 * and module loading. The Model namespace supplies the fixtures. Unit carries the attribute
 * markers and Hero derives from it. Gear has a getter that throws. Small adapters and modules
 * configure engines within single tests.
 */
using Rql.Tests.Model;

namespace Rql.Tests
{
    public class TypeModelTests
    {
        /// <summary>
        /// Members marked RqlIgnore (Secret, Hidden) are absent. RqlReadOnly, get-only and
        /// init-only members show "ro". Descriptions appear in parentheses. Hero lists only Fame
        /// and its added method.
        /// </summary>
        private const string Schema = """
            sources:
              units: List<Unit> — every unit
            types (members: name type; ro = read-only; derived types list only added members):
            Unit {Id int, Name string, Level int ro, Hp int (hit points), Leader Unit, Side Faction, Items List<Gear> ro, Stats Dictionary<string,int> ro, Pos Position} methods: Heal(int amount) — restores hp — a thing on the map
            enum Faction: Red Blue
            struct Position {X double, Y double}
            Hero : Unit {Fame int} +methods: Cheer()
            Gear {Name string, Weight double ro, Broken int ro}
            """;

        /// <summary>
        /// Ada is a Hero and Bob's leader. Bob holds one gear and one stat, so Gear and the
        /// dictionary type are reachable.
        /// </summary>
        private static List<Unit> Graph()
        {
            var ada = new Hero { Id = 1, Name = "Ada", Fame = 9 };
            var bob = new Unit { Id = 2, Name = "Bob", Leader = ada };
            bob.Items.Add(new Gear { Name = "rope", Weight = 2 });
            bob.Stats["str"] = 3;
            return new List<Unit> { ada, bob };
        }

        private static RqlEngine Engine(List<Unit> units, AccessorMode mode = AccessorMode.Compiled)
        {
            var e = new RqlEngine(mode);
            e.Mutations.Enabled = true;
            e.AddSource("units", () => units, "every unit");
            return e;
        }

        [Theory]
        [InlineData(AccessorMode.Compiled)]
        [InlineData(AccessorMode.Reflection)]
        public void SchemaListsSourcesAndReachableTypesInEitherAccessorMode(AccessorMode mode)
        {
            var units = Graph();
            var e = Engine(units, mode);

            Assert.Equal(Schema, AgentFormat.Schema(e));
            // RefOf uses the [RqlId] member: Bob's Id 2 gives "Unit#2".
            Assert.Equal("Unit#2", e.RefOf(units[1]));
            // Getters throw the member's own exception in both modes.
            Assert.Throws<InvalidOperationException>(() => e.Types.Info(typeof(Gear)).Find("Broken")!.Getter(new Gear()));
        }

        [Fact]
        public void UnknownTypeFilterSuggestsCloseNames()
        {
            Assert.Equal("error unknown-type: no type 'Uint' — did you mean Unit?", AgentFormat.Schema(Engine(Graph()), "Uint"));
        }

        [Fact]
        public void AdapterReshapesMembersAndIdentity()
        {
            var units = Graph();
            var e = Engine(units);
            var rope = units[1].Items[0];
            // Gear has no id member, so its ref starts "Gear@". After the adapter, Name becomes
            // the identity, Weight is hidden, Heavy is added, and Tags maps each key to its length
            // ("rope" gives 4).
            Assert.StartsWith("Gear@", e.RefOf(rope));

            e.AddAdapter(new GearAdapter());

            Assert.Equal("Gear {Name string, Broken int ro, Heavy bool ro (over 1 kg), Tags VirtualMap<int> ro}", AgentFormat.TypeSchema(e, typeof(Gear)));
            Assert.Equal("Gear#rope", e.RefOf(rope));
            var tags = (IDictionary<string, int>)e.Types.Info(typeof(Gear)).Find("Tags")!.Getter(rope)!;
            Assert.Equal(4, tags["rope"]);
        }

        [Fact]
        public void ExcludedTypesDropMembersWithoutTouchingTheSharedModel()
        {
            var e = Engine(Graph());
            // Excluding a type gives the engine its own model and leaves the shared one unchanged.
            Assert.Same(TypeModel.Shared, e.Types);

            e.ExcludeTypes(t => t == typeof(Position));

            Assert.NotSame(TypeModel.Shared, e.Types);
            Assert.Null(e.Types.Info(typeof(Unit)).Find("Pos"));
            Assert.NotNull(TypeModel.Shared.Info(typeof(Unit)).Find("Pos"));
            Assert.DoesNotContain("Position", AgentFormat.Schema(e));
        }

        [Fact]
        public void TypeDisplayNameRenamesTypesRefsAndMemberTypes()
        {
            var units = Graph();
            var e = Engine(units);

            // Returning null for other types keeps their own names, and Hero's IsA accepts the new
            // base name.
            e.TypeDisplayName = t => t == typeof(Unit) ? "Soldier" : null!;

            var schema = AgentFormat.Schema(e);
            Assert.Contains("\nSoldier {Id int, Name string, Level int ro, Hp int (hit points), Leader Soldier,", schema);
            Assert.Contains("\nHero : Soldier {Fame int}", schema);
            Assert.Equal("Soldier#2", e.RefOf(units[1]));
            Assert.True(e.Types.Info(typeof(Hero)).IsA("Soldier"));
        }

        [Theory]
        [InlineData("$ is IFighter", "2")]
        [InlineData("$ is Hero", "1")]
        [InlineData("Side is Faction", "2")]
        [InlineData("Side is IComparable", "error unknown-type: no known type is named 'IComparable' — hint: known types: Gear Faction Hero IFighter Position Unit;")]
        public void IsNamesTheTypeItsBasesAndInterfacesButAnEnumOnlyItself(string test, string expected)
        {
            // Both units implement IFighter and only Ada is a Hero. An enum matches its own type
            // but not IComparable, which is reported as an unknown type.
            Assert.StartsWith(expected, AgentFormat.Render(Engine(Graph()).Execute("units | where " + test + " | count"), OutputFormat.Table));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ModulesConfigureInOrderAndReportFailures(bool fromAssembly)
        {
            var e = new RqlEngine();
            // Modules run by Order even though LateModule is passed first. BrokenModule fails
            // after adding "half", which stays registered and is listed in its report.
            var reports = (fromAssembly
                ? e.AddModulesFrom(new[] { typeof(Unit).Assembly })
                : e.AddModules(new[] { typeof(LateModule), typeof(BrokenModule), typeof(EarlyModule) }))
                .Where(r => r.Module.StartsWith("Rql.Tests.Model.")).ToList();

            Assert.Equal(new[] { "EarlyModule (order 1)", "LateModule (order 2)", "BrokenModule: FAILED — no config" },
                reports.Select(r => r.ToString().Replace("Rql.Tests.Model.", "")));
            Assert.Equal(new[] { "early" }, reports[0].Sources);
            Assert.IsType<GearAdapter>(Assert.Single(reports[0].Adapters));
            Assert.Equal(new[] { "half" }, reports[2].Sources);
            Assert.True(e.Sources.ContainsKey("half"));
        }

        [Fact]
        public void AdaptersRankMostSpecificFirstAndConfigureLeastSpecificFirst()
        {
            var e = new RqlEngine();
            foreach (var (target, priority, tag) in new[] { (typeof(IFighter), 0, "i"), (typeof(Unit), 0, "u"), (typeof(Hero), 0, "h"), (typeof(Hero), 5, "h5"), (typeof(Gear), 0, "g") })
                e.AddAdapter(new Note(target, priority, tag));

            // Rank is priority first, then derived class before base before interface. The Gear
            // adapter does not apply. Hero's Hp description comes from h5 and Unit's from u, so
            // the more specific adapter's Describe wins.
            Assert.Equal(new[] { "h5", "h", "u", "i" }, e.Types.Info(typeof(Hero)).Adapters.Select(a => a.Name));
            Assert.Equal("h5", e.Types.Info(typeof(Hero)).Find("Hp")!.Description);
            Assert.Equal("u", e.Types.Info(typeof(Unit)).Find("Hp")!.Description);
            Assert.Null(e.Types.Info(typeof(Unit)).Find("Hidden"));   // IncludeFields keeps [RqlIgnore]
        }

        [Fact]
        public void DeadObjectsEncodeAsNullAskingAdaptersBeforeTheHost()
        {
            var units = Graph();
            var e = new RqlEngine();
            // The host marks units with negative hp as dead, so Bob renders null.
            e.IsAlive = o => o is not Unit { Hp: < 0 };
            units[1].Hp = -1;
            Assert.Equal("2 results\nHero#1(Ada)\nnull", AgentFormat.Render(e.Present(units), OutputFormat.Table));

            e.AddAdapter(new HeroesDie());

            // HeroesDie answers before the host: heroes are dead and negative-hp units are alive.
            Assert.Equal("2 results\nnull\nUnit#2(Bob)", AgentFormat.Render(e.Present(units), OutputFormat.Table));
            Assert.Null(e.Types.Live(units[0]));
        }
    }
}

namespace Rql.Tests.Model
{
    public enum Faction { Red, Blue }

    public struct Position { public double X; public double Y; }

    public interface IFighter { int Hp { get; } }

    [RqlDescription("a thing on the map")]
    public class Unit : IFighter
    {
        [RqlId] public int Id { get; set; }
        [RqlDisplay] public string Name { get; set; } = "";
        [RqlReadOnly] public int Level { get; set; }
        [RqlDescription("hit points")] public int Hp { get; set; }
        [RqlIgnore] public string Secret { get; set; } = "";
        [RqlIgnore] public int Hidden;
        [RqlReference] public Unit? Leader { get; set; }
        public Faction Side { get; set; }
        public Position Pos;
        public List<Gear> Items { get; } = new();
        public Dictionary<string, int> Stats { get; } = new();
        [RqlCallable("restores hp")] public void Heal(int amount) => Hp += amount;
    }

    public class Hero : Unit
    {
        public int Fame { get; set; }
        [RqlCallable] public void Cheer() { }
    }

    public class Gear
    {
        public string Name { get; set; } = "";
        public double Weight { get; init; }
        public int Broken => throw new InvalidOperationException("broken");
    }

    public sealed class GearAdapter : RqlTypeAdapter<Gear>
    {
        protected override void Members(MemberTable<Gear> m) => m
            .Hide("Weight")
            .Add("Heavy", g => g.Weight > 1, description: "over 1 kg")
            .Map("Tags", g => new[] { g.Name }, (g, k) => k.Length)
            .Identity("Name");
    }

    /// <summary>
    /// Targets any type at a given priority, names itself by tag and writes the tag as Hp's
    /// description.
    /// </summary>
    public sealed class Note(Type target, int priority, string tag) : RqlTypeAdapter(target, priority)
    {
        public override string Name => tag;
        public override void ConfigureMembers(MemberTable members) { if (members.Contains("Hp")) members.Describe("Hp", tag).IncludeFields(f => true); }
    }

    public sealed class HeroesDie : RqlTypeAdapter<Unit>
    {
        /// <summary>
        /// Null leaves the decision to the next adapter or the host.
        /// </summary>
        protected override bool? Alive(Unit u) => u is Hero ? false : u.Hp < 0 ? true : null;
    }

    public class EarlyModule : IRqlModule
    {
        public int Order => 1;
        public void Configure(RqlModuleContext c) => c.AddSource("early", () => 0).AddAdapter(new GearAdapter());
    }

    public class LateModule : IRqlModule
    {
        public int Order => 2;
        public void Configure(RqlModuleContext c) => c.AddSource("late", () => 1);
    }

    public class BrokenModule : IRqlModule
    {
        public int Order => 3;
        /// <summary>
        /// The source is added before the throw, so the failure leaves it in place.
        /// </summary>
        public void Configure(RqlModuleContext c) { c.AddSource("half", () => 2); throw new InvalidOperationException("no config"); }
    }
}
