using System.Collections;

namespace Rql.Execution;

/// <summary>The read stages. Each compiles its expressions once, when the chain is built, and reads its input
/// lazily, so <c>first</c> stops the reading early.</summary>
internal sealed partial class Pipeline
{
    /// <summary>Chains stage <paramref name="i"/> over <paramref name="input"/>; select and group-by set the row
    /// columns, stages that make other values clear them.</summary>
    private IEnumerable<Item> Chain(IReadOnlyList<Stage> stages, int i, int end, IEnumerable<Item> input, ref string[]? columns)
    {
        switch (stages[i])
        {
            case WhereStage w:
                return Where(input, _compiler.CompileCondition(w.Pred));
            case SelectStage s:
                columns = s.Fields.Select(f => f.Name).ToArray();
                return Select(input, columns, s.Fields.Select(f => _compiler.Compile(f.Expr)).ToArray());
            case GroupByStage g:
                columns = (g.Keys.Count == 1 && !g.Keys[0].Named ? new[] { "key" } : g.Keys.Select(k => k.Name)).Concat(new[] { "count", "items" }).ToArray();
                return GroupBy(input, columns, g.Keys.Select(k => _compiler.Compile(k.Expr)).ToArray());
            case SortStage o:
            {
                var keys = o.Keys.Select(k => _compiler.Compile(k.Expr)).ToArray();
                var comparer = new SortComparer(o.Keys.Select(k => k.Desc).ToArray(), _x.Types);
                // sort … | first N keeps only the top N while reading; first then passes them all. Not when the plan
                // reads $count: first's $count is then the whole sorted input, which top-N never holds.
                long? top = i + 1 < end && stages[i + 1] is ExprStage { Verb: "first", Expr: { } n } && !_x.Engine.DisableTopN && !_counting
                    ? NonNegative(n, "first") : null;
                return Sort(input, keys, comparer, top);
            }
            case ExprStage { Verb: "first", Expr: { } n }:
                return First(input, n);
            case ExprStage { Verb: "skip", Expr: { } n }:
                return Skip(input, n);
            case ExprStage { Verb: "count" }:
                columns = null;
                return Count(input);
            case ExprStage { Verb: "distinct" }:
                return Distinct(input);
            case ExprStage { Verb: "describe" }:
                // Describe makes the result when it ends the plan; elsewhere the items pass through.
                return input;
            case RecurseStage r:
            {
                var via = r.Via?.Select(v => (_compiler.Compile(v), ViaName(v))).ToArray();
                long depth = r.MaxDepth is null ? _x.Engine.Defaults.DefaultRecurseDepth : NonNegative(r.MaxDepth, "max-depth");
                return Recurse(input, via, (int)Math.Min(depth, _x.MaxDepth));
            }
            default:
                // set and call are refused anywhere but at the end, where they are taken off before the chain is
                // built, so what is left is an extension stage.
                columns = null;
                return Extension(input, (GenericStage)stages[i]);
        }
    }

    /// <summary>The stage's input, listed and counted when the plan reads <c>$count</c>; otherwise as it is, with a
    /// count of -1.</summary>
    private IEnumerable<Item> Counted(IEnumerable<Item> input, out long count)
    {
        if (!_counting)
        {
            count = -1;
            return input;
        }
        var all = input.ToList();
        count = all.Count;
        return all;
    }

    /// <summary>Makes the item current, with its position in the stage's input and that input's count.</summary>
    private void Enter(Item it, long index, long count)
    {
        _x.Enter(it, index);
        _x.Count = count;
    }

    /// <summary>The stage's input, each item made current as it is read.</summary>
    private IEnumerable<Item> Entered(IEnumerable<Item> input)
    {
        var items = Counted(input, out var count);
        long i = 0;
        foreach (var it in items)
        {
            Enter(it, i++, count);
            yield return it;
        }
    }

    /// <summary>The evaluators' values on the current item, in order.</summary>
    private object?[] ValuesOf(Eval[] evals) => Array.ConvertAll(evals, e => (object?)e(_x));

    /// <summary>Evaluates first / skip / max-depth N, which must be a non-negative integer; no item is current and
    /// <c>$count</c> is the count it is given: the items entering first or skip when the plan reads <c>$count</c>,
    /// else -1 (always for max-depth).</summary>
    private long NonNegative(Expr expr, string what, long count = -1)
    {
        Enter(new Item(null, null, 0), 0, count);
        var v = _compiler.Compile(expr)(_x);
        if (V.TryNumber(v, out var d) && d >= 0 && d == Math.Floor(d) && d <= long.MaxValue)
        {
            return (long)d;
        }
        throw new RqlException("invalid-value", $"{what} takes a non-negative integer, got {Compiler.What(v)}",
            expr.Span, $"write a whole number: {what} 10");
    }

