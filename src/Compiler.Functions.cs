/*
 * Compiles call expressions into Eval delegates that run later against an Exec. CompileCall
 * resolves a name in a fixed order: a host function registered under the whole dotted name, then a
 * built-in function when there is no receiver, then a vector method whose receiver becomes the
 * first argument, then a list method, and otherwise an unknown-function exception with
 * suggestions. Arity is checked at compile time and thrown. At run time most type problems come
 * back as RqlError values that later calls pass through, though range() and help() throw. List
 * methods compile their argument as a per-element expression and evaluate it with each element as
 * the current item.
 */
namespace Rql.Execution;

/// <summary>Calls: host functions, the built-in functions, vector methods and list methods.</summary>
internal sealed partial class Compiler
{
    /// <summary>The built-in functions and how many arguments each takes.</summary>
    private static readonly Dictionary<string, (int Min, int Max)> Builtins = new(StringComparer.Ordinal)
    {
        ["len"] = (1, 1), ["has"] = (1, 1), ["if"] = (3, 3), ["floor"] = (1, 1),
        ["sin"] = (1, 1), ["cos"] = (1, 1), ["tan"] = (1, 1), ["asin"] = (1, 1), ["acos"] = (1, 1), ["atan"] = (1, 1),
        ["atan2"] = (2, 2), ["pi"] = (0, 0), ["deg"] = (1, 1), ["rad"] = (1, 1),
        ["length"] = (1, 1), ["magnitude"] = (1, 1), ["normalize"] = (1, 1), ["distance"] = (2, 2), ["dot"] = (2, 2), ["lerp"] = (3, 3),
        ["range"] = (2, 3), ["ref"] = (1, 1), ["help"] = (0, 1),
    };

    /// <summary>
    /// All six names are also Builtins keys, and the method form reads their arity from there, so a
    /// name must stay in both sets.
    /// </summary>
    private static readonly HashSet<string> VectorNames = new(StringComparer.Ordinal) { "length", "magnitude", "normalize", "distance", "dot", "lerp" };
    /// <summary>
    /// These names exist only as methods and none is a built-in, so a bare avg(xs) is an unknown
    /// function.
    /// </summary>
    private static readonly HashSet<string> ListMethods = new(StringComparer.Ordinal) { "avg", "sum", "min", "max", "count", "first", "any", "all" };

    private Eval CompileCall(CallExpr c)
    {
        // A registered dotted name is the host's function wherever it stands, before members and sources.
        var dotted = DottedName(c);
        // A dotted match wins even over a source, e.g. a host function registered as "units.count"
        // shadows units.count().
        if (dotted is not null && _x.Engine.Functions.TryGetValue(dotted, out var fn)) return HostCall(dotted, fn, c);
        // A call with no receiver never reaches the method checks, so a bare count() is reported
        // as an unknown function.
        if (c.On is null) return CompileFunction(c);
        if (VectorNames.Contains(c.Name))
        {
            // The receiver takes one argument slot: distance is (2, 2), so v.distance(w) takes
            // exactly one argument, and a.lerp(b, t) takes two.
            CheckArity(c, c.Name, Builtins[c.Name].Min - 1, Builtins[c.Name].Max - 1);
            // The receiver is the vector, the first of the function form's arguments.
            var args = c.Args.Prepend(c.On).Select(Compile).ToArray();
            var name = c.Name;
            return x => VectorCall(x, name, Values(x, args))!;
        }
        // The method name alone decides this branch; whether the receiver really is a list is
        // checked only at run time.
        if (ListMethods.Contains(c.Name)) return CompileListMethod(c);
        throw UnknownCall(c, dotted);
    }

    /// <summary>The whole dotted name of a call whose receiver is a plain run of names, else null.</summary>
    private static string? DottedName(CallExpr c)
    {
        // With no receiver the dotted name is the plain name, so a host function registered as
        // e.g. "len" overrides the built-in.
        if (c.On is null) return c.Name;
        // Only unguarded name or member segments qualify, e.g. a.b.fn(1) gives "a.b.fn"; any other
        // receiver gives null.
        if (c.On is PathExpr { On: null } p && p.Segments.All(s => s.Kind is SegmentKind.Name or SegmentKind.Member && !s.Guarded))
            return string.Join(".", p.Segments.Select(s => s.Name)) + "." + c.Name;
        return null;
    }

    /// <summary>
    /// Unlike the built-ins, a host function gets its argument values unfiltered, RqlError and
    /// absent values included.
    /// </summary>
    private Eval HostCall(string name, Func<object[], object> fn, CallExpr c)
    {
        var args = c.Args.Select(Compile).ToArray();
        return x =>
        {
            var vals = Values(x, args);
            try { return fn(vals); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A throwing host function yields a call-failed error value rather than aborting
                // the query; OutOfMemoryException still propagates.
                return new RqlError("call-failed", $"{name}() threw {ex.GetType().Name}: {ex.Message}");
            }
        };
    }

