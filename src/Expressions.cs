using System.Collections.Generic;

namespace Rql.Ast;

/// <summary>An expression node. Every node keeps the span of its source text, so diagnostics can point at it.</summary>
public abstract class Expr
{
    /// <summary>Where the expression stands in the parsed text (End exclusive).</summary>
    public TextSpan Span { get; init; }
}

/// <summary>What one path step does: name a source (or function namespace), read a member, read a meta
/// member (<c>$</c>, <c>$type</c> …) or index (<c>[e]</c>).</summary>
public enum SegmentKind
{
    Name,
    Member,
    Meta,
    Index,
}

/// <summary>One step of a path. <see cref="Name"/> is the member, source or meta name ("" for <c>$</c> and for
/// index steps); <see cref="Index"/> holds the expression of an index step.</summary>
public sealed class Segment
{
    public Segment(SegmentKind kind, string name)
    {
        Kind = kind;
        Name = name;
    }

    public SegmentKind Kind { get; }
    public string Name { get; }
    /// <summary>The index expression of an <see cref="SegmentKind.Index"/> step.</summary>
    public Expr? Index { get; init; }
    /// <summary>True for a step written <c>?.name</c>. A null owner gives null either way; a guarded step ends a
    /// dotted source or function name.</summary>
    public bool Guarded { get; init; }
    public TextSpan Span { get; init; }
}

/// <summary>A path: its segments read in turn from <see cref="On"/>, or from the current item (or a source)
/// when <see cref="On"/> is null.</summary>
public sealed class PathExpr : Expr
{
    public PathExpr(Expr? on, IReadOnlyList<Segment> segments)
    {
        On = on;
        Segments = segments;
    }

    public Expr? On { get; }
    public IReadOnlyList<Segment> Segments { get; }
}

/// <summary>An operator applied to its operands: unary <c>-</c> and <c>not</c>, the binary operators, <c>?:</c>
/// (three operands) and <c>is</c> (the value and a <see cref="LitExpr"/> holding the type name or null).</summary>
public sealed class OpExpr : Expr
{
    public OpExpr(string op, IReadOnlyList<Expr> args)
    {
        Op = op;
        Args = args;
    }

    public string Op { get; }
    public IReadOnlyList<Expr> Args { get; }
}

/// <summary>A function call (<see cref="On"/> null; <see cref="Name"/> may be dotted) or a method call on
/// <see cref="On"/>. Named arguments are only allowed in extension stages, so a call has positional ones only.</summary>
public sealed class CallExpr : Expr
{
    public CallExpr(Expr? on, string name, IReadOnlyList<Expr> args)
    {
        On = on;
        Name = name;
        Args = args;
    }

    public Expr? On { get; }
    public string Name { get; }
    public IReadOnlyList<Expr> Args { get; }
}

/// <summary>A literal: int, long, double, string, bool or null.</summary>
public sealed class LitExpr : Expr
{
    public LitExpr(object? value) { Value = value; }

    public object? Value { get; }
}

/// <summary>A list literal <c>[a, b]</c>.</summary>
public sealed class ListExpr : Expr
{
    public ListExpr(IReadOnlyList<Expr> items) { Items = items; }

    public IReadOnlyList<Expr> Items { get; }
}

/// <summary>An object literal <c>{key: v, "k": v, $type: "T"}</c>; entries keep their written order.</summary>
public sealed class ObjectExpr : Expr
{
    public ObjectExpr(IReadOnlyList<KeyValuePair<string, Expr>> entries) { Entries = entries; }

    public IReadOnlyList<KeyValuePair<string, Expr>> Entries { get; }
}
