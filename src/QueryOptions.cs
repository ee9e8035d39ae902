namespace Rql.Execution;

/// <summary>How a request runs.</summary>
public sealed class QueryOptions
{
    /// <summary>The request is a change: set and call stages may run.</summary>
    public bool AllowMutation { get; set; }
    /// <summary>Check a change fully but write nothing.</summary>
    public bool DryRun { get; set; }
    /// <summary>Track every item's <c>$path</c>, even when the query does not read it.</summary>
    public bool TrackPaths { get; set; }
    /// <summary>How many levels of nested objects the result shows inline rather than as references.</summary>
    public int Expand { get; set; }
}
