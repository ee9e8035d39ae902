/*
 * Checks how TryEvaluateValue converts literal text into a requested .NET type, reusing the
 * Engine, Eval and Fails helpers and the Vec, Crate, Ship and Color types from CompilerTests.
 * Cases cover the reasons given for failed conversions, lists becoming typed lists or
 * adapter-built structs, $type choosing a concrete subclass, and the Mutations policy hooks that
 * decide whether and how a literal object is built, written and populated.
 */
using static Rql.Tests.CompilerTests;

namespace Rql.Tests;

/// <summary>
/// Abstract, so a literal without $type cannot build it; Barrel is the concrete subtype that $type
/// selects.
/// </summary>
public abstract class Cargo { public double Weight { get; set; } }

public sealed class Barrel : Cargo { public string Fluid { get; set; } = ""; }

public class CoerceTests
{
    /// <summary>
    /// For example, 300 does not fit byte's 0 to 255, and the misspelt 'lable' gets 'Label'
    /// suggested.
    /// </summary>
    [Theory]
    [InlineData("300", typeof(byte), "out of range for")]
    [InlineData("null", typeof(int), "null does not convert to")]
    [InlineData("true", typeof(int), "does not convert to")]
    [InlineData("[1, \"a\"]", typeof(int[]), "element 1: ")]
    [InlineData("[1, 2]", typeof(Vec), "cannot be built from 2 numbers")]
    [InlineData("{lable: box}", typeof(Crate), "no member 'lable' (did you mean 'Label'?)")]
    [InlineData("{weight: heavy}", typeof(Crate), "Weight: ")]
    [InlineData("{weight: 1}", typeof(Cargo), "is abstract")]
    [InlineData("{$type: \"Crate\"}", typeof(Ship), "no type named 'Crate' is a")]
    public void ConversionFailuresSayWhy(string text, Type target, string expected) => Assert.Contains(expected, Fails(text, target));

    [Fact]
    public void ListsBecomeTypedListsAndMarkedStructs()
    {
        // Enum names match in any case, bare or quoted; the whole number 2.0 converts to long 2.
        Assert.Equal(new List<Color> { Color.Blue, Color.Red }, Eval("[blue, \"RED\"]", typeof(IList<Color>)));
        Assert.Equal(new Vec { X = 1, Y = 2, Z = 3 }, Eval("[1, 2, 3]", typeof(Vec)));
        Assert.Equal(2L, Eval("2.0", typeof(long)));
    }

    [Fact]
    public void TypedLiteralPicksTheConcreteType()
    {
        var barrel = Assert.IsType<Barrel>(Eval("{$type: \"Barrel\", fluid: oil, weight: 3}", typeof(Cargo)));
        Assert.Equal(("oil", 3.0), (barrel.Fluid, barrel.Weight));
    }

    [Fact]
    public void LiteralKindDecidesHowAnObjectIsMade()
    {
        var e = Engine();
        // Refusing construction, or marking the type Instanced without a factory, fails; once
        // CreateForLiteral supplies a Crate, the literal only fills in Weight, keeping Label
        // "made".
        e.Mutations.CanConstructFromLiteral = _ => false;
        Assert.Contains("pass an existing one", Fails("{label: box}", typeof(Crate), e));

        e = Engine();
        e.Mutations.LiteralKindOf = _ => LiteralKind.Instanced;
        Assert.Contains("made only by the host", Fails("{label: box}", typeof(Crate), e));
        e.Mutations.CreateForLiteral = (_, _) => new Crate { Label = "made" };
        var crate = Assert.IsType<Crate>(Eval("{weight: 3}", typeof(Crate), e));
        Assert.Equal(("made", 3.0), (crate.Label, crate.Weight));
    }

    [Fact]
    public void WritePolicyRefusesLiteralMembers()
    {
        var e = Engine();
        e.Mutations.CanWrite = (_, m) => m.Name != "Label";
        Assert.Contains("'Label' of", Fails("{label: box}", typeof(Crate), e));
    }

    [Fact]
    public void TextCoercionOfThePolicyComesFirst()
    {
        var e = Engine();
        // The policy's text coercion is tried before the normal conversion; returning null leaves
        // other text to it.
        e.Mutations.CoerceText = (t, s) => t == typeof(Vec) && s == "up" ? new Vec { Y = 1 } : null;
        Assert.Equal(new Vec { Y = 1 }, Eval("up", typeof(Vec), e));
    }

    [Fact]
    public void LiteralWithoutTypePopulatesTheExistingValue()
    {
        var ship = new Ship { Name = "s", Scale = new Vec { X = 2, Y = 2, Z = 2 } };
        var e = new RqlEngine();
        e.AddSource("ship", () => ship);
        e.Mutations.Enabled = true;

        // With no $type the literal updates the existing Scale, so X and Z keep 2 and only Y
        // becomes 9.
        var r = e.Execute("ship | set scale = {y: 9}", options: new QueryOptions { AllowMutation = true });

        Assert.True(r.Ok, string.Join("; ", r.Diagnostics.Select(d => d.Message)));
        Assert.Equal(new Vec { X = 2, Y = 9, Z = 2 }, ship.Scale);
    }
}
