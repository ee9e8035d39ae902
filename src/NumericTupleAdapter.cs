namespace Rql.Execution;

/// <summary>Base for adapters of numeric tuple structs (vectors, colors, …): a subclass says how a value splits
/// into numbers and how numbers make a value. The component hooks are sealed here, so a subclass is marked
/// for component-wise arithmetic (<c>+ - * /</c>, unary minus) only by overriding <see cref="Arithmetic"/>.</summary>
public abstract class NumericTupleAdapter<T> : RqlTypeAdapter<T>
{
    /// <summary>An adapter for <typeparamref name="T"/> with the given priority.</summary>
    protected NumericTupleAdapter(int priority = 0) : base(priority)
    {
    }

    /// <summary>The value's components, in order (e.g. x, y, z).</summary>
    protected abstract double[] Split(T value);

    /// <summary>A value made from components, in the order <see cref="Split"/> gives them.</summary>
    protected abstract T Join(double[] components);

    /// <summary>Override to opt in to component-wise arithmetic: the capability scan sees the override
    /// declared on the subclass, so declaring it is the mark.</summary>
    protected virtual bool Arithmetic => false;

    /// <summary>Forwards to <see cref="Split"/>.</summary>
    protected sealed override double[]? Components(T value) => Split(value);

    /// <summary>Forwards to <see cref="Join"/>.</summary>
    protected sealed override object? FromComponents(double[] components) => Join(components);
}
