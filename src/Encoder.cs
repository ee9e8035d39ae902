using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>
/// The one place live values become data. Atoms become JSON;
/// anything else becomes a <b>reference</b> — an opaque token to pass back
/// as <c>$ref</c>.
/// </summary>
internal sealed class Encoder
{
    /// <summary>
    /// Shared execution context: output limits, type registry, engine references and the per-query
    /// cell-error list all come from here.
    /// </summary>
    private readonly Exec _x;
    /// <summary>
    /// Cached delegates handed to encode adapters, so each adapter call does not allocate a new
    /// delegate.
    /// </summary>
    private readonly Func<object?, int, JsonNode?> _encode;
    private readonly Func<object, JsonObject> _summary;
    private readonly int _expand;
    /// <summary>
    /// Reference equality, so two distinct collections that compare equal are still tracked
    /// separately by the cycle guard.
    /// </summary>
    private readonly HashSet<object> _open = new(RefEq.Instance);

    public Encoder(Exec x, int expand = 0)
    {
        this._x = x;
        this._expand = expand;
        this._encode = Encode;
        this._summary = o => Summary(o, this._x.Types.Info(o.GetType()));
    }

    public QueryResult Rows(string[] columns, List<object?[]> rows, string? receipt = null)
    {
        // `total` is the WORK COUNT — how many records the plan moved — so a
        // caller who did not select the id can still say "which 12 tasks"
        // without selecting name.
        var res = new QueryResult { Ok = true, Kind = ResultKind.Table, Columns = columns.ToList(), Rows = [], Receipt = receipt is not null };
        // Running estimate in characters of serialized JSON, not exact bytes; a null cell counts 4
        // for "null", plus one per column for separators.
        long bytes = 0;
        foreach (var row in rows)
        {
            var cells = row.Select(v => Encode(v)).ToArray();
            bytes += cells.Sum(n => (long)(n?.ToJsonString().Length ?? 4)) + columns.Length;
            // The first row is always kept even if it alone exceeds the limit, so a non-empty
            // input never yields zero rows.
            if (bytes > _x.MaxOutputBytes && res.Rows.Count > 0)
            {
                res.Truncated = true;
                res.Diagnostics.Add(Diagnostic.Warning("output-truncated",
                    $"output limited to {_x.MaxOutputBytes} bytes; {res.Rows.Count} of {rows.Count} rows returned",
                    receipt is not null ? $"the receipt is shortened, not the change: all {rows.Count} {(_x.Options.DryRun ? "planned " + receipt + " were checked (dry run)" : receipt + " were made")}; do not repeat it" : "select fewer/smaller columns or page with skip/first"));
                break;
            }
            res.Rows.Add(cells);
        }
        // Total is the full input count, not the rows kept, so it stays correct after truncation.
        res.Total = rows.Count;
        return res;
    }

    public QueryResult Items(List<object?> items)
    {
        var res = new QueryResult { Ok = true, Kind = ResultKind.Items, Items = [] };
        long bytes = 0;
        foreach (var item in items)
        {
            var n = Encode(item);
            // Same estimate as Rows without the separator allowance; the first item is always
            // kept.
            bytes += n?.ToJsonString().Length ?? 4;
            if (bytes > _x.MaxOutputBytes && res.Items.Count > 0)
            {
                res.Truncated = true;
                res.Diagnostics.Add(Diagnostic.Warning("output-truncated",
                    $"output limited to {_x.MaxOutputBytes} bytes; {res.Items.Count} of {items.Count} items returned", "use select to project fewer members"));
                break;
            }
            res.Items.Add(n);
        }
        return res;
    }

    /// <summary>Live collections on the current read path (at most 32) — cyclic graphs cut off at the link.</summary>
    private bool Open(object collection) => this._open.Count < 32 && this._open.Add(collection);