    private Eval CompileFunction(CallExpr c)
    {
        // An unknown bare name fails at compile time, before any data is read.
        if (!Builtins.TryGetValue(c.Name, out var arity)) throw UnknownCall(c, c.Name);
        CheckArity(c, c.Name, arity.Min, arity.Max);
        var a = c.Args;
        switch (c.Name)
        {
            case "if":
                // if(c, a, b) is rewritten to the ?: operator, keeping the call's span so that
                // errors point at the call.
                return Compile(new OpExpr("?:", a) { Span = c.Span });
            case "has":
            {
                var v = Compile(a[0]);
                // An RqlError counts as absent, as Coerce also treats it, so has() is false for an
                // error as well as for null.
                return x => V.Bool(v(x) is { } val && !V.IsAbsent(val));
            }
            case "pi":
                return _ => Math.PI;
            case "help":
                return CompileHelp(c);
        }
        var args = a.Select(Compile).ToArray();
        var name = c.Name;
        var span = c.Span;
        // Every argument is evaluated, left to right, before Call decides anything.
        return x => Call(x, name, Values(x, args), span)!;
    }

    /// <summary>The arguments' values, in order.</summary>
    private static object[] Values(Exec x, Eval[] args)
    {
        var vals = new object[args.Length];
        for (int i = 0; i < args.Length; i++) vals[i] = args[i](x);
        return vals;
    }

    private static void CheckArity(CallExpr c, string name, int min, int max)
    {
        int n = c.Args.Count;
        if (n >= min && n <= max) return;
        string expects = min == max ? min.ToString() : $"{min} to {max}";
        throw new RqlException("invalid-value", $"{name}() takes {expects} argument(s), got {n}", c.Span,
            VectorNames.Contains(name) ? "e.g. " + Vectors.Example(name, c.On is not null) : null);
    }

    private static object? Call(Exec x, string name, object[] vals, TextSpan span)
    {
        // range is handled before the error pass-through below, so its bad arguments throw instead
        // of returning an error value.
        if (name == "range") return Range(x, vals, span);
        // The first RqlError argument is returned unchanged, so an error travels outward through
        // nested calls.
        foreach (var v in vals)
            if (v is RqlError) return v;
        if (VectorNames.Contains(name)) return VectorCall(x, name, vals);
        if (name == "ref")
        {
            if (vals[0] is not string text) return new RqlError("invalid-ref", "ref() takes a $ref as text, e.g. ref(\"Type#id\"); got " + What(vals[0]));
            // An unresolved ref becomes an invalid-ref error carrying the engine's hint.
            return x.Engine.ResolveRef(text, out _, x) ?? new RqlError("invalid-ref", x.Engine.RefHint(text));
        }
        var arg = vals[0];
        if (name == "len")
        {
            // len(null) is null, and an absent value passes through unchanged.
            if (arg is null || V.IsAbsent(arg)) return arg;
            var info = x.Types.Info(arg.GetType());
            return V.IsString(arg) || info.IsList || info.IsMap ? V.Count(arg)
                : new RqlError("type-mismatch", "len() takes text, a list or a map, got " + What(arg) + "; for a vector's length use length(v)");
        }
        for (int i = 0; i < vals.Length; i++)
        {
            // Null or absent in any position is returned before the number check, e.g. atan2(1,
            // null) is null.
            if (vals[i] is null || V.IsAbsent(vals[i])) return vals[i];
            if (!V.IsNumber(vals[i])) return new RqlError("type-mismatch", $"{name}() takes numbers, got {What(vals[i])}");
        }
        // d is the first argument; only atan2 reads a second one.
        V.TryNumber(arg, out var d);
        // The names that get this far are floor, the six trigonometric ones, atan2, deg and rad,
        // so the default arm is rad: rad(180) is pi and deg(pi()) is 180.
        return name switch
        {
            "floor" => Math.Floor(d),
            "sin" => Trig(Math.Sin(d)),
            "cos" => Trig(Math.Cos(d)),
            "tan" => Trig(Math.Tan(d)),
            "asin" => Trig(Math.Asin(d)),
            "acos" => Trig(Math.Acos(d)),
            "atan" => Trig(Math.Atan(d)),
            "atan2" => Trig(Math.Atan2(d, V.TryNumber(vals[1], out var x2) ? x2 : 0)),
            "deg" => d * 180 / Math.PI,
            _ => d * Math.PI / 180,
        };
    }

    /// <summary>Trigonometric results are rounded to 12 decimal places, so sin(pi()) is 0 (and never -0).</summary>
    private static double Trig(double v) => Math.Round(v, 12) + 0.0;

