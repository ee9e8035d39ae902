namespace Rql.Execution;

/// <summary>The call stage: bind and check every call on every item, then make them in order.</summary>
internal sealed partial class Pipeline
{
    private sealed record PlannedCall(object Target, CallableMethod Method, object?[] Args, MutationRecord Record);

    private QueryResult RunCall(CallStage call, List<Item> targets)
    {
        // A qualified call runs the one source object's method, once per item.
        object? source = null;
        IReadOnlyList<CallableMethod>? sourceMethods = null;
        if (call.Source is not null)
        {
            if (!_x.Engine.Sources.TryGetValue(call.Source, out var reg))
            {
                throw Compiler.UnknownSource(_x.Engine, call.Source, call.Span);
            }
            source = ReadSource(reg, call.Span);
            if (source is null)
            {
                throw new RqlException("invalid-value", $"the source '{call.Source}' is null now, so it has nothing to call", call.Span, "try again once it exists");
            }
            sourceMethods = MethodsNamed(source, call.Method);
            if (sourceMethods.Count == 0)
            {
                var close = MethodHint(source, call.Method);
                throw new RqlException("member-unknown", $"the source '{call.Source}' has no method '{call.Method}'", call.Span,
                    (close.Length > 0 ? close : "it has no methods") + _x.Engine.SourcesWithCallable(call.Method));
            }
        }
        var args = call.Args.Select(_compiler.Compile).ToList();

        var calls = new List<PlannedCall>();
        for (int i = 0; i < targets.Count; i++)
        {
            _x.Enter(targets[i], i);
            var item = targets[i].Value;
            var target = source ?? item;
            var candidates = sourceMethods ?? (item is null ? Array.Empty<CallableMethod>() : MethodsNamed(item, call.Method));
            if (target is null || candidates.Count == 0)
            {
                var close = item is null ? "" : MethodHint(item, call.Method);
                throw new RqlException("member-unknown", $"{V.Describe(item)} has no method '{call.Method}'", call.Span,
                    (close.Length > 0 ? close + "; " : "") + _x.Engine.PerItemCallHint(call.Method) + _x.Engine.SourcesWithCallable(call.Method));
            }
            var given = new object?[args.Count];
            for (int a = 0; a < args.Count; a++)
            {
                given[a] = Present(args[a](_x), $"argument {a + 1} of {call.Method}", call.Args[a].Span);
            }
            // No outer object: an argument is a new value, and a literal given one of the target's type (or object)
            // would fill the target itself while binding, before any check and in a dry run too.
            var (method, bound, why, denied) = Overloads.Resolve(_x.Kernel, candidates, given!, null!);
            if (method is null)
            {
                throw new RqlException(denied ? "permission-denied" : "invalid-value", $"{call.Method} on {Who(target)}: {why}; nothing was called", call.Span,
                    "it takes " + string.Join(" or ", candidates.Select(c => c.Signature)));
            }
            if (method.Validate?.Invoke(target, bound) is { } rejection)
            {
                throw new RqlException("invalid-value", $"{method.Name} on {Who(target)} refused: {rejection}; nothing was called", call.Span,
                    "change the arguments, or leave this item out (where …)");
            }
            calls.Add(new PlannedCall(target, method, bound, new MutationRecord(item, target, null, null, null, method, null, bound)));
        }
        var results = new object?[calls.Count];
        Commit(calls.Select(c => c.Record).ToList(), k =>
        {
            try
            {
                results[k] = calls[k].Method.Invoke(calls[k].Target, calls[k].Args);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A call cannot be taken back: say how many ran, so the caller goes on from there.
                throw new RqlException("call-failed",
                    $"{calls[k].Method.Name} on {Who(calls[k].Target)} threw {ex.GetType().Name}: {ex.Message}; it was call {k + 1} of {calls.Count}, and the {k} call(s) before it ran and stay done",
                    call.Span, k > 0 ? $"do not repeat the calls that ran: fix the cause, then go on with … | skip {k} | call …" : "fix the cause, then repeat the change");
            }
        });

        var rows = new List<object?[]>();
        for (int k = 0; k < calls.Count; k++)
        {
            // An item without a reference (a number from range, a list entry) is named by what the call made.
            var result = results[k];
            rows.Add(new[] { RefCell(calls[k].Record.Item) ?? RefCell(result), calls[k].Method.Name, ResultCell(result) });
        }
        return Receipt(new[] { "$ref", "method", "result" }, rows, "calls");
    }

    /// <summary>The closest methods of the value's type to a name it lacks, else its methods; empty when it has none.</summary>
    private string MethodHint(object value, string name)
        => Suggest.MemberHint(name, _x.Types.Info(value.GetType()).Callable.Select(m => m.Name).Distinct().ToList(), Array.Empty<string>());

    /// <summary>The methods of the value's type with this name, ignoring case.</summary>
    private IReadOnlyList<CallableMethod> MethodsNamed(object value, string name)
        => _x.Types.Info(value.GetType()).Callable.Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>An object a call returns shows as its $ref (and name), whatever the encoder would inline,
    /// so the caller can pass it back.</summary>
    private object? ResultCell(object? result)
    {
        if (RefCell(result) is not { } reference) return result;
        var display = _x.Types.Info(result!.GetType()).DisplayMember;
        object? name = null;
        try { name = display?.Getter(result); } catch (Exception) { }
        return name is string text
            ? new RowValue(new[] { "$ref", "name" }, new object?[] { reference, text })
            : new RowValue(new[] { "$ref" }, new object?[] { reference });
    }
}
