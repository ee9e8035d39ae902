using System.Globalization;
using System.Runtime.CompilerServices;

namespace Rql.Execution;

/// <summary>The value rules every part shares: equality, ordering, text and vector components.</summary>
internal sealed partial class Compiler
{
    /// <summary>A policy-less kernel per model, for callers that order values without one (sorting).</summary>
    private static readonly ConditionalWeakTable<TypeModel, RqlKernel> Kernels = new();

    /// <summary>Equality: adapters first; null only equals null; numbers by value across types; text ordinal; an
    /// enum against text or a number through its names; lists, rows and structs element- or member-wise; other
    /// objects by reference. Null means incomparable (two different enum types).</summary>
    public static bool? Equal(RqlKernel kernel, object? a, object? b)
    {
        if (a is not null && Ask<bool>(kernel, a, b, RqlKernel.OpEqual, static (ad, v, o, k) => ad.AreEqual(v, o, k)) is bool ra) return ra;
        if (b is not null && Ask<bool>(kernel, b, a, RqlKernel.OpEqual, static (ad, v, o, k) => ad.AreEqual(v, o, k)) is bool rb) return rb;
        if (a is null || b is null) return a is null && b is null;
        if (ReferenceEquals(a, b)) return true;
        if (ExactWhole(a, b) is int ew) return ew == 0;
        if (V.TryNumber(a, out var na) && V.TryNumber(b, out var nb)) return na == nb;
        if (V.IsString(a) && V.IsString(b)) return string.Equals(V.AsString(a), V.AsString(b), StringComparison.Ordinal);
        if (a is Enum || b is Enum) return EnumOrder(kernel, a, b) is int c ? c == 0 : a is Enum && b is Enum ? (bool?)null : false;
        if (a is bool ba && b is bool bb) return ba == bb;
        if (a is RowValue rowA && b is RowValue rowB) return SameItems(kernel, rowA.Values, rowB.Values);
        if (V.IsList(a) && V.IsList(b)) return SameItems(kernel, V.Iterate(a).ToList(), V.Iterate(b).ToList());
        var type = a.GetType();
        if (type.IsValueType && type == b.GetType())
        {
            var info = kernel.Types.Info(type);
            return info.IsStruct && info.ImplicitMembers.Count > 0 ? SameMembers(kernel, info, a, b) : a.Equals(b);
        }
        return false;
    }

    private static bool SameItems(RqlKernel kernel, IReadOnlyList<object?> a, IReadOnlyList<object?> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (kernel.Equal(a[i], b[i]) != true) return false;
        return true;
    }

