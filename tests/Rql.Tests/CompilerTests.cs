/*
 * Holds the shared fixtures for value-expression tests and checks evaluation through
 * TryEvaluateValue as well as compile-time query diagnostics. Engine builds a fresh engine with
 * the Vec adapter and a 'ship' source bound to the static Hull; Eval asserts success and returns
 * the value, and Fails asserts failure and returns the error text. CoerceTests imports these
 * helpers with using static. The tests cover enum and list coercion, numeric and vector
 * arithmetic, list methods, help text, equality and precedence rules, evaluation faults and hints.
 */
namespace Rql.Tests;

public class CompilerTests
{
    public enum Color { Red, Green, Blue }

    public struct Vec { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }

    /// <summary>
    /// Exposes Vec as three numbers; FromComponents returns null for any other count, so two
    /// numbers cannot make a Vec.
    /// </summary>
    public sealed class VecAdapter : RqlTypeAdapter<Vec>
    {
        protected override double[]? Components(Vec v) => [v.X, v.Y, v.Z];
        protected override object? FromComponents(double[] c) => c.Length == 3 ? new Vec { X = c[0], Y = c[1], Z = c[2] } : null;
    }

    public sealed class Crate { public string Label { get; set; } = ""; public double Weight { get; set; } }

    public sealed class Ship
    {
        public string Name { get; set; } = "";
        public Color Paint { get; set; }
        public Vec Position { get; set; }
        public Vec Scale { get; set; }
        public List<Crate> Cargo { get; set; } = [];
        public Dictionary<string, int> Props { get; set; } = [];
        /// <summary>
        /// The getter always throws, giving the getter-threw fault text.
        /// </summary>
        public int Broken => throw new InvalidOperationException("no power");
    }

    /// <summary>
    /// One static object shared by every engine Engine() builds; expected values come from it, e.g.
    /// cargo weights 2 and 4 average 3.
    /// </summary>
    private static readonly Ship Hull = new()
    {
        Name = "hull",
        Paint = Color.Green,
        Position = new Vec { X = 1, Y = 2, Z = 3 },
        Scale = new Vec { X = 2, Y = 2, Z = 2 },
        Cargo = [new() { Label = "a", Weight = 2 }, new() { Label = "b", Weight = 4 }],
        Props = new() { ["fuel"] = 7 },
    };

    internal static RqlEngine Engine()
    {
        var e = new RqlEngine();
        e.AddAdapter(new VecAdapter());
        e.AddSource("ship", () => Hull);
        return e;
    }

    internal static object? Eval(string text, Type? target = null, RqlEngine? engine = null)
    {
        // The target defaults to object, and the error text becomes the assertion message on
        // failure.
        Assert.True((engine ?? Engine()).TryEvaluateValue(text, target ?? typeof(object), out var value, out var error), error);
        return value;
    }

    internal static string Fails(string text, Type? target = null, RqlEngine? engine = null)
    {
        Assert.False((engine ?? Engine()).TryEvaluateValue(text, target ?? typeof(object), out _, out var error));
        return error;
    }

    [Fact]
    public void TextBecomesAnEnumByName()
    {
        Assert.Equal(Color.Red, Eval("red", typeof(Color)));
        // An unknown name lists every enum name in declaration order.
        Assert.Contains("expected one of Red, Green, Blue", Fails("purple", typeof(Color)));
    }

    [Fact]
    public void ListBecomesAnArray() => Assert.Equal(new[] { 1, 2, 3 }, Eval("[1, 2, 3]", typeof(int[])));

    [Fact]
    public void ObjectLiteralBuildsAPlainClass()
    {
        var crate = Assert.IsType<Crate>(Eval("{label: box, weight: 2}", typeof(Crate)));
        Assert.Equal(("box", 2.0), (crate.Label, crate.Weight));
    }

    [Fact]
    public void FractionDoesNotBecomeAnInteger() => Assert.Contains("not a whole number", Fails("2.5", typeof(int)));

    /// <summary>
    /// In floating point sin(pi()) is a tiny nonzero number, so an exact 0.0 shows rounding.
    /// </summary>
    [Fact]
    public void TrigonometryIsRounded() => Assert.Equal(0.0, Eval("sin(pi())"));

    /// <summary>
    /// Component-wise: [1 + 3, 2 + 4] = [4, 6].
    /// </summary>
    [Fact]
    public void NumericListsAddComponentWise() => Assert.Equal(new[] { 4, 6 }, Eval("[1, 2] + [3, 4]", typeof(int[])));

    [Fact]
    public void VectorPlusNumberIsATypeMismatch() => Assert.Contains("cannot combine", Fails("[1, 2] + 1"));

    /// <summary>
    /// sqrt(3² + 4²) = 5.
    /// </summary>
    [Fact]
    public void LengthOfAVector() => Assert.Equal(5.0, Eval("length([3, 4])"));