    private IEnumerable<Item> Where(IEnumerable<Item> input, Eval condition)
        => Entered(input).Where(_ => condition(_x) is true);

    private IEnumerable<Item> Select(IEnumerable<Item> input, string[] columns, Eval[] fields)
        => Entered(input).Select(it => new Item(new RowValue(columns, ValuesOf(fields)), it.Path, it.Depth));

    /// <summary>One row per distinct key, in the order the keys were first seen.</summary>
    private IEnumerable<Item> GroupBy(IEnumerable<Item> input, string[] columns, Eval[] keys)
    {
        // The key values travel as one row, so one key and several compare alike, null included.
        var keyNames = columns.Take(keys.Length).ToArray();
        var groups = new Dictionary<object, List<object>>(new DistinctComparer(_x.Types));
        var order = new List<(RowValue Key, List<object> Items)>();
        foreach (var it in Entered(input))
        {
            var key = new RowValue(keyNames, ValuesOf(keys));
            if (!groups.TryGetValue(key, out var members))
            {
                groups.Add(key, members = new List<object>());
                order.Add((key, members));
            }
            members.Add(it.Value);
        }
        foreach (var (key, members) in order)
        {
            yield return new Item(new RowValue(columns, key.Values.Concat(new object?[] { members.Count, members }).ToArray()), null, 0);
        }
    }

    /// <summary>A stable sort; with <paramref name="top"/> at most twice that many items are held while reading and
    /// only the top ones come out, ties in input order, which gives the same rows as the full sort.</summary>
    private IEnumerable<Item> Sort(IEnumerable<Item> input, Eval[] keys, SortComparer comparer, long? top)
    {
        var rows = new List<(object?[] Keys, Item It)>();
        object?[]? last = null;
        foreach (var it in Entered(input))
        {
            var k = ValuesOf(keys);
            if (top is not long n)
            {
                rows.Add((k, it));
                continue;
            }
            // An item that does not sort above the last of a full top N comes later in the input, so it loses the tie.
            if (n == 0 || (last is not null && comparer.Compare(k, last) >= 0))
            {
                continue;
            }
            rows.Add((k, it));
            // Cut back to the top N whenever twice that many are held, so each item costs a log, not a shift of
            // every kept one; the stable sort keeps ties in input order.
            if (rows.Count >= 2 * n)
            {
                rows = rows.OrderBy(r => r.Keys, comparer).Take((int)n).ToList();
                last = rows[^1].Keys;
            }
        }
        // OrderBy is stable, so equal keys keep their input order.
        var sorted = rows.OrderBy(r => r.Keys, comparer).Take(top is long t ? (int)Math.Min(t, int.MaxValue) : int.MaxValue);
        foreach (var r in sorted)
        {
            yield return r.It;
        }
    }

    private IEnumerable<Item> First(IEnumerable<Item> input, Expr count)
    {
        var items = Counted(input, out var entering);
        long n = NonNegative(count, "first", entering);
        if (n == 0)
        {
            yield break;
        }
        long taken = 0;
        // Stops reading as soon as N are through, so the rest of the source is never visited.
        foreach (var it in items)
        {
            yield return it;
            if (++taken >= n)
            {
                yield break;
            }
        }
    }

    private IEnumerable<Item> Skip(IEnumerable<Item> input, Expr count)
    {
        var items = Counted(input, out var entering);
        long n = NonNegative(count, "skip", entering);
        long seen = 0;
        foreach (var it in items)
        {
            if (seen++ >= n)
            {
                yield return it;
            }
        }
    }

    private static IEnumerable<Item> Count(IEnumerable<Item> input)
    {
        long n = input.LongCount();
        yield return new Item(n <= int.MaxValue ? (object)(int)n : n, null, 0);
    }

    /// <summary>Drops later duplicates, compared by value as group-by compares keys.</summary>
    private IEnumerable<Item> Distinct(IEnumerable<Item> input)
    {
        var seen = new HashSet<object?>(new DistinctComparer(_x.Types));
        foreach (var it in input)
        {
            if (seen.Add(it.Value))
            {
                yield return it;
            }
        }
    }

    /// <summary>The name a via path adds to <c>$path</c>: its member names joined by dots.</summary>
    private static string ViaName(Expr via) => via is PathExpr { On: null } p && p.Segments.All(s => s.Kind == SegmentKind.Member)
        ? string.Join(".", p.Segments.Select(s => s.Name))
        : "…";

