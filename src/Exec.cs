using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Rql.Execution;

/// <summary>One plain-member read site: how often the name resolved on an item and how often it missed.</summary>
internal sealed class MemberSite
{
    public MemberSite(string name, TextSpan? span) { Name = name; Span = span; }
    public string Name { get; }
    public TextSpan? Span { get; }
    public long Hits, Misses;
    public string[]? RowColumns;
    public bool GroupRows;
    public bool Bare;
    /// <summary>Whether the read sits under a null-guarded access such as <c>a?.b</c>.</summary>
    public bool Guarded;
    /// <summary>The runtime type a query read this name on and what it resolved to there.</summary>
    public Type? CachedType;
    public MemberAccessor? CachedMember;
    public readonly HashSet<TypeInfo> MissTypes = new();
}

/// <summary>One <c>is</c> test site and how often it was evaluated and how often it held.</summary>
internal sealed class IsSite
{
    public IsSite(string typeName, TextSpan? span) { TypeName = typeName; Span = span; }
    public string TypeName { get; }
    public TextSpan? Span { get; }
    public long Evaluated, Matched;
    /// <summary>The runtime types seen at this site.</summary>
    public readonly HashSet<TypeInfo> Seen = new();
}

// Runtime state of one query execution. Fields are read on the hot paths of every operator
// (predicates, members, pipes); keep them as plain fields rather than properties (perf).
internal sealed class Exec
{
    private RqlKernel? _kernel;
    /// <summary>
    /// Built on first use, so a query that never needs kernel services does not pay for one.
    /// </summary>
    public RqlKernel Kernel => _kernel ??= new RqlKernel(Types, Engine.Mutations);
    /// <summary>
    /// -1 until the first Enter, so no item is current before the stream starts.
    /// </summary>
    public int CurrentDepth = -1;
    public object? Current;
    /// <summary>Tree-path node for the item behind <see cref="Current"/>. Rendered lazily: the
    /// path text is only built when a diagnostic actually records it.</summary>
    public PathNode? CurrentPath;
    public long Index;
    /// <summary>
    /// Kept as a plain field so operators on the hot path can read and write it without a property
    /// call.
    /// </summary>
    public int KeyProbe;

    /// <summary>Outer scopes of nested pipelines, innermost last.</summary>
    public readonly List<object> Outer = new();

    public RqlEngine Engine { get; }
    public TypeModel Types { get; }
    public QueryOptions Options { get; }
    public QueryPlan Plan { get; }
    /// <summary>Effective budgets: the request, or the engine's default when none is given; visited,
    /// rows, timeout and mutation targets are clamped to the engine's hard ceilings.</summary>
    public int MaxVisited { get; }
    public int MaxRows { get; }
    public int MaxListItems { get; }
    public int MaxDepth { get; }
    public int TimeoutMs { get; }
    public int MaxOutputBytes { get; }
    public int MaxMutationTargets { get; }
    public bool TrackPaths { get; set; }
    public long Visited;
    public long MembersRead;
    /// <summary>Property getters that threw: counted, and the first one recorded.</summary>
    public int GetterErrors;
    public string? FirstGetterError;
    private readonly Stopwatch _sw = Stopwatch.StartNew();

    /// <summary>Total rows when known; otherwise -1.</summary>
    public long Count = -1;
    public readonly List<Diagnostic> Diagnostics = new();
    /// <summary>One entry per cell that could not be read, in order.</summary>
    public readonly List<string> CellErrors = new();
    /// <summary>Resolved <c>is</c> test sites.</summary>
    public readonly List<IsSite> IsSites = new();
    /// <summary>
    /// Keys are compared ordinally, so two refs that differ only in case are cached apart.
    /// </summary>
    public readonly Dictionary<string, object?> RefCache = new(StringComparer.Ordinal);
    private HashSet<string>? _warned;
    /// <summary>Every plain-member read site in the plan.</summary>
    public readonly List<MemberSite> Sites = new();

