using System;
using System.Collections.Generic;
using System.Linq;

namespace Rql.Execution;

/// <summary>
/// Re-entrant access to RQL's own coercion and comparison, for <see cref="RqlTypeAdapter"/>s
/// (<c>CONFIGURATION.md</c> §Mutation) and built-in operators (C# API §Built-in operations use the exact
/// same conversion and comparison the typed DSL and record literals use — not a simplified reimplementation).
/// </summary>
/// <remarks>
/// **Re-entrant AND reentrancy-guarded.** The same adapter's own hook must not be consulted by the very
/// call it made, while every OTHER adapter and member stays free to participate (CONFIGURATION.md
/// "structured reentrancy"). Depth-bounded as well.
/// </remarks>
public sealed class RqlKernel
{
    public const int MaxDepth = 32;
    /// <summary>The (adapter, type, operation) triples currently being consulted on this thread — coercion
    /// (0), equality (1), ordering (2) are independent questions, so one being in flight must not inhibit
    /// another on the same target (a containment probe under `~` asks equality, not coercion).</summary>
    [ThreadStatic] static Frame[]? _frames;
    [ThreadStatic] static int _active;
    [ThreadStatic] static int _depth;
    private readonly MutationPolicy? _mutations;
    Dictionary<Type, LiteralKind>? _kinds;
    /// <summary>Ambient kernel-call state, handed to every nested coercion started through
    /// <see cref="TryCoerce"/>.</summary>
    [ThreadStatic] internal static object? AmbientOuter;
    [ThreadStatic] internal static bool AmbientProbe;
    internal const int OpCoerce = 0;
    internal const int OpEqual = 1;
    internal const int OpCompare = 2;
    internal RqlKernel(TypeModel types, MutationPolicy? mutations)
    {
        Types = types;
        _mutations = mutations;
    }
    /// <summary>Resolution order per CONFIGURATION.md §Mutation: the policy's <c>LiteralKindOf</c> first, then
    /// each adapter's <c>LiteralKindOf</c> in registration order; else <c>None</c> if the type has any
    /// adapters, else <c>Simple</c> (§Fields-and-properties: plain POCOs/records are populate-existing).</summary>
    internal LiteralKind KindOf(Type type)
    {
        // The cache is only filled when a mutation policy exists, so a policy-less kernel
        // recomputes every time.
        if (_kinds is not null && _kinds.TryGetValue(type, out var cached))
        {
            return cached;
        }
        var info = Types.Info(type);
        // A non-null policy answer skips every adapter, even when adapters are registered for the
        // type.
        var k = _mutations?.LiteralKindOf?.Invoke(type);
        if (k is null)
        {
            foreach (var a in info.LiteralAdapters)
            {
                if ((k = a.LiteralKindOf(type)) is not null)
                {
                    break;
                }
            }
        }
        // With no policy or adapter answer, a type with any identity or liveness adapter becomes
        // None; a type with neither becomes Simple.
        var kind = k ?? (info.IdentityAdapters.Length == 0 && info.LivenessAdapters.Length == 0 ? LiteralKind.Simple : LiteralKind.None);
        if (_mutations?.CanConstructFromLiteral?.Invoke(type) is bool canConstruct)
        {
            // An explicit policy answer overrides the kind: false forces None, true lifts None to
            // Simple and otherwise keeps the resolved kind (Mutable stays Mutable).
            kind = !canConstruct ? LiteralKind.None : kind == LiteralKind.None ? LiteralKind.Simple : kind;
        }
        if (_mutations is not null) // a policy-less engine's answers must not poison one that registered mutations
        {
            (_kinds ??= [])[type] = kind;
        }
        return kind;
    }
    internal bool HasFactory(Type type) =>
        _mutations?.CreateForLiteral is not null || Types.Info(type).FactoryAdapters.Length > 0;
    /// <summary>First non-null wins, registration order (<c>CreateForLiteral(Type, object?)</c>).</summary>
    internal object? Create(Type type, object? outer)
    {
        // A policy factory returning null falls through to the adapters; only a non-null result
        // stops the search.
        var v = _mutations?.CreateForLiteral?.Invoke(type, outer);
        if (v is null)
        {
            foreach (var a in Types.Info(type).FactoryAdapters)
            {
                if ((v = a.CreateForLiteral(type, outer)) is not null)
                {
                    break;
                }
            }
        }
        return v;
    }
    /// <summary>Advice for a type that declared mutation without supplying a constructible kind
    /// (CONFIGURATION.md §Mutation: `LiteralRefusalHint` is shared by kind and factory refusals alike).</summary>
    internal string RefusalAdvice(Type type)
    {
        var hint = _mutations?.LiteralRefusalHint?.Invoke(type);
        // An empty hint counts as absent, so callers always get non-empty advice text.
        return hint is { Length: > 0 } ? hint : "pass an existing one (e.g. ref(\"…\"))";
    }
    public TypeModel Types { get; }
    /// <summary>Installed write-permission rule, or null when unset (permissive).</summary>
    internal Func<Type, MemberAccessor, bool>? WritePolicy => _mutations?.CanWrite;
    internal Func<Type, string, object?>? TextCoercion => _mutations?.CoerceText;