    /// <summary>Each input item, then depth first every object reachable from it within <paramref name="maxDepth"/>
    /// hops, each object once.</summary>
    private IEnumerable<Item> Recurse(IEnumerable<Item> input, (Eval Eval, string Name)[]? via, int maxDepth)
    {
        var seen = new HashSet<object>(RefEq.Instance);
        var stack = new Stack<(Item It, int Hops)>();
        foreach (var start in input)
        {
            stack.Push((start, 0));
            while (stack.Count > 0)
            {
                var (it, hops) = stack.Pop();
                // Boxed structs are new on every read, so only reference objects can be told apart as seen.
                if (it.Value is { } v && !v.GetType().IsValueType && !seen.Add(v))
                {
                    continue;
                }
                if (hops > 0)
                {
                    _x.Visit();
                }
                yield return it;
                if (hops >= maxDepth || it.Value is null)
                {
                    continue;
                }
                var children = Children(it, via);
                for (int c = children.Count - 1; c >= 0; c--)
                {
                    stack.Push((children[c], hops + 1));
                }
            }
        }
    }

    /// <summary>What one hop reaches from an item: the via paths' values, or else every owning non-scalar member
    /// (a list or map item reaches its elements).</summary>
    private List<Item> Children(Item it, (Eval Eval, string Name)[]? via)
    {
        var children = new List<Item>();
        int depth = it.Depth + 1;
        if (via is not null)
        {
            _x.Enter(it, 0);
            foreach (var (eval, name) in via)
            {
                AddReached(children, eval(_x), it.Path?.Member(name), depth);
            }
            return children;
        }
        var value = it.Value!;
        var info = _x.Types.Info(value.GetType());
        if (value is RowValue row)
        {
            // A row made by select or group-by holds its columns, not the members of its own class.
            for (int c = 0; c < row.Columns.Length; c++)
            {
                AddReached(children, row.Values[c], it.Path?.Member(row.Columns[c]), depth);
            }
        }
        else if (info.IsList || info.IsMap)
        {
            AddReached(children, value, it.Path, depth);
        }
        else if (info.IsObject || info.IsStruct)
        {
            foreach (var m in info.ImplicitMembers)
            {
                if (!m.Owning || TypeModel.IsScalarType(m.Type))
                {
                    continue;
                }
                // Read as every query read is (counted, a throwing getter recorded, a copy-on-read member's snapshot).
                AddReached(children, Compiler.Get(_x, value, m), it.Path?.Member(m.Name), depth);
            }
        }
        return children;
    }

    /// <summary>Adds a reached value: a list's or map's elements, or the value itself; null, absent, dead and scalar
    /// values are not objects to recurse into.</summary>
    private void AddReached(List<Item> children, object? reached, PathNode? path, int depth)
    {
        if (Reachable(reached) is not { } value)
        {
            return;
        }
        var info = _x.Types.Info(value.GetType());
        if (info.IsMap)
        {
            foreach (MapEntry e in V.EnumerateMap(value, info))
            {
                AddElement(children, e.Value, path?.Key(e.Key), depth);
            }
        }
        else if (info.IsList)
        {
            long j = 0;
            foreach (var element in (IEnumerable)value)
            {
                AddElement(children, element, path?.At(j++), depth);
            }
        }
        else
        {
            children.Add(new Item(value, path, depth));
        }
    }

    private void AddElement(List<Item> children, object? element, PathNode? path, int depth)
    {
        if (Reachable(element) is { } value)
        {
            children.Add(new Item(value, path, depth));
        }
    }

    /// <summary>The live value, unless it is null, absent, dead or a scalar: none of those is an object to recurse into.</summary>
    private object? Reachable(object? v) => IsPlain(v) ? null : _x.Types.Live(v);

    /// <summary>A registered extension stage, with one evaluator per argument.</summary>
    private IEnumerable<Item> Extension(IEnumerable<Item> input, GenericStage g)
    {
        if (!_x.Engine.Stages.TryGetValue(g.Name, out var handler))
        {
            var names = _x.Engine.Stages.Keys.ToList();
            throw new RqlException("unknown-stage", $"no stage is named '{g.Name}'", g.Span,
                names.Count > 0 ? "registered stages: " + string.Join(" ", names) : "the host has registered no extension stages");
        }
        var args = g.Args.Select(a => Argument(_compiler.Compile(a))).ToList();
        var named = g.Named.ToDictionary(kv => kv.Key, kv => Argument(_compiler.Compile(kv.Value)));
        return Handled(handler, input, args, named);

        static IEnumerable<Item> Handled(StageHandler handler, IEnumerable<Item> input, List<ArgEvaluator> args, Dictionary<string, ArgEvaluator> named)
        {
            foreach (var v in handler(input.Select(it => it.Value), args, named))
            {
                yield return new Item(v, null, 0);
            }
        }
    }

    /// <summary>An argument evaluator: the expression with the given item as <c>$</c>.</summary>
    private ArgEvaluator Argument(Eval eval) => item =>
    {
        _x.Current = item;
        return eval(_x);
    };
}