    /// <summary>
    /// Only the first argument, the vector, passes through when absent; the other arguments go to
    /// Vectors.Apply as they are.
    /// </summary>
    private static object? VectorCall(Exec x, string name, object[] vals)
    {
        // An absent or error vector passes through, as for the other operators.
        if (vals[0] is { } first && V.IsAbsent(first)) return first;
        return Vectors.Apply(x.Types, name, vals);
    }

    /// <summary><c>range(start, end[, step])</c>: the whole numbers from start up to (not including) end.</summary>
    private static object Range(Exec x, object[] vals, TextSpan span)
    {
        const string hint = "range(start, end[, step]) takes whole numbers, e.g. range(0, 10) or range(10, 0, -2)";
        // The defaults fill missing arguments, so range(a, b) steps by 1.
        var n = new long[] { 0, 0, 1 };
        for (int i = 0; i < vals.Length; i++)
        {
            // Capping magnitudes at a quarter of long.MaxValue keeps the count arithmetic below
            // from overflowing.
            if (!V.TryNumber(vals[i], out var d) || d != Math.Floor(d) || Math.Abs(d) > long.MaxValue / 4)
                throw new RqlException("invalid-value", "range() takes whole numbers, got " + What(vals[i]), span, hint);
            n[i] = (long)d;
        }
        long start = n[0], end = n[1], step = n[2];
        if (step == 0) throw new RqlException("invalid-value", "range() step must not be 0", span, hint);
        // Ceiling division: range(0, 10, 3) gives (10 + 3 - 1) / 3 = 4 items (0, 3, 6, 9);
        // range(10, 0, -2) gives (10 + 2 - 1) / 2 = 5 items (10 down to 2).
        long count = step > 0 ? (end - start + step - 1) / step : (start - end - step - 1) / -step;
        // A step pointing away from end gives zero or a negative count, e.g. range(5, 2) gives -3,
        // so the list is empty.
        if (count <= 0) return new List<object?>();
        if (count > Array.MaxLength) throw new RqlException("invalid-value", $"range() would make {count} numbers", span, hint);
        var list = new List<object?>();
        for (long i = 0, v = start; i < count; i++, v += step)
        {
            // The list is built before any item streams, so the time budget is checked here, before a huge
            // range runs the process out of memory.
            if ((i & 0xFFFF) == 0xFFFF) x.CheckTime();
            // Values within int range are stored as int and larger ones as long, so range(0, 3)
            // yields ints.
            list.Add(v is >= int.MinValue and <= int.MaxValue ? (object)(int)v : v);
        }
        return list;
    }

    private Eval CompileHelp(CallExpr c)
    {
        // help() with no argument lists the rules, the host functions and the guide topics.
        if (c.Args.Count == 0) return x => HelpLines(x.Engine);
        var topic = Compile(c.Args[0]);
        return x =>
        {
            var given = topic(x);
            var t = given as string;
            var guides = x.Engine.Guides;
            var guide = guides.FirstOrDefault(g => g.Key == t);
            // The topic must equal a guide key exactly; a topic that is not text becomes null and
            // matches no key.
            if (guide.Key is null)
            {
                throw new RqlException("invalid-value", $"no help topic {(t is null ? What(given) : "'" + t + "'")}", c.Span,
                    guides.Count == 0 ? "no guide topics are registered; help() gives the rules" : "topics: " + string.Join(", ", guides.Select(g => g.Key)));
            }
            return Lines(guide.Value);
        };
    }

    /// <summary>help(): the language rules, then one line per host function, then the guide topics.</summary>
    private static List<object?> HelpLines(RqlEngine engine)
    {
        // Host functions are listed in ordinal order, each with its description when one is
        // registered.
        var lines = Lines(RqlLanguageGuide.Rules);
        foreach (var name in engine.Functions.Keys.OrderBy(k => k, StringComparer.Ordinal))
            lines.Add(engine.FunctionDescriptions.TryGetValue(name, out var d) ? $"{name}(…) — {d}" : $"{name}(…)");
        foreach (var g in engine.Guides) lines.Add($"help(\"{g.Key}\") — guide");
        return lines;
    }

