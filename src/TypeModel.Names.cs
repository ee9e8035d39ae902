namespace Rql.Execution;

// Type names: the short name queries use ($type, refs, `is`, schema) and the friendly text
// that describes a member's or parameter's type.
public sealed partial class TypeModel
{
    // Scalars read as their C# keywords in every name, so `5` is an int, not an Int32.
    private static readonly Dictionary<Type, string> Keywords = new()
    {
        [typeof(bool)] = "bool", [typeof(byte)] = "byte", [typeof(sbyte)] = "sbyte", [typeof(char)] = "char",
        [typeof(short)] = "short", [typeof(ushort)] = "ushort", [typeof(int)] = "int", [typeof(uint)] = "uint",
        [typeof(long)] = "long", [typeof(ulong)] = "ulong", [typeof(float)] = "float", [typeof(double)] = "double",
        [typeof(decimal)] = "decimal", [typeof(string)] = "string", [typeof(object)] = "object", [typeof(void)] = "void",
    };

    /// <summary>The short name of a type: the host's <see cref="TypeDisplayName"/>, else its keyword or its
    /// name without generic arity or namespace. Nullable names its underlying type.</summary>
    public string NameOf(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        var renamed = _typeDisplayName?.Invoke(t);
        return string.IsNullOrEmpty(renamed) ? BareName(t) : renamed;
    }

    /// <summary>Like <see cref="FriendlyName"/>, with the host's type names.</summary>
    public string FriendlyNameOf(Type type) => Friendly(type, NameOf);

    /// <summary>Readable type text: keywords for scalars, <c>T?</c>, <c>T[]</c>, <c>List&lt;Unit&gt;</c>
    /// (generic arguments joined without spaces, so the text stays one token in comma lists).</summary>
    public static string FriendlyName(Type type) => Friendly(type, BareName);

    private static string Friendly(Type t, Func<Type, string> name)
    {
        if (Nullable.GetUnderlyingType(t) is { } u) return Friendly(u, name) + "?";
        if (t.IsArray) return Friendly(t.GetElementType()!, name) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        if (t.IsGenericType && !t.IsGenericTypeDefinition)
            return name(t) + "<" + string.Join(",", t.GetGenericArguments().Select(g => Friendly(g, name))) + ">";
        return name(t);
    }

    private static string BareName(Type t)
    {
        if (Keywords.TryGetValue(t, out var keyword)) return keyword;
        var tick = t.Name.IndexOf('`');
        return tick < 0 ? t.Name : t.Name[..tick];
    }

    /// <summary>For objects and structs, the short names of the type, its bases (not object or ValueType) and its
    /// interfaces; scalars, enums, lists and maps are only themselves (an enum's IComparable is no type to ask for).</summary>
    private string[] TypeNamesOf(Type t, TypeKind kind)
    {
        if (kind is not (TypeKind.Object or TypeKind.Struct)) return [NameOf(t)];
        var names = new List<string> { NameOf(t) };   // itself even when it is object
        for (var b = t.BaseType; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
            names.Add(NameOf(b));
        names.AddRange(t.GetInterfaces().Select(NameOf));
        return names.Distinct().ToArray();
    }
}
