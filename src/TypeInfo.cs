using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Rql.Execution;

/// <summary>
/// Runtime description of an RQL type, plus the primitive behaviors registered for
/// it (see <see cref="Adapters"/>).
/// </summary>
public sealed class TypeInfo
{
    /// <summary>
    /// Only the Type is fixed at construction; every other member is filled in afterwards through
    /// internal setters, so readers see defaults ("" names, empty lists, null members) until
    /// population finishes.
    /// </summary>
    internal TypeInfo(Type type) { Type = type; }

    public Type Type { get; }
    public string ShortName { get; internal set; } = "";
    public string FriendlyName { get; internal set; } = "";
    public TypeKind Kind { get; internal set; }
    public string? Description { get; internal set; }
    public JsonNode? LiteralSchema { get; internal set; }
    public IReadOnlyList<MemberAccessor> Members { get; internal set; } = Array.Empty<MemberAccessor>();
    public IReadOnlyList<MemberAccessor> ImplicitMembers { get; internal set; } = Array.Empty<MemberAccessor>();
    /// <summary>
    /// Null when the type has no id member; callers must check before use.
    /// </summary>
    public MemberAccessor? IdMember { get; internal set; }
    public MemberAccessor? DisplayMember { get; internal set; }
    public Type? ElementType { get; internal set; }
    public Type? KeyType { get; internal set; }

    /// <summary>All primitive behaviors registered for the compiled types this wire type
    /// covers (a struct, its implementing structs, or an object).</summary>
    public IReadOnlyList<RqlTypeAdapter> Adapters => AdapterArray;

    // Call-site dispatch sets, one per primitive behavior.
    internal RqlTypeAdapter[] AdapterArray = Array.Empty<RqlTypeAdapter>();
    /// <summary>
    /// Each per-behavior array is a separate dispatch set; an empty array means no adapter of that
    /// kind applies, never null.
    /// </summary>
    internal RqlTypeAdapter[] EncodeAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] CoerceAdapters = Array.Empty<RqlTypeAdapter>();      // typed struct converters
    internal RqlTypeAdapter[] EqualityAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] OrderingAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] IdentityAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] LivenessAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] ArithmeticAdapters = Array.Empty<RqlTypeAdapter>();
    internal RqlTypeAdapter[] LiteralAdapters = Array.Empty<RqlTypeAdapter>();

    /// <summary>New-instance factory members.</summary>
    internal RqlTypeAdapter[] FactoryAdapters = Array.Empty<RqlTypeAdapter>();

    /// <summary>Type names the wire type covers (interface ⇒ its bindings; enum ⇒ itself).</summary>
    public IReadOnlyCollection<string> TypeNames { get; internal set; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to an empty list, so a type with no callable methods yields zero entries rather
    /// than null.
    /// </summary>
    public IReadOnlyList<CallableMethod> Callable { get; internal set; } = Array.Empty<CallableMethod>();

    /// <summary>True if the wire type covers the given type name.</summary>
    public bool IsA(string typeName) => TypeNames.Contains(typeName);

    // Lookup. The exact table is tried first, then the case-insensitive one.
    internal Dictionary<string, MemberAccessor> ByName { get; set; } = new();     // exact — objects
    /// <summary>
    /// Case-insensitive fallback, consulted only after ByName misses, so an exact-case match always
    /// wins when two names differ only by case.
    /// </summary>
    internal Dictionary<string, MemberAccessor> ByNameCI { get; set; } = new(StringComparer.OrdinalIgnoreCase); // structs

    /// <summary>Member by name — exact match first, then case-insensitive. O(1).</summary>
    public MemberAccessor? Find(string name)
        => ByName.TryGetValue(name, out var exact) ? exact
           : ByNameCI.TryGetValue(name, out var lenient) ? lenient : null;

    // How to get the element count off a runtime container.
    internal Func<object, int>? CountGetter { get; set; }

    /// <summary>
    /// These flags derive from Kind, so a type is at most one of list, map, struct or object.
    /// </summary>
    public bool IsList => Kind == TypeKind.List;
    public bool IsMap => Kind == TypeKind.Map;
    public bool WritesThrough { get; internal set; }
    public bool IsStruct => Kind == TypeKind.Struct;
    public bool IsObject => Kind == TypeKind.Object;
}