    public Exec(RqlEngine engine, Budgets budgets, QueryOptions options, QueryPlan plan)
    {
        Engine = engine;
        Types = engine.Types;
        Options = options;
        Plan = plan;
        var d = engine.Defaults;
        // The request wins over the default but never over the hard ceiling: asking for 10^9
        // visited still yields HardMaxVisited.
        MaxVisited = Math.Min(budgets.MaxVisited ?? d.MaxVisited, d.HardMaxVisited);
        MaxRows = Math.Min(budgets.MaxRows ?? d.MaxRows, d.HardMaxRows);
        // List items, depth and output bytes have no hard ceiling here; whatever the request gives
        // is used.
        MaxListItems = budgets.MaxListItems ?? d.MaxListItems;
        MaxDepth = budgets.MaxDepth ?? d.MaxDepth;
        TimeoutMs = Math.Min(budgets.TimeoutMs ?? d.TimeoutMs, d.HardTimeoutMs);
        MaxOutputBytes = budgets.MaxOutputBytes ?? d.MaxOutputBytes;
        // Kept apart from MaxMutationTargets so CheckTargetLimit can tell an omitted limit from
        // one clamped down to the ceiling.
        RequestedMaxTargets = budgets.MaxMutationTargets;
        MaxMutationTargets = Math.Min(budgets.MaxMutationTargets ?? engine.Mutations.MaxTargets, engine.Mutations.HardMaxTargets);
    }

    /// <summary>What the request asked for, if anything: a smaller dry run is the safe way to see
    /// a big change's footprint, so the limit check has to know no limit was <i>given</i>.</summary>
    public int? RequestedMaxTargets { get; }

    /// <summary>The exact argument that sets the target limit, when one is offered: none when the
    /// host names none and budgets are not adjustable.</summary>
    public string? LimitArgument => string.IsNullOrEmpty(Engine.Mutations.LimitArgument)
        ? (BudgetsAdjustable ? "budgets.maxMutationTargets" : null)
        : Engine.Mutations.LimitArgument;

    /// <summary>Reject a request whose stated limit does not fit, before any work. Zero or negative
    /// has no meaning as a limit; above the ceiling cannot be honoured.</summary>
    public void CheckTargetLimit()
    {
        // No limit given means the host default applies and nothing needs checking.
        if (RequestedMaxTargets is not int requested)
        {
            return;
        }
        var ceiling = Engine.Mutations.HardMaxTargets;
        // The range is inclusive at both ends: with a ceiling of 500, both 1 and 500 pass, while 0
        // and 501 are rejected.
        if (requested is >= 1 && requested <= ceiling)
        {
            return;
        }
        var limitName = LimitArgument ?? "the target limit";
        throw new RqlException(
            "invalid-value",
            $"{limitName} must be from 1 to {ceiling} (the host ceiling), got {requested}; nothing was run",
            null,
            $"omit it for the host default of {Engine.Mutations.MaxTargets}, pass at most {ceiling}, or split a larger change into batches "
            + $"(… | first {ceiling} | set …, then … | skip {ceiling} | first {ceiling} | set …)");
    }

    /// <summary>
    /// Sets the per-item state that diagnostics and $index / $path / $depth read; call it before
    /// evaluating anything on the item.
    /// </summary>
    public void Enter(Item it, long index)
    {
        Current = it.Value;
        CurrentPath = it.Path;
        CurrentDepth = it.Depth;
        Index = index;
    }

    public TimeSpan Elapsed => _sw.Elapsed;
    public bool BudgetsAdjustable => Engine.Defaults.BudgetsAdjustable;

