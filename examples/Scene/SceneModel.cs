/*
 * Defines the scene's data: a three-number position, an adapter that turns it into and out of a
 * component array, a unit whose attributes mark its id, its display name and a callable method,
 * and an editor that appends new units to a list it shares with its caller.
 */
using Rql;
using Rql.Execution;

namespace Scene;

public enum UnitKind { Soldier, Worker, Scout }

/// <summary>A position in the scene.</summary>
public struct Vec3
{
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>Marks <see cref="Vec3"/> as component-wise, so queries can add, scale and measure positions.</summary>
public sealed class Vec3Adapter : RqlTypeAdapter<Vec3>
{
    protected override double[]? Components(Vec3 v) => [v.X, v.Y, v.Z];

    /// <summary>
    /// Any count other than three yields null, so a list such as [1, 2] builds no position.
    /// </summary>
    protected override object? FromComponents(double[] c) => c.Length == 3 ? new Vec3(c[0], c[1], c[2]) : null;
}

public sealed class Unit
{
    [RqlId] public int Id { get; set; }
    [RqlDisplay] public string Name { get; set; } = "";
    public UnitKind Kind { get; set; }
    public int Hp { get; set; }
    public Vec3 Position { get; set; }
    public List<string> Tags { get; set; } = [];
    public Dictionary<string, object> Props { get; set; } = [];

    [RqlCallable]
    public void Heal(int amount) => Hp += amount;
}

/// <summary>Creates units in the scene.</summary>
public sealed class Editor(List<Unit> units)
{
    [RqlCallable]
    public Unit CreateObject(string name, Vec3 position = default)
    {
        // The new id is one above the largest existing id, e.g. 5 after ids 1 to 4; Max needs at
        // least one unit in the list.
        var unit = new Unit { Id = units.Max(u => u.Id) + 1, Name = name, Position = position };
        units.Add(unit);
        return unit;
    }
}
