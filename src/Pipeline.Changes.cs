namespace Rql.Execution;

/// <summary>The change stages: set and call.</summary>
internal sealed partial class Pipeline
{
    /// <summary>The syntax-error to report for set or call before the last stage (in a read or a change), or for a change
    /// that does not end with set or call; else null.</summary>
    public static RqlException? MutationWithoutWrite(QueryPlan plan, QueryOptions options)
    {
        var stages = plan.Stages;
        // set and call pass no items on, so a stage after them would have nothing to work on, in a read or a change.
        for (int i = 0; i < stages.Count - 1; i++)
        {
            if (stages[i] is SetStage or CallStage)
            {
                return new RqlException("syntax-error", $"{Verb(stages[i])} must be the last stage of a statement", stages[i].Span,
                    $"end the statement with {Verb(stages[i])}; run what follows it as a statement of its own");
            }
        }
        if (options.AllowMutation && (stages.Count == 0 || stages[^1] is not (SetStage or CallStage)))
        {
            return new RqlException("syntax-error", "a change must end with set or call", stages.Count > 0 ? stages[^1].Span : plan.Source.Span,
                "run it as a read, or end it with set or call: … | set m = v, or … | call M(…)");
        }
        return null;
    }

    /// <summary>Refuses a plan that may not run as asked (a read holding set/call, mutations disabled, a change not
    /// ending with set/call, a target limit that does not fit), before any work.</summary>
    private void CheckChange()
    {
        var change = _x.Plan.Stages.FirstOrDefault(s => s is SetStage or CallStage);
        if (!_x.Options.AllowMutation)
        {
            if (change is not null)
            {
                throw new RqlException("permission-denied", $"{Verb(change)} changes objects, and this request is a read", change.Span,
                    $"send it as a change through {_x.Engine.MutateTool}");
            }
            return;
        }
        if (!_x.Engine.Mutations.Enabled)
        {
            throw new RqlException("permission-denied", "this host does not allow changes", change?.Span,
                "changes are turned off here; only reads run (query without set or call)");
        }
        if (MutationWithoutWrite(_x.Plan, _x.Options) is { } error)
        {
            throw error;
        }
        _x.CheckTargetLimit();
    }

    /// <summary>Runs the final set or call stage over the items that reach it and returns the receipt.</summary>
    private QueryResult RunChange(Stage stage, IEnumerable<Item> items)
    {
        try
        {
            // Every target is gathered before anything is evaluated on them: the limit and $count need the
            // whole number, and nothing may change unless all of them can.
            var targets = items.ToList();
            int limit = _x.MaxMutationTargets;
            if (targets.Count > limit)
            {
                var policy = _x.Engine.Mutations;
                string op = Verb(stage);
                // A count above the ceiling cannot be asked for in one call, so it is not quoted as one.
                int? matched = targets.Count <= policy.HardMaxTargets ? targets.Count : null;
                throw new RqlException("limit-exceeded",
                    $"{op} would change {targets.Count} targets and one change may touch at most {limit}; nothing was changed", stage.Span,
                    policy.LimitHint?.Invoke(op, limit) ?? Exec.MutationLimitHint(op, limit, matched, _x.LimitArgument, policy.HardMaxTargets));
            }
            _x.Count = targets.Count;
            return stage is SetStage set ? RunSet(set, targets) : RunCall((CallStage)stage, targets);
        }
        catch (RqlException ex)
        {
            return QueryResult.Fail(new[] { ex.ToDiagnostic() });
        }
    }

    private static string Verb(Stage stage) => stage is SetStage ? "set" : "call";

    /// <summary>The host's check over the whole planned batch, the last one before anything is changed; then, unless
    /// this is a dry run, BeforeWrite, each planned write or call in order (<paramref name="step"/>), and Committed.</summary>
    private void Commit(List<MutationRecord> batch, Action<int> step)
    {
        if (batch.Count == 0) return;
        var policy = _x.Engine.Mutations;
        if (policy.ValidateBatch?.Invoke(batch) is { } refusal)
        {
            throw new RqlException("invalid-value", refusal + "; nothing was changed", null,
                "the host refused this change as a whole; change what it names, or fewer items at once");
        }
        if (_x.Options.DryRun) return;
        policy.BeforeWrite?.Invoke(batch);
        for (int k = 0; k < batch.Count; k++) step(k);
        policy.Committed?.Invoke(batch);
    }

    /// <summary>The receipt table; its noun ("assignments", "calls") tells a truncated receipt apart from a
    /// truncated change.</summary>
    private QueryResult Receipt(string[] columns, List<object?[]> rows, string noun)
    {
        var r = new Encoder(_x, _x.Options.Expand).Rows(columns, rows, noun);
        r.DryRun = _x.Options.DryRun;
        return r;
    }

    /// <summary>The $ref of an object; null for anything else, which has no reference to pass back (a map entry or
    /// a row made by select is a wrapper the query made, not an object of the host).</summary>
    private string? RefCell(object? v) => v is not null and not (MapEntry or RowValue) && _x.Types.Info(v.GetType()).IsObject ? _x.Engine.RefOf(v) : null;

    /// <summary>A set value or call argument that came out absent cannot be written: an error value keeps its
    /// own code, a missing one is invalid.</summary>
    private object? Present(object? value, string what, TextSpan span)
    {
        if (value is RqlError e)
        {
            throw new RqlException(e.Code, $"{what} is an error value{(e.Detail is null ? "" : ": " + e.Detail)}; nothing was changed", span,
                "fix the expression; nothing is written while any value fails");
        }
        if (value is Missing)
        {
            throw new RqlException("invalid-value", $"{what} is missing on {Who(_x.Current)}; nothing was changed", span,
                "a member this item's type lacks reads as missing: filter the items first (where has(m)) or use a default (has(m) ? m : 0)");
        }
        return value;
    }
}
