using System.Reflection;

namespace Rql.Execution;

/// <summary>Builds and caches one <see cref="TypeInfo"/> per .NET type.</summary>
public sealed class TypeModel
{
    public static TypeModel Shared { get; } = new(AccessorMode.Compiled);

    public TypeModel(AccessorMode mode) { Mode = mode; }

    public AccessorMode Mode { get; }
    public IReadOnlyList<RqlTypeAdapter> Adapters => throw new NotImplementedException();
    internal AdapterCaps Caps => throw new NotImplementedException();
    public Func<object, bool>? HostAlive { get; set; }
    public Func<Type, IReadOnlyDictionary<string, string>>? EnumAliases { get; set; }
    public Func<Type, string>? TypeDisplayName { get; set; }

    public TypeInfo Info(Type type) => throw new NotImplementedException();
    public static TypeInfo Get(Type type) => throw new NotImplementedException();
    public void ExcludeTypes(Func<Type, bool> excluded) => throw new NotImplementedException();
    public void AddAdapter(RqlTypeAdapter adapter) => throw new NotImplementedException();
    public bool IsAlive(object o) => throw new NotImplementedException();
    public bool IsDead(object o) => throw new NotImplementedException();
    public object? Live(object? value) => throw new NotImplementedException();
    public string NameOf(Type type) => throw new NotImplementedException();
    public string FriendlyNameOf(Type type) => throw new NotImplementedException();
    public static string FriendlyName(Type type) => throw new NotImplementedException();
    public static Type? FindGeneric(Type type, Type genericDefinition) => throw new NotImplementedException();
    public static bool IsScalarType(Type type) => throw new NotImplementedException();
    public static IEnumerable<Type> LoadableTypes(Assembly assembly, Action<string>? onError = null) => throw new NotImplementedException();
    public static void TreatAsObject(Type type) => throw new NotImplementedException();
}
