namespace Rql.Execution;

/// <summary>Runs a plan: the source, then each stage in turn, then the result.</summary>
internal sealed partial class Pipeline
{
    private readonly Exec _x;
    private readonly Compiler _compiler;
    /// <summary>Whether the plan reads <c>$count</c>: only then is each stage's input counted before it runs.</summary>
    private bool _counting;

    public Pipeline(Exec x)
    {
        _x = x;
        _compiler = new Compiler(x);
    }

    /// <summary>Runs the plan and returns its result; a query fault becomes a failed result with its own code.</summary>
    public QueryResult Run()
    {
        try
        {
            var (stream, change, columns, last) = Build();
            if (change is not null)
            {
                return Finish(RunChange(change, stream));
            }
            return Finish(Result(stream, columns, last));
        }
        catch (RqlException ex)
        {
            var failed = QueryResult.Fail(new[] { ex.ToDiagnostic() });
            failed.Diagnostics.AddRange(_x.Diagnostics);
            return failed;
        }
    }

    /// <summary>Runs the plan and returns the live items (at most <paramref name="maxRows"/>), not encoded; a query
    /// fault comes back in <paramref name="diagnostics"/> with no items.</summary>
    public List<object> LiveItems(int maxRows, out List<Diagnostic> diagnostics)
    {
        diagnostics = new List<Diagnostic>();
        var live = new List<object>();
        try
        {
            // EvaluateLive runs reads only, and Build refuses a read holding set or call, so no change gets here.
            var (stream, _, _, _) = Build();
            bool cut = false;
            foreach (var it in stream)
            {
                if (live.Count >= maxRows)
                {
                    cut = true;
                    break;
                }
                live.Add(it.Value);
            }
            // Cut at the cap, the sites saw only the first items, which says nothing of the rest.
            if (!cut)
            {
                SiteWarnings();
            }
            diagnostics.AddRange(_x.Diagnostics);
            return live;
        }
        catch (RqlException ex)
        {
            diagnostics.Add(ex.ToDiagnostic());
            diagnostics.AddRange(_x.Diagnostics);
            return new List<object>();
        }
    }

    /// <summary>Reads the source value and chains the read stages over its items (read lazily); a final set or call
    /// is returned apart, with the row columns in force and the last read stage.</summary>
    private (IEnumerable<Item> Stream, Stage? Change, string[]? Columns, Stage? Last) Build()
    {
        var plan = _x.Plan;
        var stages = plan.Stages;
        // Plain reads never touch the change part; a change is vetted before the source is read.
        if (_x.Options.AllowMutation || stages.Any(s => s is SetStage or CallStage))
        {
            CheckChange();
        }
        _x.TrackPaths = _x.Options.TrackPaths || _x.Engine.AlwaysTrackPaths || PlanScan.UsesMeta(plan, "path");
        _counting = PlanScan.UsesMeta(plan, "count");

        // The source is read first so that its types are in the vocabulary before the stages compile.
        var stream = Source(plan.Source);
        int end = stages.Count;
        Stage? change = end > 0 && stages[end - 1] is SetStage or CallStage ? stages[end - 1] : null;
        if (change is not null)
        {
            end--;
        }
        string[]? columns = null;
        for (int i = 0; i < end; i++)
        {
            stream = Chain(stages, i, end, stream, ref columns);
        }
        return (stream, change, columns, end > 0 ? stages[end - 1] : null);
    }

    /// <summary>The result of a read: count gives a value, describe the types, rows a table, and any other stream
    /// its values or items, at most MaxRows of them.</summary>
    private QueryResult Result(IEnumerable<Item> stream, string[]? columns, Stage? last)
    {
        var encoder = new Encoder(_x, _x.Options.Expand);
        if (last is ExprStage { Verb: "count" })
        {
            return new QueryResult { Ok = true, Kind = ResultKind.Value, HasValue = true, Value = encoder.Encode(stream.First().Value) };
        }
        if (last is ExprStage { Verb: "describe" })
        {
            return Describe.Run(_x, stream.Select(i => i.Value));
        }

        var kept = new List<object?>();
        long total = 0;
        // The whole stream is read so the total is exact, but only the rows that are shown are kept.
        foreach (var it in stream)
        {
            if (total++ < _x.MaxRows)
            {
                kept.Add(it.Value);
            }
        }

        QueryResult res;
        bool rows = kept.Count > 0 ? kept.All(v => v is RowValue) : columns is not null;
        if (rows)
        {
            columns ??= ((RowValue)kept[0]!).Columns;
            res = encoder.Rows(columns, kept.Select(v => ((RowValue)v!).Values).ToList());
        }
        else
        {
            res = encoder.Items(kept);
            if (kept.All(IsPlain))
            {
                res.Kind = ResultKind.Values;
            }
        }
        if (total > _x.MaxRows)
        {
            res.Truncated = true;
        }
        // The header reads "shown of total", so a cut by rows or by bytes states the full count.
        if (res.Truncated)
        {
            res.Total = total;
        }
        return res;
    }