    /// <summary>
    /// Splits on newlines, strips a trailing carriage return and drops blank lines, e.g.
    /// "a\r\n\r\nb" gives ["a", "b"].
    /// </summary>
    private static List<object?> Lines(string text) =>
        text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).Select(l => (object?)l).ToList();

    private Eval CompileListMethod(CallExpr c)
    {
        CheckArity(c, c.Name, 0, 1);
        var on = Compile(c.On!);
        Eval? each = null;
        var arg = c.Args.Count == 1 ? c.Args[0] : null;
        if (arg is not null)
        {
            // The counter is raised only while the per-element argument compiles, and finally
            // lowers it again even when compiling throws.
            _elementScope++;
            try { each = Compile(arg); }
            finally { _elementScope--; }
        }
        var name = c.Name;
        return x => ListMethod(x, name, on(x), each, arg)!;
    }

    /// <summary>Evaluate a per-element expression with the element as <c>$</c>, then restore the outer item.</summary>
    private static object? Each(Exec x, object? element, Eval f)
    {
        // Saving and restoring Current lets nested list methods each see their own element, and
        // the outer item returns even on an exception.
        var saved = x.Current;
        x.Current = element;
        try { return f(x); }
        finally { x.Current = saved; }
    }

    private static object? ListMethod(Exec x, string name, object? list, Eval? each, Expr? arg)
    {
        // A null or absent receiver passes through as the result.
        if (list is null || V.IsAbsent(list)) return list;
        var info = x.Types.Info(list.GetType());
        if (!(info.IsList || info.IsMap))
            return new RqlError("type-mismatch", $"{name}() is a list method, got {What(list)}");
        var items = V.Enumerate(list);
        // Without an argument every element holds, so xs.any() is true for any non-empty list;
        // with one, Truth judges the per-element result.
        bool Holds(object? e) => each is null || Truth(Each(x, e, each), arg!);
        switch (name)
        {
            case "count":
                return each is null ? V.Count(list) : items.Count(Holds);
            case "first":
                foreach (var e in items)
                    if (Holds(e)) return e;
                // first() with no matching element gives null.
                return null;
            case "any":
                return V.Bool(items.Any(Holds));
            case "all":
                return V.Bool(items.All(Holds));
        }
        // For the methods below the argument is a projection rather than a test: each element is
        // replaced by the argument's value for it.
        var values = each is null ? items : items.Select(e => Each(x, e, each));
        if (name is "sum" or "avg")
        {
            // Null and absent values are skipped and the first error is returned, e.g. [2, null,
            // 4] sums to 6 and averages 3; an empty list sums to 0 and averages null.
            double sum = 0;
            int n = 0;
            foreach (var v in values)
            {
                if (v is RqlError) return v;
                if (v is null || V.IsAbsent(v)) continue;
                if (!V.TryNumber(v, out var d)) return new RqlError("type-mismatch", $"{name}() takes numbers, got {What(v)}");
                sum += d;
                n++;
            }
            return name == "sum" ? sum : n == 0 ? null : sum / n;
        }
        // min and max skip null and absent values, start from the first value that is left and
        // keep the earlier value on ties; an empty list gives null.
        object? best = null;
        foreach (var v in values)
        {
            if (v is RqlError) return v;
            if (v is null || V.IsAbsent(v)) continue;
            if (best is null)
            {
                best = v;
                continue;
            }
            // Kernel.Compare returns null for values it cannot order, and that becomes a
            // type-mismatch error.
            if (x.Kernel.Compare(v, best) is not int c) return new RqlError("type-mismatch", $"{name}() cannot order {What(v)} against {What(best)}");
            if (name == "min" ? c < 0 : c > 0) best = v;
        }
        return best;
    }

    /// <summary>
    /// Reports "no function" when there is no receiver, or when the receiver is a plain run of
    /// names whose first segment matches no source; otherwise reports "no method". The hint lists
    /// the candidates and suggests a near name.
    /// </summary>
    private RqlException UnknownCall(CallExpr c, string? dotted)
    {
        // A call on a run of names that is no source reads as a host function the host did not register.
        bool function = c.On is null
            || (dotted is not null && c.On is PathExpr { On: null } p && p.Segments[0].Kind == SegmentKind.Name && MatchSource(_x.Engine, p.Segments, out _) is null);
        var hosts = _x.Engine.Functions.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        var name = function ? dotted ?? c.Name : c.Name;
        // For a method the dotted name is also checked against host functions, so a misspelt
        // a.b.fn(…) still gets a suggestion.
        var hint = function
            ? "functions: " + string.Join(" ", Builtins.Keys) + (hosts.Count > 0 ? "; host functions: " + string.Join(" ", hosts) : "")
                + Suggest.TypeNameHint(name, Builtins.Keys.Concat(hosts).ToList())
            // A method may also be a misspelt host function written on a namespace: a.b.fn(…).
            : "methods: " + string.Join(" ", ListMethods) + " (lists), " + string.Join(" ", VectorNames) + " (vectors)"
                + Suggest.TypeNameHint(name, VectorNames.Concat(ListMethods).ToList()) + (dotted is null ? "" : Suggest.TypeNameHint(dotted, hosts));
        return new RqlException("unknown-function", function ? $"no function '{name}'" : $"no method '{name}'", c.Span, hint);
    }
}