    [Fact]
    public void MarkedStructsComputePerComponent()
    {
        // Position (1,2,3) plus [0,1,0] gives (1,3,3); Scale 2 × 1.5 gives 3 in each component.
        Assert.Equal(new Vec { X = 1, Y = 3, Z = 3 }, Eval("ship.Position + [0, 1, 0]", typeof(Vec)));
        Assert.Equal(new Vec { X = 3, Y = 3, Z = 3 }, Eval("ship.Scale * 1.5", typeof(Vec)));
    }

    [Fact]
    public void ListMethodsTakeAPerElementExpression()
    {
        // Predicates are written per element: avg of weights 2 and 4 is 3, and the first crate
        // with label other than "a" is "b".
        Assert.Equal(3.0, Eval("ship.cargo.avg(weight)"));
        Assert.Equal("b", Eval("ship.cargo.first(label != \"a\").label"));
    }

    [Fact]
    public void HelpListsRulesFunctionsAndGuides()
    {
        var e = Engine();
        e.AddFunction("fleet.size", _ => 1, "ships in the fleet");
        e.AddGuide("docking", "Dock slowly.");
        var lines = Assert.IsType<List<object?>>(Eval("help()", engine: e));
        Assert.Equal("Language rules:", lines[0]);
        Assert.Contains("fleet.size(…) — ships in the fleet", lines);
        Assert.Contains("help(\"docking\") — guide", lines);
        Assert.Equal(new object?[] { "Dock slowly." }, Eval("help(\"docking\")", engine: e));
    }

    /// <summary>
    /// The 9007199254740993 row is false only if whole numbers compare exactly: as doubles both
    /// sides equal 2^53. Enums compare by name, by ordinal and by name order, and "a" &lt; 1 is
    /// false rather than an error.
    /// </summary>
    [Theory]
    [InlineData("[1, 2] == [2, 1]", false)]
    [InlineData("[1, 2] in [[3], [1, 2]]", true)]
    [InlineData("ship.paint == \"green\"", true)]
    [InlineData("ship.paint == 1", true)]
    [InlineData("ship.paint > \"red\"", true)]
    [InlineData("null != 0", true)]
    [InlineData("1 == 1.0", true)]
    [InlineData("\"a\" < \"b\"", true)]
    [InlineData("\"a\" < 1", false)]
    [InlineData("ship.name ~ \"UL\"", true)]
    [InlineData("ship.cargo.any(label == \"b\") and ship.cargo.all(weight > 1)", true)]
    [InlineData("ship.props[\"none\"] == null and ship.props[\"none\"] is null", true)]
    [InlineData("has(ship.props[\"none\"]) or not has(ship.props[\"fuel\"])", false)]
    [InlineData("true or 1", true)]
    [InlineData("9007199254740993 == 9007199254740992 or 9007199254740993 <= 9007199254740992", false)]
    [InlineData("(1 + 2) * 3 == 9 and 2 - 1 - 1 == 0 and -2 * 3 == -6 and 7 % 4 * 2 == 6", true)]
    public void EqualityOrderingAndPrecedenceRules(string text, bool expected) => Assert.Equal(expected, Eval(text, typeof(bool)));

    [Theory]
    [InlineData("1 / 0", "division by zero")]
    [InlineData("[1, 2][5]", "outside 0 to 1")]
    [InlineData("ship.broken", "getter 'Broken' threw InvalidOperationException: no power")]
    [InlineData("ship.cargo.first().paint", "missing")]
    [InlineData("ship.Scale + ship.cargo.first()", "cannot combine")]
    [InlineData("ref(\"Ship#9\")", "re-query")]
    [InlineData("range(0, 5, 0)", "step must not be 0")]
    [InlineData("nosuch.x", "no source named 'nosuch'")]
    [InlineData("frob(1)", "no function 'frob'")]
    public void FaultsAreReported(string text, string expected) => Assert.Contains(expected, Fails(text));

    /// <summary>
    /// Each query must give exactly one diagnostic, with both the code and the hint text checked.
    /// </summary>
    [Theory]
    [InlineData("ship | where nmae == \"x\"", "member-unknown", "did you mean Name?; the schema tool lists the members")]
    [InlineData("ship | where type == \"x\"", "member-unknown", "did you mean $type")]
    [InlineData("ship | where $ is Shp", "unknown-type", "did you mean 'Ship'?")]
    [InlineData("ship | where name", "type-mismatch", "compare it")]
    public void QueryFailsAtCompileTime(string query, string code, string hint)
    {
        var d = Assert.Single(Engine().Execute(query).Diagnostics);
        Assert.Equal((code, true), (d.Code, d.Hint!.Contains(hint)));
    }

    [Fact]
    public void CallsReachHostFunctionsRangesAndTheCurrentItem()
    {
        var e = Engine();
        // One argument (ship) gives a.Length + 1 = 2, plus 1 is 3; range(0, 6, 2) stops before 6;
        // only the crate weighing 4 is over 3.
        e.AddFunction("fleet.size", a => a.Length + 1);
        Assert.Equal(3.0, Eval("fleet.size(ship) + 1", engine: e));
        Assert.Equal(new List<object?> { 0, 2, 4 }, Eval("range(0, 6, 2)"));
        Assert.Equal(1, Eval("ship.cargo.count($.weight > 3)"));
    }
}