    /// <summary>A value that prints as itself: null, absent, a scalar or an enum.</summary>
    private static bool IsPlain(object? v) => v is null || V.IsAbsent(v) || v is Enum || TypeModel.IsScalarType(v.GetType());

    /// <summary>Adds what the run gathered besides the data: the after-run warnings and the error cells.</summary>
    private QueryResult Finish(QueryResult res)
    {
        // A change that failed stopped part way, so what its sites saw says nothing about the items as a whole.
        if (res.Ok)
        {
            SiteWarnings();
        }
        res.Diagnostics.AddRange(_x.Diagnostics);
        res.CellErrors = _x.CellErrors.ToList();
        return res;
    }

    /// <summary>Turns the read sites into warnings: a member no item had, an <c>is</c> test that never held, and
    /// getters that threw.</summary>
    private void SiteWarnings()
    {
        foreach (var s in _x.Sites)
        {
            if (s.Hits > 0 || s.Misses == 0)
            {
                continue;
            }
            var types = s.MissTypes.Where(t => (t.IsObject || t.IsStruct) && t.Type != typeof(RowValue)).ToList();
            var members = types.SelectMany(t => t.Members.Select(m => m.Name)).Concat(s.RowColumns ?? Array.Empty<string>()).Distinct().ToList();
            // Rows made by select or group-by hold only their columns, so a type filter cannot bring the name back.
            bool rows = s.RowColumns is not null && s.MissTypes.All(t => t.Type == typeof(RowValue));
            var hint = Suggest.MemberHint(s.Name, members, rows ? Array.Empty<string>() : _x.Engine.TypesDeclaring(s.Name, s.MissTypes),
                Suggest.NestedMembers(_x.Types, types));
            if (rows)
            {
                var advice = s.GroupRows ? $"each row is a group: read its items, e.g. items.first().{s.Name}" : $"add {s.Name} to the select that made these rows";
                hint = hint.Length > 0 ? advice + "; " + hint : advice;
            }
            if (Suggest.MetaHint(s.Name) is { } meta)
            {
                hint = hint.Length > 0 ? hint + "; " + meta : meta;
            }
            var seen = s.MissTypes.Select(t => t.Type == typeof(RowValue) ? "rows of " + string.Join(", ", s.RowColumns!) : t.ShortName).Distinct().ToList();
            Warn("member-missing", $"no item has '{s.Name}'" + (seen.Count > 0 ? " (read on " + string.Join(", ", seen) + ")" : ""),
                hint.Length > 0 ? hint : null, "member-missing\n" + s.Name);
        }
        foreach (var s in _x.IsSites)
        {
            if (s.Evaluated > 0 && s.Matched == 0)
            {
                var seen = s.Seen.Select(t => t.ShortName).Distinct().ToList();
                _x.WarnOnce("no-match", $"no item is {s.TypeName}" + (seen.Count > 0 ? "; types seen: " + string.Join(", ", seen) : ""));
            }
        }
        if (_x.GetterErrors > 0)
        {
            _x.WarnOnce("getter-threw", $"{_x.GetterErrors} member read(s) threw; the first: {_x.FirstGetterError}");
        }
    }

    /// <summary>One warning per key, with a hint (WarnOnce keeps one per key but takes none).</summary>
    private void Warn(string code, string message, string? hint, string key)
    {
        int before = _x.Diagnostics.Count;
        _x.WarnOnce(code, message, key);
        if (_x.Diagnostics.Count > before)
        {
            _x.Diagnostics[^1] = Diagnostic.Warning(code, message, hint);
        }
    }
}