    public JsonNode? Encode(object? v, int depth = 0)
    {
        // Checked before adapters, so no adapter ever sees a disposed value.
        if (v is not null && _x.Types.IsDead(v)) return null;  // a disposed live object IS absence
        // Host adapters first (registry, cap-gated): try each adapter whose
        // type matches; a null return falls through to the generic encoder.
        if (v is not null && (_x.Types.Caps & AdapterCaps.Encode) != 0)
        {
            var ad = _x.Types.Info(v.GetType()).EncodeAdapters;
            if (ad.Length > 0)
            {
                // Adapters receive the current depth and can recurse through the shared encoder,
                // so nested cycle and depth rules still apply.
                var ctx = new EncodeContext(this._encode, this._summary, depth);
                foreach (var a in ad)
                    if (a.Encode(v, ctx) is { } r) return r;
            }
        }
        switch (v)
        {
            case null or Missing or Unknown: return null;
            case RqlError e:
                // A per-ITEM error in read position (a `?` depth step failed on
                // this one part) — surface its detail once so the agent sees WHY,
                // not just `"$error":"member-unknown"`. First few only (cap 3) so
                // a big pattern doesn't spam.
                if (e.Detail is not null && _x.CellErrors.Count < 3)
                {
                    // Duplicates are skipped, but the cap of 3 counts distinct messages, so a
                    // repeated error does not use up slots.
                    var msg = e.Code + ": " + e.Detail;
                    if (!_x.CellErrors.Contains(msg)) _x.CellErrors.Add(msg);
                }
                return new JsonObject { ["$error"] = e.Code };
            case bool b: return JsonValue.Create(b);
            // This order matters: a string is also IEnumerable and would otherwise fall through to
            // the list branch.
            case string s: return JsonValue.Create(s);  // string before IEnumerable
            case char c: return JsonValue.Create(c.ToString());
            // Rounds through the float's own text form, so 0.1f becomes 0.1 instead of the widened
            // double 0.10000000149011612.
            case float f: return Number(double.Parse(V.FormatNumber(f), CultureInfo.InvariantCulture));
            case double d: return Number(d);
            case decimal m: return JsonValue.Create(m);
            case Enum en: return JsonValue.Create(en.ToString());
            case DateTime dt: return JsonValue.Create(dt.ToString("o", CultureInfo.InvariantCulture));
            case DateTimeOffset dto: return JsonValue.Create(dto.ToString("o", CultureInfo.InvariantCulture));
            case TimeSpan ts: return JsonValue.Create(ts.ToString("c", CultureInfo.InvariantCulture));
            case Guid g: return JsonValue.Create(g.ToString());
            // Rows and entries have no cycle guard of their own and rely on nested collections
            // hitting Open.
            case RowValue r:                       // compose result: named shape
            {
                var o = new JsonObject();
                for (int i = 0; i < r.Columns.Length; i++) o[r.Columns[i]] = Encode(r.Values[i], depth + 1);
                return o;
            }
            case MapEntry me: return new JsonObject { ["key"] = Encode(me.Key, depth + 1), ["value"] = Encode(me.Value, depth + 1) };
        }

        // Not an atom, not a core collection: route by the host capability
        // table — numeric, list- or map-likeness by the type's
        // verb axes.
        if (V.TryNumber(v, out var num)) return Number(num);
        var info = this._x.Types.Info(v.GetType());
        switch (info.Kind)
        {
            case TypeKind.List:
                // A collection already on the current path, or a path already 32 deep, returns a
                // label instead of recursing.
                if (!Open(v)) return JsonValue.Create("…");   // cycle guard: back-reference stays a label
                try
                {
                    var arr = new JsonArray();
                    int shown = 0, total = 0;
                    // The whole sequence is enumerated so the overflow count is exact; with a cap
                    // of 2 and 5 elements the result is two values and "…+3".
                    foreach (var element in (System.Collections.IEnumerable)v)
                    {
                        total++;
                        if (shown < _x.MaxListItems) { arr.Add(Encode(element, depth + 1)); shown++; }
                    }
                    // The overflow marker is one extra array element, so consumers cannot assume
                    // every element is a value.
                    if (total > shown) arr.Add(JsonValue.Create("…+" + (total - shown).ToString(CultureInfo.InvariantCulture)));
                    return arr;
                }
                finally { this._open.Remove(v); }
            case TypeKind.Map:
                if (!Open(v)) return JsonValue.Create("…");
                try
                {
                    var obj = new JsonObject();
                    int shown = 0, total = 0;
                    foreach (var kvo in V.EnumerateMap(v, info))
                    {
                        total++;
                        // Keeps counting past the cap without encoding, so the "…" entry shows the
                        // true remainder.
                        if (shown >= _x.MaxListItems) continue;
                        var kv = (MapEntry)kvo;
                        var key = Compiler.ToText(kv.Key);
                        // Distinct keys can have the same text; only the first is kept and later
                        // ones are not counted as shown, so they appear in the remainder.
                        if (!obj.ContainsKey(key)) { obj[key] = Encode(kv.Value, depth + 1); shown++; }
                    }
                    if (total > shown) obj["…"] = JsonValue.Create("+" + (total - shown).ToString(CultureInfo.InvariantCulture));
                    return obj;
                }
                finally { this._open.Remove(v); }
            case TypeKind.Struct:
                // Structs inline their declared fields — the host value's own
                // definition, symmetric with request literals.
                if (depth > 2) return JsonValue.Create("…");   // cycle cutoff
                {
                    var so = new JsonObject();
                    foreach (var sm in info.ImplicitMembers)
                    {
                        // A throwing getter becomes an error cell for that field instead of
                        // failing the whole row.
                        object? sval; try { sval = sm.Getter!(v); } catch (Exception ex) { sval = new RqlError("getter-threw", ex.Message); }
                        so[sm.Name] = Encode(sval, depth + 1);
                    }
                    return so;
                }
            case TypeKind.Object:
                // Host objects expand one level inline — the identified refs
                // they carry would leave the caller at a dead end; list naturalness
                // applies at depth 0 (the level an
                // object appears as a CELL), while inside an expanded object
                // every scalar and member-bearing ref sits at depth ≥ 1.
                // Objects without useful expansion or beyond the depth gate
                // stay summaries.
                if (v is not string and not RqlError and not Missing && info.IdMember is null
                    && (info.DisplayMember is null || _expand > 0) && depth <= Math.Max(1, _expand))   // --expand N deepens by one
                    return Inline(v, info, depth);
                // Anything with an identity or a name, or past the depth gate, becomes a $ref
                // token.
                return Summary(v, info);
            default:
                return JsonValue.Create(Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }

    private JsonObject Inline(object o, TypeInfo info, int depth)
    {
        var obj = new JsonObject();
        foreach (var m in info.ImplicitMembers)
        {
            object? val; try { val = m.Getter!(o); } catch (Exception ex) { val = new RqlError("getter-threw", ex.Message); }
            // Collections collapse to a count label unless --expand reaches
            // them; objects inline further or stay references.
            if (val is not null and not string and not RqlError and not Missing)
            {
                var vi = _x.Types.Info(val.GetType());
                if (vi.IsList || vi.IsMap)
                {
                    // Collections are encoded only while depth is below expand; otherwise they
                    // show as a type label with a count, e.g. "List[12]".
                    if (depth < this._expand) { obj[m.Name] = Encode(val, depth + 1); continue; }
                    obj[m.Name] = JsonValue.Create(TypeModel.FriendlyName(val.GetType()) + "[" + V.Count(val).GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + "]");
                    continue;
                }
                if (vi.IsObject)
                    obj[m.Name] = vi.IdMember is null && (vi.DisplayMember is null || this._expand > 0) && depth < Math.Max(1, this._expand) ? Inline(val, vi, depth + 1) : Summary(val, vi);
                else
                    obj[m.Name] = Encode(val, depth + 1);   // structs/primitive maps inline fully
                continue;
            }
            // Null, string, error and missing values reach here and go through the normal atom
            // encoding.
            obj[m.Name] = Encode(val, depth + 1);
        }
        return obj;
    }

    public JsonObject Summary(object o, TypeInfo info)
    {
        // The reference is always present; the name is optional.
        var obj = new JsonObject { ["$ref"] = _x.Engine.RefOf(o) };
        // Only a genuine name-like display member rides along (the first string
        // member was often a status or checksum).
        if (info.DisplayMember is not null)
        {
            // A throwing display getter just drops the name instead of failing the summary.
            try { if (info.DisplayMember.Getter!(o) is string n) obj["name"] = n; } catch { }
        }
        return obj;
    }

    /// <summary>
    /// Integral values below 2^53 serialize as longs without a fraction, e.g. 3.0 becomes 3; NaN
    /// and Infinity become strings, and everything else keeps its formatted text.
    /// </summary>
    private static JsonNode? Number(double d) =>
        Math.Abs(d) < 9007199254740992d && Math.Floor(d) == d
            ? JsonValue.Create((long)d)
            : double.IsNaN(d) || double.IsInfinity(d)
                // JSON has no Infinity/NaN; serialize as strings.
                ? JsonValue.Create(V.FormatNumber(d))
                : JsonNode.Parse(V.FormatNumber(d));
}
