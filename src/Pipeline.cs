namespace Rql.Execution;

/// <summary>Runs a plan: the source, then each stage in turn, then the result.</summary>
internal sealed partial class Pipeline
{
    private readonly Exec _x;

    public Pipeline(Exec x) { _x = x; }

    public QueryResult Run() => throw new NotImplementedException();
    public List<object> LiveItems(int maxRows, out List<Diagnostic> diagnostics) => throw new NotImplementedException();
}
