using System.Collections.Generic;

namespace Rql.Ast;

/// <summary>A parsed statement: the source expression and the stages its items pass through.</summary>
public sealed class QueryPlan
{
    public QueryPlan(Expr source, IReadOnlyList<Stage> stages, string version)
    {
        Source = source;
        Stages = stages;
        Version = version;
    }

    public Expr Source { get; }
    public IReadOnlyList<Stage> Stages { get; }
    /// <summary>The plan format; the parser writes "0.1".</summary>
    public string Version { get; }
}

/// <summary>One pipeline stage.</summary>
public abstract class Stage
{
    public TextSpan Span { get; init; }
}

/// <summary>A named expression: a select field or a group-by key.</summary>
public sealed class Field
{
    public Field(string name, Expr expr)
    {
        Name = name;
        Expr = expr;
    }

    public string Name { get; }
    public Expr Expr { get; }
    /// <summary>The name was written (<c>k = kind</c>), not taken from the expression.</summary>
    public bool Named { get; init; }
}

/// <summary>One sort key and its direction.</summary>
public sealed class SortKey
{
    public SortKey(Expr expr, bool desc)
    {
        Expr = expr;
        Desc = desc;
    }

    public Expr Expr { get; }
    public bool Desc { get; }
}

/// <summary>One <c>target = value</c> of a set stage.</summary>
public sealed class Assignment
{
    public Assignment(Expr target, Expr value)
    {
        Target = target;
        Value = value;
    }

    public Expr Target { get; }
    public Expr Value { get; }
}

/// <summary><c>where pred</c>.</summary>
public sealed class WhereStage : Stage
{
    public WhereStage(Expr pred) { Pred = pred; }

    public Expr Pred { get; }
}

/// <summary><c>select field, …</c>.</summary>
public sealed class SelectStage : Stage
{
    public SelectStage(IReadOnlyList<Field> fields) { Fields = fields; }

    public IReadOnlyList<Field> Fields { get; }
}

/// <summary><c>group-by key, …</c>.</summary>
public sealed class GroupByStage : Stage
{
    public GroupByStage(IReadOnlyList<Field> keys) { Keys = keys; }

    public IReadOnlyList<Field> Keys { get; }
}

/// <summary><c>sort key [asc|desc], …</c>.</summary>
public sealed class SortStage : Stage
{
    public SortStage(IReadOnlyList<SortKey> keys) { Keys = keys; }

    public IReadOnlyList<SortKey> Keys { get; }
}

/// <summary>A keyword stage with at most one expression: <c>first N</c>, <c>skip N</c>, and <c>count</c>,
/// <c>distinct</c>, <c>describe</c> (no expression).</summary>
public sealed class ExprStage : Stage
{
    public ExprStage(string verb, Expr? expr)
    {
        Verb = verb;
        Expr = expr;
    }

    public string Verb { get; }
    public Expr? Expr { get; }
}

/// <summary><c>recurse [via a, b] [max-depth N]</c>.</summary>
public sealed class RecurseStage : Stage
{
    public RecurseStage(IReadOnlyList<Expr>? via, Expr? maxDepth)
    {
        Via = via;
        MaxDepth = maxDepth;
    }

    /// <summary>The member paths to follow; null follows every owning member.</summary>
    public IReadOnlyList<Expr>? Via { get; }
    public Expr? MaxDepth { get; }
}

/// <summary><c>set target = value, …</c>.</summary>
public sealed class SetStage : Stage
{
    public SetStage(IReadOnlyList<Assignment> assignments) { Assignments = assignments; }

    public IReadOnlyList<Assignment> Assignments { get; }
}

/// <summary><c>call [source.]Method(args)</c>.</summary>
public sealed class CallStage : Stage
{
    public CallStage(string? source, string method, IReadOnlyList<Expr> args)
    {
        Source = source;
        Method = method;
        Args = args;
    }

    /// <summary>The source whose object is called once per item; null calls the method on each item.</summary>
    public string? Source { get; }
    public string Method { get; }
    public IReadOnlyList<Expr> Args { get; }
}

/// <summary>An extension stage <c>ns.name(args, key: value)</c> registered with <c>RqlEngine.AddStage</c>.</summary>
public sealed class GenericStage : Stage
{
    public GenericStage(string name, IReadOnlyList<Expr> args, IReadOnlyDictionary<string, Expr> named)
    {
        Name = name;
        Args = args;
        Named = named;
    }

    public string Name { get; }
    public IReadOnlyList<Expr> Args { get; }
    public IReadOnlyDictionary<string, Expr> Named { get; }
}
