using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>
/// Turns types encountered in a result into <see cref="QueryResult.Types"/> — name, kind, literal form, members,
/// methods, values — and walks the graph out to every referenced/derived type, since a concrete type behind a
/// polymorphic field is unnameable otherwise.
/// </summary>
internal static class Describe
{
    /// <summary>Describe the distinct types of the values, at most eight of them.</summary>
    public static QueryResult Run(Exec x, IEnumerable<object?> values)
    {
        var roots = new List<Type>();
        foreach (var v in values)
        {
            if (v == null || V.IsAbsent(v)) continue;
            // Every row value is reported under one RowValue type, whatever its runtime class.
            var t = v is RowValue ? typeof(RowValue) : v.GetType();
            if (!roots.Contains(t)) roots.Add(t);
            // Stops scanning after the eighth distinct type; later values are never examined.
            if (roots.Count >= 8) break;
        }
        var arr = new JsonArray();
        foreach (var t in roots) arr.Add(TypeDescriptor(x.Types, t, x.Engine.Mutations.Enabled));
        return new QueryResult { Ok = true, Kind = ResultKind.Types, Types = arr };
    }

    /// <summary>
    /// One type's descriptor: name, base, kind, description and literal form; enums add their values, other
    /// types their members (with <c>writable</c> when asked for) and callable <c>methods</c>.
    /// </summary>
    public static JsonObject TypeDescriptor(TypeModel model, Type t, bool showWritable)
    {
        var info = model.Info(t);
        var n = new JsonObject { ["name"] = info.ShortName };
        var sup = t.BaseType;
        // Implicit bases of classes, structs and enums are left out, so "base" appears only for a
        // user-visible parent.
        if (sup != null && sup != typeof(object) && sup != typeof(ValueType) && sup != typeof(Enum))
            n["base"] = model.NameOf(sup);
        n["kind"] = info.Kind switch { TypeKind.Enum => "enum", TypeKind.Struct => "struct", _ => "object" };
        if (info.Description != null) n["description"] = info.Description;
        if (info.LiteralSchema != null) n["literal"] = info.LiteralSchema.DeepClone();
        if (info.Kind == TypeKind.Enum)
        {
            // Enums list their value names and always carry an empty members array, so consumers
            // can rely on "members" being present.
            n["values"] = new JsonArray(Enum.GetNames(t).Select(nm => (JsonNode)JsonValue.Create(nm)!).ToArray());
            n["members"] = new JsonArray();
            return n;
        }
        var members = new JsonArray();
        foreach (var m in info.Members)
        {
            var mNode = new JsonObject { ["name"] = m.Name, ["type"] = model.FriendlyNameOf(m.Type) };
            // writable is emitted only when mutations are enabled and the member can be written;
            // otherwise it is omitted, never false.
            if (showWritable && m.CanWrite) mNode["writable"] = true;
            if (m.ExplicitOnly) mNode["explicitOnly"] = true;
            if (m.Description != null) mNode["description"] = m.Description;
            members.Add(mNode);
        }
        n["members"] = members;
        if (info.Callable.Count > 0)
            n["methods"] = new JsonArray(info.Callable.Select(mi => (JsonNode)JsonValue.Create(
                mi.Description == null ? mi.Signature : $"{mi.Signature} — {mi.Description}")!).ToArray());
        return n;
    }

    /// <summary>Walk the type graph out from the values' types to every type that could appear in them: member
    /// types, list/map key and element types, and public derived classes of Object-kind types.</summary>
    public static List<Type> Reachable(TypeModel model, IEnumerable<Type> roots, int max = 200)
    {
        var order = new List<Type>();
        var seen = new HashSet<Type>();
        var queue = new Queue<Type>(roots);
        // The cap counts listed types, not dequeued ones; the walk can end with types still
        // queued.
        while (queue.Count > 0 && order.Count < max)
        {
            Type t = queue.Dequeue();
            // Nullable wrappers are unwrapped first, so int? and int count as one visited type.
            t = Nullable.GetUnderlyingType(t) ?? t;
            // The seen set stops cycles between types that reference each other from looping
            // forever.
            if (!seen.Add(t)) continue;
            TypeInfo info = model.Info(t);
            // Collections are not listed themselves; only their key and element types are
            // followed.
            if (info.Kind is TypeKind.List or TypeKind.Map)
            {
                if (info.KeyType != null) queue.Enqueue(info.KeyType);
                if (info.ElementType != null) queue.Enqueue(info.ElementType);
                continue;
            }
            if (info.Kind == TypeKind.Scalar || t == typeof(object)) continue;
            order.Add(t);
            foreach (var m in info.Members) queue.Enqueue(m.Type);
            if (info.Kind == TypeKind.Object)
            {
                // Derived classes are gathered from the declaring assembly only, and open generics
                // are skipped since they cannot be named as values.
                foreach (var other in TypeModel.LoadableTypes(t.Assembly))
                    if (other != t && t.IsAssignableFrom(other) && other.IsPublic && !other.IsGenericTypeDefinition) queue.Enqueue(other);
            }
        }
        return order;
    }
}
