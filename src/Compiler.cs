namespace Rql.Execution;

/// <summary>Turns an expression into an evaluator. One compiler serves one query: its compile-time checks
/// (unknown members, sources, types and functions) read the query's engine and plan, so a misspelt name fails
/// the query before any item is read.</summary>
internal sealed partial class Compiler
{
    private readonly Exec _x;

    /// <summary>Above zero while compiling the per-element expression of a list method. The parser writes every
    /// leading name of a query's source (and of a lone value) as a Name segment, so there a name that is no source
    /// is read on the element instead.</summary>
    private int _elementScope;

    public Compiler(Exec x) { _x = x; }

    /// <summary>A value expression, evaluated with <c>x.Current</c> as <c>$</c>.</summary>
    public Eval Compile(Expr expr) => expr switch
    {
        LitExpr l => Constant(l.Value),
        ListExpr l => CompileList(l),
        ObjectExpr o => CompileObject(o),
        PathExpr p => CompilePath(p),
        OpExpr o => CompileOp(o),
        CallExpr c => CompileCall(c),
        _ => throw new RqlException("syntax-error", "cannot evaluate a " + expr.GetType().Name, expr.Span, null),
    };

    /// <summary>A condition: the evaluator gives a boxed bool (null and absent are false); any other value
    /// throws RqlException type-mismatch.</summary>
    public Eval CompileCondition(Expr expr)
    {
        var f = Compile(expr);
        return x => V.Bool(Truth(f(x), expr));
    }

    /// <summary>The registered source named by the longest run of leading segments (a Name then unguarded
    /// Member segments, joined with dots), and how many segments it took; null when none is registered.</summary>
    internal static SourceRegistration? MatchSource(RqlEngine engine, IReadOnlyList<Segment> segments, out int used)
    {
        used = 0;
        SourceRegistration? best = null;
        string name = "";
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            if (i == 0 ? s.Kind != SegmentKind.Name : s.Kind != SegmentKind.Member || s.Guarded) break;
            name = i == 0 ? s.Name : name + "." + s.Name;
            if (engine.Sources.TryGetValue(name, out var reg))
            {
                best = reg;
                used = i + 1;
            }
        }
        return best;
    }

    /// <summary>The truth of a condition's value: null and absent count as false, and anything but a bool fails
    /// the query, since a bare value there is nearly always a forgotten comparison.</summary>
    internal static bool Truth(object? v, Expr e)
    {
        if (v is bool b) return b;
        if (v is null || V.IsAbsent(v)) return false;
        throw new RqlException("type-mismatch", "a condition takes a boolean (a comparison or has()), got " + What(v), e.Span,
            "compare it: x != null, x > 0, len(x) > 0");
    }

    /// <summary>A value as error text names it: numbers and text by their value, the rest by type.</summary>
    internal static string What(object? v) =>
        v is string s ? "the text \"" + s + "\""
        : V.IsNumber(v) ? "the number " + ToText(v)
        : v is bool b ? (b ? "true" : "false")
        : v is ObjectValue ? "an object literal"
        : V.IsList(v) ? "a list"
        : V.Describe(v);

    private static Eval Constant(object? v) => _ => v!;

    private Eval CompileList(ListExpr l)
    {
        var items = l.Items.Select(Compile).ToArray();
        return x =>
        {
            var list = new List<object?>(items.Length);
            foreach (var f in items) list.Add(f(x));
            return list;
        };
    }

    private Eval CompileObject(ObjectExpr o)
    {
        var keys = o.Entries.Select(e => e.Key).ToArray();
        var values = o.Entries.Select(e => Compile(e.Value)).ToArray();
        return x =>
        {
            // Keys keep their written order ($type included), which named argument binding relies on.
            var obj = new ObjectValue();
            for (int i = 0; i < keys.Length; i++) obj[keys[i]] = values[i](x);
            return obj;
        };
    }
}
