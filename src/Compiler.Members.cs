using System.Collections;
using System.Runtime.CompilerServices;

namespace Rql.Execution;

/// <summary>Paths: sources, meta members, member reads and indexing, with the compile-time name checks.</summary>
internal sealed partial class Compiler
{
    private const string MetaList = "meta members: $ $type $ref $path $index $depth $count";

    /// <summary>Copies of CopyOnRead members, kept per query so that every read of one sees one snapshot.</summary>
    private static readonly ConditionalWeakTable<Exec, Dictionary<object, Dictionary<MemberAccessor, object?>>> Copies = new();

    private HashSet<string>? _queryNames;
    private HashSet<string>? _knownTypeNames;
    private bool _sourcesProbed;

    private Eval CompilePath(PathExpr p)
    {
        var segs = p.Segments;
        int first = 0;
        Eval start;
        if (p.On is not null)
        {
            start = Compile(p.On);
        }
        else
        {
            var lead = segs[0];
            switch (lead.Kind)
            {
                // Inside a list method's expression a known member name reads the element, even where the
                // parser wrote it as a Name.
                case SegmentKind.Name when !(_elementScope > 0 && IsKnownName(lead.Name)):
                    var reg = MatchSource(_x.Engine, segs, out first);
                    if (reg is not null)
                    {
                        start = x => ReadSource(x, reg);
                        break;
                    }
                    if (_elementScope == 0) throw UnknownSource(_x.Engine, lead.Name, lead.Span);
                    start = x => x.Current!;
                    break;
                case SegmentKind.Meta:
                    start = CompileMeta(lead);
                    first = 1;
                    break;
                default:
                    start = x => x.Current!;
                    break;
            }
        }
        var steps = new Func<Exec, object?, object?>[segs.Count - first];
        for (int i = first; i < segs.Count; i++) steps[i - first] = CompileStep(segs[i], p.On is null && i == 0);
        if (steps.Length == 0) return start;
        return x =>
        {
            object? v = start(x);
            foreach (var step in steps) v = step(x, v);
            return v!;
        };
    }

    private Func<Exec, object?, object?> CompileStep(Segment seg, bool bare)
    {
        switch (seg.Kind)
        {
            case SegmentKind.Index:
                // The index is evaluated on the current item, not on the value being indexed.
                var index = Compile(seg.Index!);
                return (x, v) => ReadIndex(x, v, index(x));
            case SegmentKind.Meta:
                throw new RqlException("syntax-error", "$" + seg.Name + " stands only at the start of a path", seg.Span, MetaList);
            default:
                CheckKnown(seg.Name, seg.Span);
                var site = new MemberSite(seg.Name, seg.Span) { Guarded = seg.Guarded, Bare = bare };
                _x.Sites.Add(site);
                return (x, v) => ReadMember(x, v, site);
        }
    }

    private Eval CompileMeta(Segment s) => s.Name switch
    {
        "" => x => x.Current!,
        "type" => x => x.Current is null ? null! : x.Types.Info(x.Current.GetType()).ShortName,
        "ref" => x => x.Current is { } c && !V.IsAbsent(c) && x.Types.Info(c.GetType()).IsObject ? x.Engine.RefOf(c) : null!,
        "path" => x => x.CurrentPath?.ToString()!,
        "index" => x => x.Index,
        "depth" => x => x.CurrentDepth,
        "count" => x => x.Count,
        _ => throw new RqlException("member-unknown", "no meta member $" + s.Name, s.Span, MetaList),
    };

    /// <summary>The live value of a registered source; a getter that throws gives an error value naming the source.</summary>
    internal static object ReadSource(Exec x, SourceRegistration reg)
    {
        object? v;
        try { v = reg.Getter(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new RqlError("getter-threw", $"the source '{reg.Name}' threw {ex.GetType().Name}: {ex.Message}");
        }
        return x.Types.Live(v)!;
    }

