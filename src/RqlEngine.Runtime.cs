using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Rql.Ast;
using Rql.Parsing;

namespace Rql.Execution;

/// <summary>The query-running surface of <see cref="RqlEngine"/>: parse, execute,
/// evaluate live, present, references, and type description.</summary>
public sealed partial class RqlEngine
{
    private long _nextHandle;

    // Cached member-name vocabulary and reachable-type set over the current
    // sources; invalidated when the source set changes.
    private HashSet<string> _knownMembers;
    private int _knownVersion;

    private List<Type> _knownTypes;

    public QueryResult Execute(string text, Budgets budgets = null, QueryOptions options = null)
    {
        // Several statements, run in sequence with variables (see RqlScript).
        IReadOnlyList<RqlStatement> stmts = RqlParser.SplitStatements(text);
        // Each statement of a script re-enters the plan overload, so budgets and options apply per
        // statement, not to the whole script.
        if (stmts.Count > 1) return RqlScript.Run(stmts, options, plan => Execute(plan, budgets, options));
        // Keep only this statement (earlier separators blanked) so positions refer to the whole text.
        TextSpan sp = stmts[0].Span;
        if (sp.Start > 0 || sp.End < text.Length)
        {
            // Text before the statement keeps its length with ';' turned into spaces, so
            // diagnostic offsets still index the caller's original text; text after the statement
            // is dropped.
            text = text.Substring(0, sp.Start).Replace(';', ' ') + text.Substring(sp.Start, sp.End - sp.Start);
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        QueryPlan plan;
        try { plan = RqlParser.Parse(text); }
        catch (RqlException ex)
        {
            QueryResult bad = QueryResult.Fail(new[] { ex.ToDiagnostic() });
            // Parse failures get timing too, so callers always see an elapsed time.
            bad.Stats.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return bad;
        }
        QueryResult result = Execute(plan, budgets, options);
        result.Stats.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return result;
    }

    /// <summary>Run an already-parsed plan. Useful when callers want to validate or cost a plan ahead.</summary>
    public QueryResult Execute(QueryPlan plan, Budgets budgets = null, QueryOptions options = null)
    {
        var x = new Exec(this, budgets ?? new Budgets(), options ?? new QueryOptions(), plan);
        QueryResult result;
        try
        {
            result = new Pipeline(x).Run();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = QueryResult.Fail(new[] { Diagnostic.Error("internal-error", ex.GetType().Name + ": " + ex.Message,
                "this is an RQL runtime bug (or a host type adapter threw); please report the query") });
        }
        // Counters are copied even after a failure, so partial work is still reported.
        result.Stats.Visited = x.Visited;
        result.Stats.MembersRead = x.MembersRead;
        result.Stats.ElapsedMs = x.Elapsed.TotalMilliseconds;
        return result;
    }

    // --- live runtime values (for in-process consumers like watch conditions) -

    /// <summary>
    /// Run a query and return the LIVE items — the actual objects, no encoding.
    /// Use this when the caller needs the real values (a bool, a number, an
    /// object) rather than their declarative projection; <see cref="Execute(string, Budgets, QueryOptions)"/>
    /// is for reporting and for remote callers, where the JSON form is what
    /// travels. Stages run as usual; items are not encoded.
    /// </summary>
    public IReadOnlyList<object> EvaluateLive(string text, out IReadOnlyList<Diagnostic> diagnostics,
        Budgets budgets = null)
    {
        QueryPlan plan;
        try { plan = RqlParser.Parse(text); }
        catch (RqlException ex)
        {
            diagnostics = new[] { ex.ToDiagnostic() };
            return Array.Empty<object>();
        }
        var x = new Exec(this, budgets ?? new Budgets(), new QueryOptions(), plan);
        var pipeline = new Pipeline(x);
        List<Diagnostic> diags;
        // Rows are capped at the budget's MaxRows; diagnostics come back alongside the items
        // instead of as a failed result.
        List<object> data = pipeline.LiveItems(x.MaxRows, out diags);
        diagnostics = diags;
        return data;
    }

    /// <summary>
    /// Evaluate a single value expression to a LIVE object of <paramref name="target"/>:
    /// returns false with a message when the value cannot be produced
    /// or cannot coerce to the target type.
    /// </summary>
    public bool TryEvaluateValue(string text, Type target, out object value, out string error)
    {
        value = null;
        error = null;
        Expr expr;
        try { expr = RqlParser.ParseValue(text); }
        catch (RqlException ex) { error = ex.Message; return false; }
        // Lets a caller pass red rather than "red" for a string value, including inside {…} and
        // […] literals.
        expr = BareWordsAsText(expr);
        var x = new Exec(this, new Budgets(), new QueryOptions(),
            new QueryPlan(expr, Array.Empty<Stage>(), "0.1"));
        object result;
        try { result = new Compiler(x).Compile(expr)(x); }
        catch (RqlException ex) { error = ex.Message; return false; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        // Runtime errors come back as RqlError values rather than exceptions, so they are checked
        // here, preferring the detail over the code.
        if (result is RqlError fail) { error = fail.Detail ?? fail.Code; return false; }
        // Missing and Unknown cannot coerce to a target, so both report as a missing value.
        if (result is Missing or Unknown)
        {
            error = "the value is missing"; return false;
        }
        return Coerce.TryTo(x.Kernel, result, target, out value, out error);
    }

    // A bare identifier means its own text: a single bare word travels as a
    // string instead of being read as a member path, also inside object and
    // list literals.
    private static Expr BareWordsAsText(Expr e)
    {
        switch (e)
        {
            // Only an unrooted one-segment name counts; a.b or x[0] stays a path and is read as
            // usual.
            case PathExpr { On: null, Segments.Count: 1 } p when p.Segments[0].Kind == SegmentKind.Name:
                return new LitExpr(p.Segments[0].Name);
            case ObjectExpr o:
                return new ObjectExpr(o.Entries.Select(kv => new KeyValuePair<string, Expr>(kv.Key, BareWordsAsText(kv.Value))).ToList());
            case ListExpr l:
                return new ListExpr(l.Items.Select(BareWordsAsText).ToList());
            default: return e;
        }
    }

    /// <summary>Render ANY value in the declarative form only a stage's output gets:
    /// lists via <see cref="Encoder.Items"/>, scalars and null
    /// as a value result, and everything else as a single node. For callers that
    /// hold a value rather than a plan, like assertion baselines.</summary>
    public QueryResult Present(object value, int expand = 3)
    {
        // A throwaway execution context exists only so the encoder has budgets and a type model to
        // read through.
        var x = new Exec(this, new Budgets(), new QueryOptions(), new QueryPlan(new LitExpr(null), Array.Empty<Stage>(), "0.1"));
        var encoder = new Encoder(x, expand);
        TypeInfo info = value == null ? null : Types.Info(value.GetType());
        // Null must be checked before info, which is null for a null value.
        if (value == null || info.Kind == TypeKind.Scalar || info.Kind == TypeKind.Enum)
        {
            return new QueryResult
            {
                Ok = true,
                Kind = ResultKind.Value,
                HasValue = true,
                Value = encoder.Encode(value, 0)
            };
        }
        if (info.Kind == TypeKind.List && value is IEnumerable enumerable)
        {
            var items = new List<object>();
            foreach (object it in enumerable) items.Add(it);
            QueryResult list = encoder.Items(items);
            // Keeps a Total already set by the encoder, so the count of items is used only when
            // none was given.
            if (list.Total == null) list.Total = items.Count;
            return list;
        }
        return encoder.Items(new List<object> { value });
    }

    // --- Refs ------------------------------------------------------------

    public string RefOf(object o)
    {
        TypeInfo info = Types.Info(o.GetType());
        // Adapters win over the Id member; a stable id gives Type#id, otherwise a per-engine
        // handle gives Type@n, which lasts only while this engine and the object live.
        string stable = StableIdOf(o, info);
        if (stable != null)
        {
            return info.ShortName + "#" + stable;
        }
        return info.ShortName + "@" + HandleOf(o).ToString(CultureInfo.InvariantCulture);
    }

    private static string StableIdOf(object o, TypeInfo info)
    {
        foreach (RqlTypeAdapter adapter in info.IdentityAdapters)
        {
            string id = adapter.StableId(o);
            if (id != null)
            {
                return id;
            }
        }
        if (info.IdMember == null)
        {
            return null;
        }
        object raw;
        try
        {
            raw = info.IdMember.Getter(o);
        }
        catch
        {
            raw = null;
        }
        return raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
    }

    internal bool Alive(object o)
    {
        return Types.IsAlive(o);
    }

    private long HandleOf(object o)
    {
        // The lock covers both tables and the counter so one object never receives two handles.
        lock (_handleTargets)
        {
            if (_handles.TryGetValue(o, out object h))
            {
                return (long)h;
            }
            long id = ++_nextHandle;
            _handles.Add(o, id);
            _handleTargets[id] = new WeakReference(o);
            // Periodically drop expired weak handles.
            if ((id & 0xFFF) == 0)
            {
                foreach (long dead in _handleTargets.Where(kv => !kv.Value.IsAlive).Select(kv => kv.Key).ToList())
                    _handleTargets.Remove(dead);
            }
            return id;
        }
    }

    // --- Schema describe (global vocabulary) -----------------------------

    public List<System.Text.Json.Nodes.JsonObject> DescribeTypes()
    {
        var roots = new List<Type>();
        foreach (SourceRegistration s in _sources.Values)
        {
            object raw;
            // A throwing source is left out of the description instead of failing it.
            try { raw = s.Getter(); }
            catch { continue; }
            if (raw != null) roots.Add(raw.GetType());
        }
        // At most 200 reachable types are described.
        return Describe.Reachable(Types, roots, 200).Select(t => Describe.TypeDescriptor(Types, t, Mutations.Enabled)).ToList();
    }

    // --- Source hints ----------------------------------------------------

    /// <summary>How <c>find</c> searches: a short text naming the command to
    /// run (e.g. <c>find Player by Name</c> for a remote caller). Unset falls
    /// back to a <c>where Name == "…"</c> hint.</summary>
    public string FindHint { get; set; }

    /// <summary>The host's schema tool, named in hints for a remote caller
    /// (e.g. <c>rql_schema</c>). Unset falls back to "the schema tool".</summary>
    public string SchemaHint { get; set; }

    internal string SchemaTool => string.IsNullOrEmpty(SchemaHint) ? "the schema tool" : SchemaHint;

    /// <summary>The host's mutation tool, named in hints for a remote caller
    /// (e.g. <c>rql_mutate</c>). Unset falls back to "the mutation tool".</summary>
    public string MutateHint { get; set; }

    internal string MutateTool => string.IsNullOrEmpty(MutateHint) ? "the mutation tool" : MutateHint;

    /// <summary>An optional host check of whether a name is a known member.</summary>
    public Func<string, bool> IsKnownMember { get; set; }

    // --- source-qualified calls ------------------------------------------

    /// <summary>A source to qualify in hints (<c>&lt;source&gt;.method($…)</c>):
    /// the first source.</summary>
    internal string ExampleSource => _sources.Keys.FirstOrDefault();

    /// <summary>The sources the method works on, as the
    /// suffix rejections append; empty when none. Shares its lookup with
    /// <see cref="PerItemCallHint"/>.</summary>
    internal string SourcesWithCallable(string method)
    {
        var names = SourceNamesWithCallable(method);
        if (names.Count == 0) return "";
        return names.Count == 1
            ? "; the source '" + names[0] + "' has " + method + ": " + names[0] + " | call " + method + "(…) calls it once, "
                + PerItemForm(names[0], method) + " once per item"
            : "; sources with " + method + ": " + string.Join(", ", names) + " (e.g. " + names[0] + " | call " + method + "(…) once, "
                + PerItemForm(names[0], method) + " once per item)";
    }

    private static string PerItemForm(string source, string method) => "… | call " + source + "." + method + "(… $ …)";

    private List<string> SourceNamesWithCallable(string method)
    {
        var names = new List<string>();
        foreach (SourceRegistration s in _sources.Values)
        {
            object v;
            try { v = Types.Live(s.Getter()); }
            catch { continue; }
            if (v == null) continue;
            TypeInfo info = Types.Info(v.GetType());
            // Lists and maps are skipped, since their items carry the method, not the collection;
            // names compare case-insensitively.
            if (!info.IsList && !info.IsMap && info.Callable.Any(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase)))
                names.Add(s.Name);
        }
        return names;
    }

    /// <summary>The hint for a <c>call</c> whose items lack the method: the
    /// source-qualified per-item form.</summary>
    internal string PerItemCallHint(string method)
    {
        List<string> names = SourceNamesWithCallable(method);
        if (names.Count > 0)
            return "to run a source's method once per item, qualify it with the source: " + PerItemForm(names[0], method) + " ($ is the item)";
        return "call runs a method of each item, and these items have none; to run a source's method once per item qualify it: … | call <source>."
            + method + "(… $ …) ($ is the item; sources: " + string.Join(" ", _sources.Keys) + ")";
    }

    internal HashSet<string> KnownMemberNames()
    {
        return Known().Names;
    }

    /// <summary>Notes the dynamic type of a source's value so its member names
    /// join the vocabulary (a source read as its static type — usually object —
    /// reveals nothing). Invalidates the cache only on a first-seen type.</summary>
    internal void NoteSourceType(string source, object value)
    {
        if (value == null) return;
        Type t = value.GetType();
        lock (_sourceTypes)
        {
            if (!_sourceTypes.TryGetValue(source, out HashSet<Type> set))
                _sourceTypes[source] = set = new HashSet<Type>();
            // Only a first-seen type drops the cache, so repeated reads of the same source do not
            // force rebuilds.
            if (set.Add(t)) InvalidateKnownMembers();
        }
    }

    private void InvalidateKnownMembers()
    {
        lock (_sourceTypes)
        {
            _knownMembers = null;
            _knownTypes = null;
            _knownVersion++;
        }
    }

    /// <summary>Probes a source without a declared type so its
    /// member names and concrete types join the vocabulary — once, unless
    /// a type was already observed for it.</summary>
    internal void EnsureSourceType(SourceRegistration s)
    {
        if (s.DeclaredType != null) return;
        lock (_sourceTypes)
        {
            // The check and the probe are not atomic: two threads may both probe, which is
            // harmless because NoteSourceType is idempotent per type.
            if (_sourceTypes.ContainsKey(s.Name)) return;
        }
        // A getter that throws leaves the source unprobed, so a later call tries again.
        try { NoteSourceType(s.Name, s.Getter()); } catch { }
    }

    /// <summary>The known concrete types per source: declared types from
    /// <see cref="AddSource{T}"/> plus observed values.</summary>
    internal List<(string Source, Type Type)> SourceTypes()
    {
        var result = new List<(string, Type)>();
        lock (_sourceTypes)
        {
            foreach (SourceRegistration s in _sources.Values)
            {
                if (s.DeclaredType != null) result.Add((s.Name, s.DeclaredType));
                if (_sourceTypes.TryGetValue(s.Name, out HashSet<Type> set))
                    foreach (Type t in set)
                        if (t != s.DeclaredType) result.Add((s.Name, t));
            }
        }
        return result;
    }

    /// <summary>The cached vocabulary: the name set and the reachable-type
    /// list (which both may crawl a large static object graph, so build once
    /// per source set).</summary>
    internal (HashSet<string> Names, List<Type> Types) Known()
    {
        lock (_sourceTypes)
        {
            // The lock on _sourceTypes guards the cache fields; the build itself runs unlocked so
            // slow getters and adapters do not block others.
            if (_knownMembers != null && _knownTypes != null)
                return (_knownMembers, _knownTypes);
        }
        int version;
        // The version is taken before the build; a change during the build leaves the result
        // uncached but still returned.
        lock (_sourceTypes) version = _knownVersion;
        var roots = SourceTypes().Select(st => st.Type).Distinct().ToList();
        // Built-in names for map entries and list sizes are always known, even with no sources;
        // the set ignores case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "key", "value", "count", "Count", "Length" };
        List<Type> reachable = Describe.Reachable(Types, roots, 1000);
        foreach (Type t in reachable)
        {
            foreach (MemberAccessor m in Types.Info(t).Members) names.Add(m.Name);
        }
        foreach (RqlTypeAdapter a in Types.Adapters)
        {
            // An open generic adapter target cannot be inspected, so it contributes no names.
            if (a.Target.ContainsGenericParameters) continue;
            try
            {
                // A host adapter is not guaranteed cheap (its Members may
                // enumerate live state): a throwing one must not break query planning.
                foreach (MemberAccessor m in Types.Info(a.Target).Members) names.Add(m.Name);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        // Only cache when no source set changed during the build.
        lock (_sourceTypes)
        {
            if (version == _knownVersion)
            {
                _knownMembers = names;
                _knownTypes = reachable;
            }
        }
        return (names, reachable);
    }

    /// <summary>Known object and struct types declaring a member by this name,
    /// for rejections to name the type(s) to retarget to. Up to
    /// <paramref name="max"/> type names; a type deriving from another hit is
    /// left out in favour of its base.</summary>
    internal List<string> TypesDeclaring(string member, IEnumerable<TypeInfo> except = null, int max = 3)
    {
        List<Type> known = Known().Types;
        var skip = new HashSet<TypeInfo>(except ?? Array.Empty<TypeInfo>());
        var hits = known.Select(t => Types.Info(t))
            .Where(i => (i.IsObject || i.IsStruct) && !skip.Contains(i) && i.Find(member) != null).ToList();
        // With Unit and Player : Unit both declaring Name, only Unit is named; at most max names,
        // three by default.
        return hits.Where(i => !hits.Any(o => !ReferenceEquals(o, i) && i.Type.IsSubclassOf(o.Type)))
            .Select(i => i.ShortName).Distinct().Take(max).ToList();
    }

    // --- extension functions ---------------------------------------------

    public RqlEngine AddFunction(string name, Func<object[], object> fn, string description = null)
    {
        ValidateName(name, allowDots: true);
        // The dot requirement keeps host functions out of the built-in function namespace, e.g.
        // game.spawn.
        if (name.IndexOf('.') < 0)
        {
            throw new ArgumentException("extension functions must be namespaced (ns.name)", nameof(name));
        }
        _functions[name] = fn;
        if (Recording != null) Registrations.Note(Recording.Functions, name);
        if (description != null)
            _functionDescriptions[name] = description;
        else
            _functionDescriptions.Remove(name);
        return this;
    }

    /// <summary>Descriptions for help(): the host's hints for its
    /// own functions, keyed by full name.</summary>
    public IReadOnlyDictionary<string, string> FunctionDescriptions => _functionDescriptions;

    /// <summary>Host-supplied guide text for help(); a later call with the
    /// same topic REPLACES the earlier text.</summary>
    public RqlEngine AddGuide(string topic, string markdown)
    {
        if (string.IsNullOrWhiteSpace(topic)) throw new ArgumentException("topic required", nameof(topic));
        // Topics compare ordinally, so "Intro" and "intro" are separate guides; the new text moves
        // to the end of the order.
        _guides.RemoveAll(g => string.Equals(g.Key, topic, StringComparison.Ordinal));
        _guides.Add(new KeyValuePair<string, string>(topic, markdown ?? ""));
        if (Recording != null) Registrations.Note(Recording.Guides, topic);
        return this;
    }

    /// <summary>Host-supplied guides in registration order. Only the
    /// LAST text per topic is kept (see AddGuide).</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Guides => _guides;

    public IReadOnlyDictionary<string, Func<object[], object>> Functions => _functions;

    public IReadOnlyDictionary<string, StageHandler> Stages => _stages;

    /// <summary>
    /// Registers an extension pipeline stage (e.g. <c>ext.vis.nodeGraph</c>).
    /// Stages receive the input and return an output dataset.
    /// </summary>
    public RqlEngine AddStage(string name, StageHandler handler)
    {
        ValidateName(name, allowDots: true);
        if (name.IndexOf('.') < 0) throw new ArgumentException("extension stages must be namespaced (ns.name)", nameof(name));
        _stages[name] = handler;
        if (Recording != null) Registrations.Note(Recording.Stages, name);
        return this;
    }

    private static void ValidateName(string name, bool allowDots)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("name required");
        foreach (string part in name.Split('.'))
        {
            // Every dot-separated part must be non-empty and start as an identifier, so "a..b",
            // ".a" and "a." are rejected.
            if (part.Length == 0 || !Lexer.IsIdentStart(part[0]) || (!allowDots && name.Contains(".")))
            {
                throw new ArgumentException("invalid name '" + name + "'");
            }
        }
    }
}
