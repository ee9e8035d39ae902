namespace Rql.Execution;

/// <summary>The change stages: set and call.</summary>
internal sealed partial class Pipeline
{
    /// <summary>In a change, a statement that does not end with set or call: the syntax-error to report, else null.</summary>
    public static RqlException? MutationWithoutWrite(QueryPlan plan, QueryOptions options) => throw new NotImplementedException();

    /// <summary>Why this plan may not run as asked (a read holding set/call, mutations disabled, a change not
    /// ending with set/call, a target limit that does not fit), checked before any work; null when it may.</summary>
    private RqlException? ChangeRefusal() => throw new NotImplementedException();

    /// <summary>Runs the final set or call stage over the items that reach it and returns the receipt.</summary>
    private QueryResult RunChange(Stage stage, IEnumerable<Item> items) => throw new NotImplementedException();
}
