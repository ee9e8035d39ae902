using System;
using System.Collections.Generic;

namespace Rql.Execution;

/// <summary>
/// The vector intrinsics — <c>length</c>/<c>magnitude</c>, <c>dot</c>, <c>distance</c>, <c>normalize</c> and
/// <c>lerp</c>. A vector is a list of numbers, or a struct whose components the schema exposes for
/// component-wise arithmetic.
/// </summary>
internal static class Vectors
{
    /// <summary>One example call per intrinsic, written either as a method on <c>v</c> or as a function.</summary>
    internal static string Example(string name, bool method)
    {
        // lerp needs a second vector and a t, dot and distance only the second vector, and the
        // rest none.
        string rest = name == "lerp" ? "w, 0.5" : name == "distance" || name == "dot" ? "w" : "";
        return method
            ? "v." + name + "(" + rest + ")"
            : name + "(v" + (rest.Length > 0 ? ", " + rest : "") + ")";
    }

    /// <summary>Apply a vector intrinsic: <c>vals[0]</c> is the vector, <c>vals[1]</c> (if any) the other.</summary>
    public static object? Apply(TypeModel model, string name, object[] vals)
    {
        // `lerp(a, b, t)` over plain numbers is ordinary interpolation; over components it is vector interpolation.
        if (name == "lerp" && V.TryNumber(vals[0], out double x0) && V.TryNumber(vals[1], out double x1))
        {
            // t is validated only after both ends are known to be numbers; a non-numeric t on
            // vectors is caught in the default branch instead.
            if (!V.TryNumber(vals[2], out double t0)) return BadT(vals[2]);
            return Lerp(x0, x1, t0);
        }

        Vec? a = Of(model, vals[0]);
        if (a == null) return NotVector(model, name, vals[0]);
        Vec? b = vals.Length > 1 ? Of(model, vals[1]) : null;
        if (vals.Length > 1)
        {
            if (b == null) return NotVector(model, name, vals[1]);
            // Two structs must be the same runtime type, since the result is rebuilt from the
            // first one's adapter; lists only need matching width.
            if (a.Adapter != null && b.Adapter != null && a.Value.GetType() != b.Value.GetType())
                return new RqlError("type-mismatch",
                    name + "() needs vectors of one type, got " + V.Describe(a.Value) + " and " + V.Describe(b.Value));
            // Widths are compared only when both vectors exist, so single-vector intrinsics accept
            // any width, including zero.
            if (a.Parts.Length != b.Parts.Length)
                return new RqlError("type-mismatch",
                    $"{name}() needs vectors of the same width, got {a.Parts.Length} and {b.Parts.Length} components");
        }

        switch (name)
        {
            case "length":
            case "magnitude":
                // For example, components 3 and 4 give sqrt(9 + 16) = 5.
                return Math.Sqrt(Dot(a.Parts, a.Parts));
            case "dot":
                return Dot(a.Parts, b!.Parts);
            case "distance":
            {
                double sq = 0;
                for (int i = 0; i < a.Parts.Length; i++)
                {
                    double d = a.Parts[i] - b!.Parts[i];
                    sq += d * d;
                }
                return Math.Sqrt(sq);
            }
            case "normalize":
            {
                double magnSq = Dot(a.Parts, a.Parts);
                // A zero vector has no direction, so it comes back unchanged (as a copy) rather
                // than dividing by zero into NaN components.
                if (magnSq == 0) return Build(name, a, (double[])a.Parts.Clone());
                double magn = Math.Sqrt(magnSq);
                var scaled = new double[a.Parts.Length];
                for (int i = 0; i < scaled.Length; i++) scaled[i] = a.Parts[i] / magn;
                return Build(name, a, scaled);
            }
            // Any name not matched above lands here, so it is treated as lerp and reads vals[2].
            default: // lerp over vectors: t must still be a number.
                if (!V.TryNumber(vals[2], out double t)) return BadT(vals[2]);
                var mixed = new double[a.Parts.Length];
                for (int i = 0; i < mixed.Length; i++) mixed[i] = Lerp(a.Parts[i], b!.Parts[i], t);
                return Build(name, a, mixed);
        }
    }

    private static RqlError BadT(object? t) => new("type-mismatch", "lerp() expects a number t, got " + V.Describe(t));

    /// <summary>Linear interpolation between two numbers.</summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double Dot(double[] p, double[] q)
    {
        double sum = 0;
        for (int i = 0; i < p.Length; i++) sum += p[i] * q[i];
        return sum;
    }

    /// <summary>Rebuild a result from its components: as the type it came from when it is a struct, else as a list.</summary>
    internal static object Build(string name, Vec like, double[] parts)
    {
        // No adapter means the input was a plain numeric list, so the result is a list of doubles
        // of the same width.
        if (like.Adapter == null)
        {
            var list = new List<object?>(parts.Length);
            foreach (double d in parts) list.Add(d);
            return list;
        }
        // A null from the rebuild is turned into an error value rather than returned as a null
        // result.
        return Compiler.BuildFromComponents(like.Adapter, like.Value, parts)
            ?? new RqlError("type-mismatch", name + "(): cannot build " + V.Describe(like.Value) + " from components");
    }

    /// <summary>A vector means a Rql list of numbers, or a struct that fully defines component-wide arithmetic.</summary>
    internal static Vec? Of(TypeModel model, object? v)
    {
        // Struct components are tried before numeric lists, so a value that qualifies as both is
        // treated as a struct and rebuilt as its own type.
        if (Compiler.Components(model, v, out RqlTypeAdapter? adapter) is { } parts)
            return new Vec(parts, v!) { Adapter = adapter };
        if (Compiler.NumericList(v) is { } flat)
            return new Vec(flat, v!);
        return null;
    }

    private static RqlError NotVector(TypeModel model, string name, object? v) => new("type-mismatch",
        name + "() takes a vector: a list of numbers or a struct with component-wise arithmetic, got " + V.Describe(v) +
        (v != null && (V.IsString(v) || V.IsList(v) || model.Info(v.GetType()).IsMap)
            ? "; for the size of a string, list or map use len(…)" : ""));

    internal sealed class Vec
    {
        public double[] Parts = Array.Empty<double>();
        public object Value;
        public RqlTypeAdapter? Adapter;
        public Vec(double[] parts, object value) { Parts = parts; Value = value; }
    }
}
