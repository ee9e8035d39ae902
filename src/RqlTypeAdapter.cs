/*
 * Base for adapters that describe one host type: its members, encoding, coercion, equality,
 * ordering, identity, liveness, components and literal construction. Each hook returns null or
 * NotHandled unless it is overridden. DetectCaps walks the runtime class up its base chain and
 * sets a capability flag for each hook name a class declares. The walk stops at the generic
 * RqlTypeAdapter<T>, whose sealed forwarding overrides would otherwise match every name. The typed
 * subclass casts the value to T and forwards it to protected typed hooks. EncodeContext lets an
 * encoder encode nested values one depth deeper and fetch the engine's summary of an object.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>
/// Teaches the engine about one host type: its members, how it is encoded, coerced, compared,
/// identified and built. Every hook defaults to "not handled"; the capabilities an adapter
/// really provides are detected from the methods it overrides.
/// </summary>
public abstract class RqlTypeAdapter
{
    /// <summary>
    /// DeclaredOnly examines each class on its own, and NonPublic is needed because the typed hooks
    /// are protected.
    /// </summary>
    private const BindingFlags DeclaredMethods =
        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    protected RqlTypeAdapter(Type target, int priority = 0)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Priority = priority;
    }

    public Type Target { get; }
    public int Priority { get; }
    public virtual string Name => GetType().Name;

    public virtual void ConfigureMembers(MemberTable members)
    {
    }

    public virtual JsonNode? Encode(object value, EncodeContext context) => null;

    /// <summary>
    /// Both out values must be assigned before returning, so the unhandled default sets them to
    /// null.
    /// </summary>
    public virtual AdapterOutcome TryCoerce(object? value, Type target, RqlKernel kernel, out object? result, out string? reason)
    {
        result = null;
        reason = null;
        return AdapterOutcome.NotHandled;
    }

    public virtual bool? AreEqual(object value, object? other, RqlKernel kernel) => null;
    public virtual int? Compare(object value, object? other, RqlKernel kernel) => null;
    public virtual string? StableId(object value) => null;
    public virtual bool? IsAlive(object value) => null;
    public virtual double[]? GetComponents(object value) => null;
    public virtual object? MakeFromComponents(Type type, double[] components) => null;
    public virtual LiteralKind? LiteralKindOf(Type type) => null;
    public virtual object? CreateForLiteral(Type type, object? outer) => null;

    protected static double Widen(float f) => V.Widen(f);

    public virtual string? Description => null;
    public virtual JsonNode? LiteralSchema => null;

    /// <summary>
    /// Stays None until DetectCaps assigns it; nothing else in this class writes it.
    /// </summary>
    internal AdapterCaps Caps { get; private set; }

    /// <summary>Work out which hooks this adapter overrides, by the names it declares below the base.</summary>
    internal void DetectCaps()
    {
        var caps = AdapterCaps.None;
        if (Overrides("Encode"))
        {
            caps |= AdapterCaps.Encode;
        }
        if (Overrides("TryCoerce"))
        {
            caps |= AdapterCaps.Coerce;
        }
        // Both the untyped name and the typed hook name count. A RqlTypeAdapter<T> subclass that
        // overrides Equal is found at its own level and gets Equality, and the walk breaks before
        // reaching the sealed AreEqual.
        if (Overrides("AreEqual", "Equal"))
        {
            caps |= AdapterCaps.Equality;
        }
        if (Overrides("Compare", "Order"))
        {
            caps |= AdapterCaps.Ordering;
        }
        if (Overrides("StableId", "Id"))
        {
            caps |= AdapterCaps.Identity;
        }
        if (Overrides("IsAlive", "Alive"))
        {
            caps |= AdapterCaps.Liveness;
        }
        // Declaring GetComponents, Components or an Arithmetic property getter (compiled as
        // get_Arithmetic) marks arithmetic. FromComponents alone does not.
        if (OverridesArithmetic())
        {
            caps |= AdapterCaps.Arithmetic;
        }
        // Literal and Factory are found only by their untyped names, since the typed base has no
        // typed form of these hooks.
        if (Overrides("LiteralKindOf"))
        {
            caps |= AdapterCaps.Literal;
        }
        if (Overrides("CreateForLiteral"))
        {
            caps |= AdapterCaps.Factory;
        }
        Caps = caps;
    }

    private bool OverridesArithmetic()
    {
        // The walk starts at the concrete adapter and stops before the abstract base, whose own
        // default methods carry every hook name.
        for (var type = GetType(); type != null && type != typeof(RqlTypeAdapter); type = type.BaseType)
        {
            // Besides RqlTypeAdapter<T>, the walk also stops at NumericTupleAdapter<>, so only
            // classes below those generic bases can mark arithmetic.
            if (type.IsGenericType
                && (type.GetGenericTypeDefinition() == typeof(RqlTypeAdapter<>) || type.GetGenericTypeDefinition() == typeof(NumericTupleAdapter<>)))
            {
                break;
            }
            if (type.GetMethods(DeclaredMethods).Any(m => m.Name == "GetComponents" || m.Name == "Components" || m.Name == "get_Arithmetic"))
            {
                return true;
            }
        }
        return false;
    }

    private bool Overrides(params string[] names)
    {
        for (var type = GetType(); type != null && type != typeof(RqlTypeAdapter); type = type.BaseType)
        {
            // Stopping here keeps the sealed forwarders of the typed base from counting as
            // overrides for every typed adapter.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RqlTypeAdapter<>))
            {
                break;
            }
            if (type.GetMethods(DeclaredMethods).Any(m => names.Contains(m.Name)))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>A typed adapter: the hooks receive the value already cast to <typeparamref name="T"/>,
/// and values of other types are left unhandled.</summary>
public abstract class RqlTypeAdapter<T> : RqlTypeAdapter
{
    protected RqlTypeAdapter(int priority = 0) : base(typeof(T), priority)
    {
    }

    /// <summary>
    /// Sealed so that typed adapters supply members only through Members, which receives a
    /// MemberTable&lt;T&gt; wrapped around the given table.
    /// </summary>
    public sealed override void ConfigureMembers(MemberTable members) => Members(new MemberTable<T>(members));

    protected virtual void Members(MemberTable<T> members)
    {
    }

    /// <summary>
    /// A value of another type yields null, the unhandled answer, and the typed hook is not called.
    /// </summary>
    public sealed override JsonNode? Encode(object value, EncodeContext context)
        => value is T typed ? Encode(typed, context) : null;

    protected virtual JsonNode? Encode(T value, EncodeContext context) => null;

    public sealed override bool? AreEqual(object value, object? other, RqlKernel kernel)
        => value is T typed ? Equal(typed, other, kernel) : null;

    protected virtual bool? Equal(T value, object? other, RqlKernel kernel) => null;

    public sealed override int? Compare(object value, object? other, RqlKernel kernel)
        => value is T typed ? Order(typed, other, kernel) : null;

    protected virtual int? Order(T value, object? other, RqlKernel kernel) => null;

    public sealed override string? StableId(object value) => value is T typed ? Id(typed) : null;

    protected virtual string? Id(T value) => null;

    public sealed override bool? IsAlive(object value) => value is T typed ? Alive(typed) : null;

    protected virtual bool? Alive(T value) => null;

    public sealed override double[]? GetComponents(object value) => value is T typed ? Components(typed) : null;

    protected virtual double[]? Components(T value) => null;

    /// <summary>
    /// The requested type is not used, so FromComponents alone decides what is built from the
    /// components.
    /// </summary>
    public sealed override object? MakeFromComponents(Type type, double[] components) => FromComponents(components);

    protected virtual object? FromComponents(double[] components) => null;
}

/// <summary>What an adapter's encoder can call back into: encoding a nested value one level
/// deeper, and the engine's short summary of an object.</summary>
public sealed class EncodeContext
{
    private readonly Func<object?, int, JsonNode?> _encode;
    private readonly Func<object, JsonObject> _summary;

    internal EncodeContext(Func<object?, int, JsonNode?> encode, Func<object, JsonObject> summary, int depth)
    {
        _encode = encode;
        _summary = summary;
        Depth = depth;
    }

    public int Depth { get; }

    /// <summary>
    /// Passes Depth + 1, so a value nested inside the one being encoded is encoded one level
    /// deeper.
    /// </summary>
    public JsonNode? EncodeValue(object? value) => _encode(value, Depth + 1);

    public JsonObject Summary(object value) => _summary(value);
}
