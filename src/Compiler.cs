namespace Rql.Execution;

/// <summary>Turns an expression into an evaluator.</summary>
internal sealed class Compiler
{
    private readonly Exec _x;

    public Compiler(Exec x) { _x = x; }

    public Eval Compile(Expr expr) => throw new NotImplementedException();

    public static int? Compare(TypeModel model, object a, object b) => throw new NotImplementedException();
    public static int? Compare(RqlKernel kernel, object? a, object? b) => throw new NotImplementedException();
    public static bool? Equal(RqlKernel kernel, object? a, object? b) => throw new NotImplementedException();
    public static string ToText(object? value) => throw new NotImplementedException();
    public static double[]? Components(TypeModel model, object? value, out RqlTypeAdapter? adapter) => throw new NotImplementedException();
    public static double[]? NumericList(object? value) => throw new NotImplementedException();
    public static object? BuildFromComponents(RqlTypeAdapter adapter, object like, double[] parts) => throw new NotImplementedException();
}