    /// <summary>Coerce a runtime-valued RQL value (literal like `5`/`ref("ops")`, untyped native call arg,
    /// record/mutation literal member, collection target-type round-trip) into `target`. On failure,
    /// returns a specific reason and leaves `result` null. `path`, when given (an already-qualified
    /// text, e.g. `Source/items[3]`), is PREPENDED to the reason — arguments coerce as
    /// `Source/items[3]: cannot convert …` rather than bare `cannot convert …`.</summary>
    public bool TryCoerce(object? value, Type target, out object? result, out string? reason, string? path = null)
    {
        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        // The bound is per thread and shared with Equal and Compare, so nesting any mix of the
        // three counts toward the same 32 levels.
        if (_depth >= MaxDepth)
        {
            result = null;
            reason = Prefix(path, $"values nested deeper than {MaxDepth} levels");
            return false;
        }
        // The decrement in finally keeps the thread's depth balanced even when a nested coercion
        // throws.
        _depth++;
        try
        {
            // Ambient outer object and probe flag are read from thread-static state, so a nested
            // call inherits whatever the enclosing kernel call set on this thread.
            var ok = Coerce.Nested(this, value, target, out result, out var why, AmbientOuter, AmbientProbe);
            reason = ok ? null : Prefix(path, why!);
            return ok;
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>RQL spelling-equality (CONFIGURATION.md §Runtime-value equality): enum-to-enum refusal
    /// (both literals lifted, types differ), scalar coercion, record/produced-type member-wise
    /// no-whitespace-exact, `null` only to `null`. `null` = incomparable by rule (a command result); the
    /// same depth bound as <see cref="TryCoerce"/>.</summary>
    public bool? Equal(object? a, object? b)
    {
        // Unlike TryCoerce, hitting the bound is not an error here: it yields null, the same
        // answer as an incomparable pair.
        if (_depth >= MaxDepth)
        {
            return null;
        }
        _depth++;
        try
        {
            return Compiler.Equal(this, a, b);
        }
        finally
        {
            _depth--;
        }
    }
    /// <summary>Ordering (§Runtime-value ordering): self/none ordered by `RqlSelfIdentity.CompareSelf`;
    /// other declaration-owning types through the declared ordering handler; enum-to-enum refusal;
    /// scalar coercion; `null` from action results. Negative/zero/positive; `null` = incomparable.</summary>
    public int? Compare(object? a, object? b)
    {
        if (_depth >= MaxDepth)
        {
            return null;   // no overflow on a pathologically nested pair
        }
        _depth++;
        try
        {
            return Compiler.Compare(this, a, b);
        }
        finally
        {
            _depth--;
        }
    }
    /// <summary>(adapter, type, op) already in flight on this thread? Then its OWN hook must yield before
    /// running against its own target type again. The triple — not the type alone — so a containment
    /// probe (equality, `~`) and the membership-into-collection conversion (coercion) on the same
    /// (adapter, type) pair never mask each other (C# API §Equality, CONFIGURATION.md structured
    /// reentrancy).</summary>
    internal static bool Enter(RqlTypeAdapter adapter, Type type, int op)
    {
        // Frames start at eight slots and double when full; a frame matching adapter, type and op
        // exactly refuses entry without being pushed.
        var f = _frames ??= new Frame[8];
        for (var i = 0; i < _active; i++)
        {
            // The adapter is matched by reference, so two equal-but-distinct adapter instances
            // never block each other.
            if (ReferenceEquals(f[i].Adapter, adapter) && f[i].Type == type && f[i].Op == op)
            {
                return false;
            }
        }
        if (_active == f.Length)
        {
            // Resizing _frames is safe while f still points at the old array, because the frame is
            // written through _frames afterwards.
            Array.Resize(ref _frames, f.Length * 2);
        }
        _frames![_active++] = new Frame { Adapter = adapter, Type = type, Op = op };
        return true;
    }

    /// <summary>
    /// Exit pops the most recent frame, so every successful Enter must be paired with exactly one
    /// Exit in LIFO order; a false Enter must not be followed by Exit.
    /// </summary>
    internal static void Exit() => _frames![--_active] = default;
    private struct Frame
    {
        public RqlTypeAdapter? Adapter;
        public Type Type;
        public int Op;
    }

    /// <summary>Prepend the caller's already-qualified `path` (e.g. `Source/items[3]`) when given, else
    /// return `why` unchanged.</summary>
    static string Prefix(string? path, string why) => string.IsNullOrEmpty(path) ? why : $"{path}: {why}";
}

/// <summary>Handed to <see cref="IRqlModule.Configure"/> — exactly <c>CONFIGURATION.md</c> §Registration and
/// §Mutation.</summary>
public sealed class RqlModuleContext
{
    internal RqlModuleContext(RqlEngine engine)
    {
        Engine = engine;
    }
    public RqlEngine Engine { get; }
    public RqlModuleContext AddAdapter(RqlTypeAdapter adapter) { Engine.AddAdapter(adapter); return this; }
    public RqlModuleContext ExcludeTypes(Func<Type, bool> excluded) { Engine.ExcludeTypes(excluded); return this; }
    /// <summary>
    /// This calls the static TypeModel, so the setting is not tied to this context's engine.
    /// </summary>
    public RqlModuleContext TreatAsObject(Type type) { TypeModel.TreatAsObject(type); return this; }
    public RqlModuleContext AddSource(string name, Func<object?> getter, string? description = null)
    {
        Engine.AddSource(name, getter, description);
        return this;
    }
    /// <summary>Explicit-type source overload (C# API §Source basics against a nullable root): a gated
    /// root's declared element, not the nullable value it produces.</summary>
    public RqlModuleContext AddSource(string name, Func<object?> getter, string? description, Type declaredType)
    {
        Engine.AddSource(name, getter, description, declaredType);
        return this;
    }
    public RqlModuleContext AddSource<T>(string name, Func<T> getter, string? description = null)
    {
        Engine.AddSource<T>(name, getter, description);
        return this;
    }
    public RqlModuleContext AddFunction(string name, Func<object?[], object?> fn, string? description = null)
    {
        Engine.AddFunction(name, fn, description);
        return this;
    }
    public RqlModuleContext AddGuide(string topic, string markdown)
    {
        Engine.AddGuide(topic, markdown);
        return this;
    }
}

/// <summary>One assembly's <see cref="IRqlModule"/> <see cref="IRqlModule.Configure"/>-result, for startup
/// and plugin-load report lines — outcome, not exception (CONFIGURATION.md registration semantics).</summary>
public sealed class RqlModuleReport
{
    public IReadOnlyList<string> Sources { get; } = [];
    public IReadOnlyList<string> Functions { get; } = [];
    public IReadOnlyList<string> Stages { get; } = [];
    public IReadOnlyList<string> Guides { get; } = [];
    public IReadOnlyList<RqlTypeAdapter> Adapters { get; } = [];
    internal RqlModuleReport(string module, int order, string? error)
    {
        Module = module;
        Order = order;
        Error = error;
    }
    internal RqlModuleReport(string module, int order, string? error, Registrations registered) : this(module, order, error)
    {
        // The report shares the recording's lists rather than copying them; later Note calls on
        // the same Registrations would show up here.
        Sources = registered.Sources;
        Functions = registered.Functions;
        Stages = registered.Stages;
        Guides = registered.Guides;
        Adapters = registered.Adapters;
    }
    public string Module { get; }
    public int Order { get; }
    /// <summary>Null = registered OK; otherwise the constructor/<c>Configure</c> failure's message.</summary>
    public string? Error { get; }
    public bool Ok => Error is null;
    /// <summary>
    /// For example, an ok module prints as "Name (order 5)" and a failed one as "Name: FAILED —
    /// message".
    /// </summary>
    public override string ToString() => Ok ? $"{Module} (order {Order})" : $"{Module}: FAILED — {Error}";
}

/// <summary>What one <see cref="IRqlModule.Configure"/> call registered — recorded for the startup
/// report.</summary>
internal sealed class Registrations
{
    public readonly List<string> Sources = [];
    public readonly List<string> Functions = [];
    public readonly List<string> Stages = [];
    public readonly List<string> Guides = [];
    public readonly List<RqlTypeAdapter> Adapters = [];
    /// <summary>Named members contribute exactly one report entry: a repeat registration merges into it
    /// instead of appearing twice.</summary>
    public static void Note(List<string> list, string name)
    {
        // Contains is a linear scan, which keeps the first-registration order of names at the cost
        // of O(n) per note.
        if (!list.Contains(name))
        {
            list.Add(name);
        }
    }
}

internal static class ModuleDiscovery
{
    /// <summary>All public, concrete, constructible <see cref="IRqlModule"/> types from
    /// <paramref name="assemblies"/> (skipping ones the caller already handled), configured in
    /// `Order` (ties: `FullName`) — CONFIGURATION.md startup discovery §1. Per-module constructor/
    /// <c>Configure</c> failure is reported, not thrown.</summary>
    public static IReadOnlyList<RqlModuleReport> Configure(RqlEngine engine, IEnumerable<System.Reflection.Assembly> assemblies,
        Func<System.Reflection.Assembly, bool>? skipAssembly)
    {
        var reports = new List<RqlModuleReport>();
        var candidates = new List<Type>();
        // Distinct drops an assembly listed twice, so its modules are not configured twice.
        foreach (var asm in assemblies.Distinct())
        {
            if (skipAssembly is not null && skipAssembly(asm))
            {
                continue;
            }
            // Types that fail to load are reported under the assembly's simple name with order 0,
            // and the rest of the assembly is still scanned.
            candidates.AddRange(TypeModel.LoadableTypes(asm, err =>
                reports.Add(new RqlModuleReport(asm.GetName().Name ?? "?", 0, err))));
        }
        return Configure(engine, candidates, reports);
    }

    /// <summary>The discovery pass over any candidate-type sequence (the assembly scan above, or plugins'
    /// already-loaded/just-loaded assembly types): instantiate + <c>Configure</c> each concrete,
    /// public, parameterless <see cref="IRqlModule"/> in `Order` (ties: `FullName`), reporting failures.</summary>
    public static IReadOnlyList<RqlModuleReport> Configure(RqlEngine engine, IEnumerable<Type> candidates,
        List<RqlModuleReport> reports)
    {
        var mods = new List<(IRqlModule Module, string Name, int Order)>();
        foreach (var t in candidates.Distinct())
        {
            // Only public, concrete, closed classes with a public parameterless constructor
            // qualify; anything else is skipped silently, with no report.
            if (!(t.IsClass && !t.IsAbstract && t.IsVisible && !t.ContainsGenericParameters
                && typeof(IRqlModule).IsAssignableFrom(t)
                && t.GetConstructor(Type.EmptyTypes) is not null))
            {
                continue;
            }
            var name = t.FullName ?? t.Name;
            try
            {
                // The instance is created before sorting because Order is read from the instance,
                // not the type.
                var module = (IRqlModule)Activator.CreateInstance(t)!;
                mods.Add((module, name, SafeOrder(module)));
            }
            catch (Exception ex)
            {
                // Reflection wraps constructor exceptions, so the inner exception's message is
                // preferred when present.
                reports.Add(new RqlModuleReport(name, 0, (ex.InnerException ?? ex).Message));
            }
        }
        // Ordinal name comparison makes the tie-break independent of the current culture.
        foreach (var (module, name, order) in mods.OrderBy(m => m.Order).ThenBy(m => m.Name, StringComparer.Ordinal))
        {
            // The previous recording is saved and restored so a Configure call nested inside
            // another module's Configure does not steal or lose the outer recording.
            var prev = engine.Recording;
            var rec = engine.Recording = new Registrations();
            try
            {
                module.Configure(new RqlModuleContext(engine));
                reports.Add(new RqlModuleReport(name, order, null, rec));
            }
            catch (Exception ex)
            {
                // A failing module still reports what it registered before throwing; those
                // registrations stay on the engine.
                reports.Add(new RqlModuleReport(name, order, (ex.InnerException ?? ex).Message, rec));
            }
            finally
            {
                engine.Recording = prev;
            }
        }
        return reports;
    }

    static int SafeOrder(IRqlModule m)
    {
        // A throwing Order getter sorts the module last instead of failing discovery.
        try { return m.Order; } catch { return int.MaxValue; }
    }
}