    /// <summary>One member step. Null stays null (guarded or not) and an absent owner passes through; a known
    /// name that this value's type lacks is a miss on its site.</summary>
    private static object? ReadMember(Exec x, object? owner, MemberSite site)
    {
        string name = site.Name;
        switch (owner)
        {
            case null:
                return null;
            case Missing or RqlError:
                return owner;
            case RowValue row:
                int c = ColumnOf(row.Columns, name);
                if (c >= 0)
                {
                    site.Hits++;
                    return row.Values[c];
                }
                site.RowColumns = row.Columns;
                site.GroupRows = row.Columns.Contains("items");
                return Miss(x, site, owner);
            case MapEntry e:
                if (!EntryPart(e, name, out var part)) return Miss(x, site, owner);
                site.Hits++;
                return part;
            case string s:
                if (IsSizeName(name)) { site.Hits++; return s.Length; }
                return Miss(x, site, owner);
        }
        var type = owner.GetType();
        // The common case: the same type as the last read at this site, resolved to a member.
        if (site.CachedType == type && site.CachedMember is { } known)
        {
            site.Hits++;
            return Get(x, owner, known);
        }
        var info = x.Types.Info(type);
        if (info.IsMap)
        {
            // An entry wins over the map's size, so a key named "count" still reads its entry.
            if (TryMapEntry(x, owner, info, name, out var found)) { site.Hits++; return found; }
            if (IsSizeName(name)) { site.Hits++; return V.Count(owner); }
            return Missing.Value;
        }
        if (info.IsList)
        {
            if (IsSizeName(name)) { site.Hits++; return V.Count(owner); }
            return Miss(x, site, owner);
        }
        // Exact name first, else ignoring case: queries may write hp for Hp, as the known-name check lets them.
        var m = info.Find(name);
        site.CachedType = type;
        site.CachedMember = m;
        if (m is null) return Miss(x, site, owner);
        site.Hits++;
        return Get(x, owner, m);
    }

    private static object Miss(Exec x, MemberSite site, object owner)
    {
        site.Misses++;
        site.MissTypes.Add(x.Types.Info(owner.GetType()));
        return Missing.Value;
    }