    /// <summary>What to tell a caller whose mutation needs more targets than one call allows,
    /// computed from the numbers in hand.</summary>
    public static string MutationLimitHint(string op, int limit, int? matched, string? argument, int ceiling)
    {
        string Batches(int n) =>
            $"split the change into batches of {n}: … | first {n} | {op} …, then … | skip {n} | first {n} | {op} … "
            + $"(repeat plain first {n} instead when the change removes the items from your where)";
        // With no argument to name, or a request that cannot rise above the current limit, only
        // narrowing or batching at the current limit is possible.
        if (argument is null || ceiling <= limit) // the host fixes the ceiling; say so rather than quote a missing argument
        {
            return "narrow the query (where / ref(...)) or " + Batches(limit);
        }
        // Only a known match count can be quoted as a value that fits in one call.
        if (matched is not int size)
        {
            // Matched is unknown: say what to pass without claiming an exact N fits.
            return $"pass {argument} = {ceiling} (the host ceiling) and {Batches(ceiling)}; or narrow the query (where / ref(...))";
        }
        // Reached only when ceiling > limit; size can still exceed the ceiling, because nothing
        // here compares them.
        return $"pass {argument} = {size} (host ceiling {ceiling}) to change all {size} in one all-or-nothing call "
            + $"(a dry run previews it); or narrow the query (where / ref(...))";
    }

    public void Visit()
    {
        // Counted before the check, so the object numbered MaxVisited + 1 is the one that throws.
        Visited++;
        if (Visited > MaxVisited)
        {
            throw new RqlException(
                "budget-exceeded",
                $"visited more than {MaxVisited} objects",
                null,
                "narrow the source (e.g. a specific scene), filter earlier or lower recurse max-depth"
                + (BudgetsAdjustable ? ", or raise budgets.maxVisited" : ""));
        }
        // Reads the clock only once per 1024 visits to keep Visit cheap, so a timeout can
        // overshoot by up to 1023 visits of work.
        if ((Visited & 1023) == 0)
        {
            CheckTime();
        }
    }

    public void CheckTime()
    {
        if (_sw.ElapsedMilliseconds > TimeoutMs)
        {
            throw new RqlException("timeout", $"query exceeded {TimeoutMs} ms", null, "narrow the query" + (BudgetsAdjustable ? " or raise budgets.timeoutMs" : ""));
        }
    }

    public void GetterThrew(string member, Exception ex)
    {
        // Post-increment: only the first failure is kept as text, and every later one just raises
        // the count.
        if (GetterErrors++ == 0)
        {
            FirstGetterError = $"getter '{member}' threw {ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>Record a warning once per (code, message) for the whole query.</summary>
    public void WarnOnce(string code, string message, string? key = null)
    {
        // Created lazily because most queries never warn.
        _warned ??= new HashSet<string>(StringComparer.Ordinal);
        // A caller-given key overrides the message, so warnings whose text varies can still be
        // collapsed; the newline keeps a code and message from running together into another
        // pair's key.
        if (_warned.Add(key ?? code + "\n" + message))
        {
            Diagnostics.Add(Diagnostic.Warning(code, message));
        }
    }
}

/// <summary>
/// A tree-path node: the parent chain plus the point this node added. Paths are built by join
/// on every descent, but almost no item's path is ever read; rendering lazily turns every-item
/// string building into cheap reference linking.
/// </summary>
internal sealed class PathNode
{
    public PathNode(PathNode? parent, string text) { Parent = parent; Text = text; }
    public PathNode? Parent { get; }
    public string Text { get; }

    /// <summary>
    /// Each step links one node to its parent; no text is joined until ToString walks the chain.
    /// </summary>
    public PathNode Member(string name) => new(this, "." + name);
    public PathNode At(long i) => new(this, "[" + i.ToString(CultureInfo.InvariantCulture) + "]");
    /// <summary>
    /// String keys are quoted, with inner quotes escaped; other keys use invariant formatting, so
    /// the output does not depend on culture.
    /// </summary>
    public PathNode Key(object? key) => new(this, "[" + (key is string s ? "\"" + s.Replace("\"", "\\\"") + "\"" : Convert.ToString(key, CultureInfo.InvariantCulture)) + "]");

    public override string ToString()
    {
        var parts = new List<string>();
        // Walks from leaf to root, then reverses the list; each call costs time linear in the
        // depth, so render only when recording.
        for (var n = this; n != null; n = n.Parent)
        {
            parts.Add(n.Text);
        }
        parts.Reverse();
        return string.Concat(parts);
    }
}
