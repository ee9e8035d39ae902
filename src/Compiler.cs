namespace Rql.Execution;

/// <summary>Turns an expression into an evaluator.</summary>
internal sealed class Compiler
{
    private readonly Exec _x;

    public Compiler(Exec x) { _x = x; }

    /// <summary>A value expression, evaluated with <c>x.Current</c> as <c>$</c>.</summary>
    public Eval Compile(Expr expr) => throw new NotImplementedException();

    /// <summary>A condition: the evaluator gives a boxed bool (null and absent are false); any other value
    /// throws RqlException type-mismatch.</summary>
    public Eval CompileCondition(Expr expr) => throw new NotImplementedException();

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

    public static int? Compare(TypeModel model, object a, object b) => throw new NotImplementedException();
    public static int? Compare(RqlKernel kernel, object? a, object? b) => throw new NotImplementedException();
    public static bool? Equal(RqlKernel kernel, object? a, object? b) => throw new NotImplementedException();
    public static string ToText(object? value) => throw new NotImplementedException();
    public static double[]? Components(TypeModel model, object? value, out RqlTypeAdapter? adapter) => throw new NotImplementedException();
    public static double[]? NumericList(object? value) => throw new NotImplementedException();
    public static object? BuildFromComponents(RqlTypeAdapter adapter, object like, double[] parts) => throw new NotImplementedException();
}
