using System.Collections;

namespace Rql.Execution;

/// <summary>The source of a plan: a registered source by name, or any expression evaluated once.</summary>
internal sealed partial class Pipeline
{
    /// <summary>Reads the source value now and returns the stream of its items, read lazily.</summary>
    private IEnumerable<Item> Source(Expr source)
    {
        if (source is PathExpr { On: null } path && path.Segments.Count > 0 && path.Segments[0].Kind == SegmentKind.Name)
        {
            return NamedSource(path);
        }
        // range(...), a list literal, ref(...), help() or a host function: evaluated once, with no current item.
        var value = _compiler.Compile(source)(_x);
        var root = _x.TrackPaths ? new PathNode(null, "") : null;
        return Stream(SourceValue(value, source), root, Array.Empty<Segment>(), value);
    }

    /// <summary>A registered source, by the longest dotted name that is one, then member reads on its value.</summary>
    private IEnumerable<Item> NamedSource(PathExpr path)
    {
        var segments = path.Segments;
        var reg = Compiler.MatchSource(_x.Engine, segments, out int used);
        if (reg is null)
        {
            throw Compiler.UnknownSource(_x.Engine, string.Join(".", segments.TakeWhile((s, i) => i == 0 || (s.Kind == SegmentKind.Member && !s.Guarded)).Select(s => s.Name)), path.Span);
        }
        var value = ReadSource(reg, path.Span);
        _x.Engine.NoteSourceType(reg.Name, value);
        var root = _x.TrackPaths ? new PathNode(null, reg.Name) : null;
        var rest = segments.Skip(used).ToList();
        if (rest.Count == 0)
        {
            return Stream(value, root, rest, value);
        }
        // The segments after the name read members of the source value, as any path does.
        var holder = _compiler.Compile(new PathExpr(new LitExpr(value), rest) { Span = path.Span })(_x);
        if (root is not null)
        {
            foreach (var s in rest)
            {
                root = s.Kind != SegmentKind.Index ? root.Member(s.Name)
                    : s.Index is LitExpr lit ? root.Key(lit.Value) : new PathNode(root, "[…]");
            }
        }
        return Stream(SourceValue(holder, path), root, rest, value);
    }

    /// <summary>The live value of a registered source; a getter that throws is the host's fault, reported as such
    /// (not as an engine bug).</summary>
    private object? ReadSource(SourceRegistration reg, TextSpan? span)
    {
        var value = Compiler.ReadSource(_x, reg);
        if (value is RqlError e)
        {
            throw new RqlException(e.Code, e.Detail!, span, "the host could not give this source now; try again later or query another source");
        }
        return value;
    }

    /// <summary>A source that came out as an error value fails the query with that error's code.</summary>
    private static object? SourceValue(object? value, Expr source)
    {
        if (value is RqlError e)
        {
            throw new RqlException(e.Code, $"the source could not be read: {e.Code}", source.Span, e.Detail);
        }
        return value;
    }

    /// <summary>The items of a source value: a list's elements, a map's entries (which remember where they came
    /// from, so <c>set value = …</c> can write back), or the value itself; null or absent streams nothing.</summary>
    private IEnumerable<Item> Stream(object? value, PathNode? root, IReadOnlyList<Segment> prefix, object? origin)
    {
        if (value is null || V.IsAbsent(value))
        {
            yield break;
        }
        var info = _x.Types.Info(value.GetType());
        if (info.IsMap)
        {
            var from = new EntryOrigin(origin, prefix, value);
            foreach (MapEntry e in V.EnumerateMap(value, info))
            {
                _x.Visit();
                // A destroyed object is absent, as a destroyed source value is: it does not stream.
                if (e.Value is null || !_x.Types.IsDead(e.Value)) yield return new Item(new MapEntry(e.Key, e.Value, from), root?.Key(e.Key), 0);
            }
        }
        else if (info.IsList)
        {
            long i = 0;
            foreach (var element in (IEnumerable)value)
            {
                _x.Visit();
                if (element is null || !_x.Types.IsDead(element)) yield return new Item(element, root?.At(i), 0);
                i++;
            }
        }
        else
        {
            _x.Visit();
            yield return new Item(value, root, 0);
        }
    }
}