    /// <summary>A map entry's key or value, named ignoring case.</summary>
    private static bool EntryPart(MapEntry e, string name, out object? part)
    {
        bool key = string.Equals(name, "key", StringComparison.OrdinalIgnoreCase);
        part = key ? e.Key : e.Value;
        return key || string.Equals(name, "value", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSizeName(string name) =>
        string.Equals(name, "count", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "length", StringComparison.OrdinalIgnoreCase);

    private static int ColumnOf(string[] columns, string name)
    {
        int i = Array.IndexOf(columns, name);
        if (i >= 0) return i;
        for (i = 0; i < columns.Length; i++)
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Read a member through its getter: counted, a throwing getter recorded and turned into an error
    /// value, a dead object read as null.</summary>
    internal static object? Get(Exec x, object owner, MemberAccessor m)
    {
        x.MembersRead++;
        if (m.CopyOnRead)
        {
            var byOwner = Copies.GetValue(x, _ => new Dictionary<object, Dictionary<MemberAccessor, object?>>(RefEq.Instance));
            if (!byOwner.TryGetValue(owner, out var members)) byOwner[owner] = members = new();
            if (members.TryGetValue(m, out var kept)) return kept;
            var read = GetRaw(x, owner, m);
            return members[m] = read is RqlError ? read : Copy(read);
        }
        return GetRaw(x, owner, m);
    }

    private static object? GetRaw(Exec x, object owner, MemberAccessor m)
    {
        object? v;
        try { v = m.Getter(owner); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            x.GetterThrew(m.Name, ex);
            return new RqlError("getter-threw", $"getter '{m.Name}' threw {ex.GetType().Name}: {ex.Message}");
        }
        return v is null || v is string || v.GetType().IsValueType ? v : x.Types.Live(v);
    }

    /// <summary>A shallow copy: Clone() of an ICloneable (arrays too), a new list of the same type made from the
    /// old for other lists, else the value itself.</summary>
    private static object? Copy(object? v)
    {
        if (v is null || v is string || v.GetType().IsValueType) return v;
        if (v is ICloneable c) return c.Clone();
        return V.IsList(v) ? Activator.CreateInstance(v.GetType(), v) : v;
    }

    /// <summary>A map entry by key, the key first converted to the map's key type (so text meets an enum key
    /// through its names). A getter that throws gives an error value as the entry.</summary>
    private static bool TryMapEntry(Exec x, object map, TypeInfo info, object? key, out object? value)
    {
        value = null;
        try
        {
            if (map is IDictionary d)
            {
                object? k = key;
                var kt = info.KeyType;
                if (kt is not null && kt != typeof(object) && !(key is not null && kt.IsInstanceOfType(key))
                    && !Coerce.TryTo(x.Kernel, key, kt, out k, out _))
                {
                    return false;
                }
                if (k is null || !d.Contains(k)) return false;
                value = d[k];
                return true;
            }
            foreach (MapEntry e in V.EnumerateMap(map, info))
            {
                if (x.Kernel.Equal(e.Key, key) == true)
                {
                    value = e.Value;
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            value = new RqlError("getter-threw", $"reading entry {ToText(key)} threw {ex.GetType().Name}: {ex.Message}");
            return true;
        }
    }

    /// <summary><c>v[i]</c>: lists by whole number, maps by key, rows by column, text by position.</summary>
    private static object? ReadIndex(Exec x, object? owner, object? index)
    {
        if (owner is null) return null;
        if (V.IsAbsent(owner)) return owner;
        if (index is RqlError) return index;
        switch (owner)
        {
            case RowValue row:
                int c = index is string col ? ColumnOf(row.Columns, col) : -1;
                return c >= 0 ? row.Values[c] : Missing.Value;
            case MapEntry e:
                return index is string k && EntryPart(e, k, out var part) ? part : Missing.Value;
            case string s:
                if (Position(index, s.Length, out var at) is { } bad) return bad;
                return s[at].ToString();
        }
        var info = x.Types.Info(owner.GetType());
        if (info.IsMap)
        {
            return TryMapEntry(x, owner, info, index, out var found) ? found : Missing.Value;
        }
        if (info.IsList)
        {
            var items = owner as IList ?? V.Iterate(owner).ToList();
            if (Position(index, items.Count, out var i) is { } bad) return bad;
            return items[i];
        }
        return new RqlError("type-mismatch", "cannot index " + What(owner) + "; [ ] reads lists, maps and rows");
    }

    /// <summary>The position an index names in a sequence of <paramref name="count"/>, or the error it is.</summary>
    private static RqlError? Position(object? index, int count, out int at)
    {
        at = 0;
        if (!V.TryNumber(index, out var d) || d != Math.Floor(d))
            return new RqlError("invalid-value", "an index is a whole number, got " + What(index));
        if (d < 0 || d >= count)
            return new RqlError("index-out-of-range", $"index {ToText(index)} is outside 0 to {count - 1}");
        at = (int)d;
        return null;
    }

    /// <summary>Fail the query when a member name is not known anywhere: no reachable type declares it, the host
    /// does not accept it and the query itself does not name it (select columns, group-by keys, literal keys).</summary>
    private void CheckKnown(string name, TextSpan span)
    {
        if (IsKnownName(name)) return;
        var hint = Suggest.MemberHint(name, _x.Engine.KnownMemberNames(), Array.Empty<string>(),
            Suggest.NestedMembers(_x.Types, _x.Engine.Known().Types.Select(_x.Types.Info)));
        if (Suggest.MetaHint(name) is { } meta) hint = hint.Length == 0 ? meta : hint + "; " + meta;
        hint += (hint.Length == 0 ? "" : "; ") + $"{_x.Engine.SchemaTool} lists the members of every type";
        throw new RqlException("member-unknown", $"no known type has a member '{name}'", span, hint);
    }

    private bool IsKnownName(string name)
    {
        if (QueryNames().Contains(name)) return true;
        if (_x.Engine.IsKnownMember?.Invoke(name) == true) return true;
        if (_x.Engine.KnownMemberNames().Contains(name)) return true;
        if (_sourcesProbed) return false;
        // Sources registered without a type reveal their members only once read; probe them before refusing.
        _sourcesProbed = true;
        foreach (var s in _x.Engine.Sources.Values) _x.Engine.EnsureSourceType(s);
        return _x.Engine.KnownMemberNames().Contains(name);
    }

    /// <summary>The names the query itself brings: select columns, group-by columns and object literal keys.</summary>
    private HashSet<string> QueryNames()
    {
        if (_queryNames is not null) return _queryNames;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in _x.Plan.Stages)
        {
            if (stage is SelectStage s)
            {
                foreach (var f in s.Fields) AddColumn(f, names);
            }
            else if (stage is GroupByStage g)
            {
                names.UnionWith(new[] { "key", "count", "items" });
                foreach (var k in g.Keys) AddColumn(k, names);
            }
        }
        foreach (var e in PlanScan.AllExprs(_x.Plan)) LiteralKeys(e, names);
        return _queryNames = names;
    }

    /// <summary>A column's name, unless the column is named after the member it reads (<c>select child.nme</c>):
    /// that read must be known on its own, or a misspelt member would vouch for itself.</summary>
    private static void AddColumn(Field f, HashSet<string> names)
    {
        if (f.Expr is PathExpr p && p.Segments[^1].Kind is SegmentKind.Member or SegmentKind.Name && p.Segments[^1].Name == f.Name) return;
        names.Add(f.Name);
    }

    private static void LiteralKeys(Expr? e, HashSet<string> names)
    {
        switch (e)
        {
            case ObjectExpr o:
                foreach (var kv in o.Entries)
                {
                    names.Add(kv.Key);
                    LiteralKeys(kv.Value, names);
                }
                break;
            case PathExpr p:
                LiteralKeys(p.On, names);
                foreach (var s in p.Segments) LiteralKeys(s.Index, names);
                break;
            case OpExpr op:
                foreach (var a in op.Args) LiteralKeys(a, names);
                break;
            case CallExpr c:
                LiteralKeys(c.On, names);
                foreach (var a in c.Args) LiteralKeys(a, names);
                break;
            case ListExpr l:
                foreach (var a in l.Items) LiteralKeys(a, names);
                break;
        }
    }

    /// <summary>The unknown-source error for a name no source is registered under, with the close names and the sources.</summary>
    internal static RqlException UnknownSource(RqlEngine engine, string name, TextSpan? span)
    {
        var names = engine.Sources.Keys.ToList();
        var hint = names.Count > 0 ? "sources: " + string.Join(", ", names) + Suggest.TypeNameHint(name, names) : "no sources are registered";
        return new RqlException("unknown-source", $"no source named '{name}'", span, hint);
    }

    /// <summary>The type names of every type the sources can reach (and every adapter's type): what
    /// <c>x is T</c> may name.</summary>
    private HashSet<string> KnownTypeNames()
    {
        if (_knownTypeNames is not null) return _knownTypeNames;
        foreach (var s in _x.Engine.Sources.Values) _x.Engine.EnsureSourceType(s);
        var types = _x.Engine.Known().Types.Concat(_x.Types.Adapters.Select(a => a.Target).Where(t => !t.ContainsGenericParameters));
        return _knownTypeNames = types.SelectMany(t => _x.Types.Info(t).TypeNames).ToHashSet(StringComparer.Ordinal);
    }
}
