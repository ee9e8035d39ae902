using System.Globalization;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>Reference resolution (refs back to live objects) and error hint
/// text — split out of RqlEngine.</summary>
public sealed partial class RqlEngine
{
    /// <summary>The host's move from a stable ref (Type#id) back to its live
    /// target, when the host indexes its own nodes (e.g. by path); the engine
    /// falls back to search over the registered sources.</summary>
    public Func<string, string, object> ResolveStableRef { get; set; }

    /// <summary>Track provenance on every sourced item (see QueryOptions).</summary>
    public bool AlwaysTrackPaths { get; set; }

    /// <summary>Turns off the top-N strategy, for callers measuring it against
    /// a full sort.</summary>
    public bool DisableTopN { get; set; }

    // Refs travel as <Type>#<stable id> (or <Type>@<handle> for objects
    // without a stable id). Handles resolve from the handle table; stable ids
    // through the host's ResolveStableRef or else by a bounded search over
    // the registered sources, so they find every object a query could have
    // produced.
    public IReadOnlyDictionary<string, SourceRegistration> Sources => _sources;

    /// <summary>A hint's advice text for <paramref name="reference"/>: a stale
    /// ref gets told to re-query, anything else that <c>ref()</c> takes a
    /// $ref rather than a name.</summary>
    internal string RefHint(string reference)
    {
        string text = reference.Trim();
        int sep = text.IndexOfAny(new[] { '#', '@' });
        string find = FindHint != null ? "look it up with " + FindHint : "look it up by name: … | where Name == \"…\"";
        // A separator after the first character with text after it looks like a real ref, so it is
        // treated as stale; otherwise the caller probably passed a name.
        if (sep > 0 && sep != text.Length - 1)
        {
            return "the object may be gone or its $ref stale; re-query it (" + find + ") to get a fresh $ref";
        }
        return "ref() takes a $ref from a query result (Type#id), not a name; " + find;
    }

    internal object ResolveRef(string reference, out string error, Exec x = null)
    {
        error = null;
        reference = reference.Trim();
        int sep = reference.IndexOfAny(new[] { '#', '@' });
        // A ref needs a type before the separator and an id after it, so "#5", "Unit#" and plain
        // names fail here.
        if (sep <= 0 || sep == reference.Length - 1)
        {
            error = "malformed reference '" + reference + "' (expected Type#id or Type@handle)";
            return null;
        }
        string type = reference.Substring(0, sep);
        string id = reference.Substring(sep + 1);
        // The id up to a following label, if any, is tried as well.
        int cut = id.IndexOfAny(new[] { ' ', '(', '\t' });
        // For "Unit#42 (Bob)" the head is "42", tried when the full id does not match.
        string head = cut > 0 ? id.Substring(0, cut) : null;

        object target = null;
        if (reference[sep] == '@')
        {
            if (long.TryParse(head ?? id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long handle))
            {
                lock (_handleTargets)
                {
                    // A collected target leaves null, which reports as not resolving below.
                    if (_handleTargets.TryGetValue(handle, out WeakReference weak)) target = weak.Target;
                }
            }
        }
        else if (ResolveStableRef != null)
        {
            // The full id is tried before the head, so an id containing spaces still matches
            // exactly.
            target = ResolveStableRef(type, id) ?? (head != null ? ResolveStableRef(type, head) : null);
        }
        else
        {
            target = SearchSources(type, id, head, x);
        }

        // The type check stops a ref from resolving to an object of an unrelated type that shares
        // a handle or id.
        if (target == null || !Types.Info(target.GetType()).IsA(type))
        {
            error = "reference '" + reference + "' does not resolve to a live object";
            return null;
        }
        if (!Alive(target))
        {
            error = "reference '" + reference + "' points to a destroyed object";
            return null;
        }
        return target;
    }

    // Searches are cached per query execution.
    private object SearchSources(string type, string id, string head, Exec x)
    {
        string key = type + "#" + id;
        // Misses are cached as null as well, so a failed lookup is not repeated in the same query.
        if (x != null && x.RefCache.TryGetValue(key, out object cached))
        {
            return cached;
        }
        object found = SearchSourcesCore(type, id, head, x);
        if (x != null)
        {
            x.RefCache[key] = found;
        }
        return found;
    }

    // Depth-first walk from every source through lists, maps and owning
    // members, bounded by the visit budget; an exact id match wins, else the
    // first object matching the head of the id.
    private object SearchSourcesCore(string type, string id, string head, Exec x)
    {
        object byHead = null;
        var seen = new HashSet<object>(RefEq.Instance);
        var stack = new Stack<(object Value, int Depth)>();
        foreach (SourceRegistration s in _sources.Values)
        {
            object root = s.Getter();
            if (root != null) stack.Push((root, 0));
        }
        int budget = Defaults.MaxVisited;
        // MaxVisited caps total pops across all sources, so a huge graph ends the search with no
        // match instead of running long.
        while (stack.Count > 0 && budget-- > 0)
        {
            x?.Visit();
            (object current, int depth) = stack.Pop();
            // Reference equality guards against cycles and shared objects being walked twice.
            if (!seen.Add(current)) continue;
            TypeInfo info = Types.Info(current.GetType());
            if (info.IsList || info.IsMap)
            {
                foreach (object item in V.Enumerate(current))
                {
                    object v = item is MapEntry entry ? entry.Value : item;
                    // List items keep the parent's depth, so only member hops count toward the 32
                    // limit.
                    if (v != null && !TypeModel.IsScalarType(v.GetType())) stack.Push((v, depth));
                }
            }
            else if (info.IsObject)
            {
                if (info.IsA(type))
                {
                    string stable = StableIdOf(current, info);
                    if (stable == id) return current;
                    // The first head match is kept, but the walk continues in case an exact id
                    // match appears later.
                    if (head != null && byHead == null && stable == head) byHead = current;
                }
                if (depth < 32)
                {
                    foreach (MemberAccessor m in info.ImplicitMembers)
                    {
                        // Only owning, non-scalar members are followed, so back-references to
                        // parents or shared objects are not walked.
                        if (!m.Owning || TypeModel.IsScalarType(m.Type)) continue;
                        object child;
                        try { child = m.Getter(current); }
                        catch { continue; }
                        // Value-type children are skipped; they cannot be told apart by reference
                        // in the seen set.
                        if (child != null && !child.GetType().IsValueType) stack.Push((child, depth + 1));
                    }
                }
            }
        }
        return byHead;
    }
}
