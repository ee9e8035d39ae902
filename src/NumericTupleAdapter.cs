namespace Rql.Execution;

/// <summary>Base for adapters of numeric tuple structs.</summary>
public abstract class NumericTupleAdapter<T> : RqlTypeAdapter<T>
{
}