    private static bool SameMembers(RqlKernel kernel, TypeInfo info, object a, object b)
    {
        foreach (var m in info.ImplicitMembers)
        {
            object? va, vb;
            try
            {
                va = m.Getter(a);
                vb = m.Getter(b);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
            if (kernel.Equal(va, vb) != true) return false;
        }
        return true;
    }

    /// <summary>The first answer of <paramref name="v"/>'s equality or ordering adapters (by <paramref name="op"/>);
    /// null when none answers.</summary>
    private static TR? Ask<TR>(RqlKernel kernel, object v, object? other, int op, Func<RqlTypeAdapter, object, object?, RqlKernel, TR?> ask)
        where TR : struct
    {
        // Primitive values and text are the engine's own; no adapter speaks for them.
        var type = v.GetType();
        if (type.IsPrimitive || v is string) return null;
        var info = kernel.Types.Info(type);
        foreach (var adapter in op == RqlKernel.OpEqual ? info.EqualityAdapters : info.OrderingAdapters)
        {
            // An adapter already answering this question for this type is skipped, not re-entered.
            if (!RqlKernel.Enter(adapter, type, op)) continue;
            TR? r;
            try { r = ask(adapter, v, other, kernel); }
            finally { RqlKernel.Exit(); }
            if (r is not null) return r;
        }
        return null;
    }

    /// <summary>Ordering for callers that hold only a model (sorting).</summary>
    public static int? Compare(TypeModel model, object a, object b) =>
        Compare(Kernels.GetValue(model, m => new RqlKernel(m, null)), a, b);

    /// <summary>Ordering: adapters first; numbers, text (ordinal), enums, bools and same-type IComparable.
    /// Null means the pair cannot be ordered.</summary>
    public static int? Compare(RqlKernel kernel, object? a, object? b)
    {
        if (a is not null && Ask<int>(kernel, a, b, RqlKernel.OpCompare, static (ad, v, o, k) => ad.Compare(v, o, k)) is int ca) return ca;
        if (b is not null && Ask<int>(kernel, b, a, RqlKernel.OpCompare, static (ad, v, o, k) => ad.Compare(v, o, k)) is int cb) return -cb;
        if (a is null || b is null || V.IsAbsent(a) || V.IsAbsent(b)) return null;
        if (ExactWhole(a, b) is int ew) return ew;
        if (V.TryNumber(a, out var na) && V.TryNumber(b, out var nb)) return na.CompareTo(nb);
        if (V.IsString(a) && V.IsString(b)) return Math.Sign(string.CompareOrdinal(V.AsString(a), V.AsString(b)));
        if (a is Enum || b is Enum) return EnumOrder(kernel, a, b);
        if (a is bool ba && b is bool bb) return ba.CompareTo(bb);
        if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
        return null;
    }

    /// <summary>Two whole numbers, one of them 64-bit, ordered exactly: as doubles, longs past 2^53 would merge.
    /// Null for any other pair.</summary>
    private static int? ExactWhole(object a, object b) =>
        (a is long or ulong || b is long or ulong) && V.IsNumber(a) && V.IsNumber(b)
        && Type.GetTypeCode(a.GetType()) <= TypeCode.UInt64 && Type.GetTypeCode(b.GetType()) <= TypeCode.UInt64
            ? decimal.Compare(Convert.ToDecimal(a, CultureInfo.InvariantCulture), Convert.ToDecimal(b, CultureInfo.InvariantCulture))
            : null;

    /// <summary>An enum against an enum of its own type, text (resolved through its names) or a number (its
    /// value); two enum types, or text that names no member, cannot be ordered.</summary>
    private static int? EnumOrder(RqlKernel kernel, object a, object b)
    {
        if (a is Enum && b is Enum)
            return a.GetType() == b.GetType() ? EnumValue(a).CompareTo(EnumValue(b)) : null;
        bool flip = a is not Enum;
        var e = flip ? b : a;
        var other = flip ? a : b;
        double? theirs = null;
        if (V.IsString(other))
        {
            var type = e.GetType();
            if (EnumNames.Resolve(type, V.AsString(other), kernel.Types.EnumAliases?.Invoke(type), out var v, out _) == EnumNames.Outcome.Found)
                theirs = EnumValue(v!);
        }
        else if (V.TryNumber(other, out var d))
        {
            theirs = d;
        }
        if (theirs is not double t) return null;
        int c = EnumValue(e).CompareTo(t);
        return flip ? -c : c;
    }

    private static double EnumValue(object e) => Convert.ToDouble(e, CultureInfo.InvariantCulture);

    /// <summary>Text of a value: numbers invariant (doubles in their shortest round-trip form), enums by name,
    /// null as "null", lists as [a, b].</summary>
    public static string ToText(object? value)
    {
        switch (value)
        {
            case null: return "null";
            case string s: return s;
            case bool b: return b ? "true" : "false";
            case double d: return V.FormatNumber(d);
            case float f: return V.FormatNumber(f);
        }
        if (V.IsList(value)) return "[" + string.Join(", ", V.Iterate(value).Select(ToText)) + "]";
        return value is IFormattable fmt ? fmt.ToString(null, CultureInfo.InvariantCulture) : value.ToString() ?? "";
    }

    /// <summary>The components of a value whose type an adapter marks as component-wise (the first adapter
    /// that gives them), else null.</summary>
    public static double[]? Components(TypeModel model, object? value, out RqlTypeAdapter? adapter)
    {
        adapter = null;
        if (value is null || value is string || value is bool || V.IsNumber(value)) return null;
        foreach (var a in model.Info(value.GetType()).ArithmeticAdapters)
        {
            if (a.GetComponents(value) is { } parts)
            {
                adapter = a;
                return parts;
            }
        }
        return null;
    }

    /// <summary>A list whose every element is a number, as doubles; null for anything else.</summary>
    public static double[]? NumericList(object? value)
    {
        if (!V.IsList(value)) return null;
        var parts = new List<double>();
        foreach (var e in V.Iterate(value))
        {
            if (!V.TryNumber(e, out var d)) return null;
            parts.Add(d);
        }
        return parts.ToArray();
    }

    /// <summary>A value of <paramref name="like"/>'s type rebuilt from components by its adapter; null when the
    /// adapter cannot.</summary>
    public static object? BuildFromComponents(RqlTypeAdapter adapter, object like, double[] parts)
        => adapter.MakeFromComponents(like.GetType(), parts);
}
