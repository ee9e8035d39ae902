namespace Rql.Execution;

/// <summary>Per-request limits; a null field takes the engine's default (<see cref="EngineDefaults"/>), and
/// the hard ceilings still apply.</summary>
public sealed class Budgets
{
    public int? MaxVisited { get; set; }
    public int? MaxRows { get; set; }
    public int? MaxListItems { get; set; }
    public int? MaxDepth { get; set; }
    public int? TimeoutMs { get; set; }
    public int? MaxOutputBytes { get; set; }
    /// <summary>How many items one change may touch; null means the host default.</summary>
    public int? MaxMutationTargets { get; set; }
}
