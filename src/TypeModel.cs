using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Rql.Execution;

/// <summary>Builds and caches one <see cref="TypeInfo"/> per .NET type: its kind, members, methods,
/// names and the adapters that apply to it. Population is in TypeModel.Build.cs, names in TypeModel.Names.cs.</summary>
public sealed partial class TypeModel
{
    /// <summary>The model every <see cref="AccessorMode.Compiled"/> engine shares until it customizes its own.</summary>
    public static TypeModel Shared { get; } = new(AccessorMode.Compiled);

    private readonly AdapterRegistry _registry = new();
    // Finished infos only: readers on other threads never see one mid-population.
    private readonly ConcurrentDictionary<Type, TypeInfo> _infos = new();
    private readonly object _gate = new();
    private readonly List<Func<Type, bool>> _excluded = new();
    private Func<Type, string>? _typeDisplayName;
    // The TreatAsObject generation this cache was built under.
    private int _objectGeneration;

    // TreatAsObject is process-wide (a module calls it without an engine), so every model
    // compares this generation and drops its cache when it moved.
    private static readonly ConcurrentDictionary<Type, bool> TreatedAsObject = new();
    private static int _treatGeneration;

    /// <summary>A model that reads members in the given mode.</summary>
    public TypeModel(AccessorMode mode) { Mode = mode; }

    /// <summary>How member getters are made: compiled expression trees or reflection.</summary>
    public AccessorMode Mode { get; }

    /// <summary>Every registered adapter, in registration order.</summary>
    public IReadOnlyList<RqlTypeAdapter> Adapters => _registry.All;

    /// <summary>The union of the registered adapters' capabilities.</summary>
    internal AdapterCaps Caps => _registry.Caps;

    /// <summary>The host's liveness check, asked after the liveness adapters; null = every object is alive.</summary>
    public Func<object, bool>? HostAlive { get; set; }

    /// <summary>The host's extra names for enum values, per enum type.</summary>
    public Func<Type, IReadOnlyDictionary<string, string>>? EnumAliases { get; set; }

    /// <summary>The host's name for a type (its <see cref="TypeInfo.ShortName"/>, refs, <c>$type</c>, <c>is</c>);
    /// null or empty falls back to the type's own name.</summary>
    public Func<Type, string>? TypeDisplayName
    {
        get => _typeDisplayName;
        set { _typeDisplayName = value; Invalidate(); }   // cached short names are stale
    }

    /// <summary>The type's description, built once and cached. Never null.</summary>
    public TypeInfo Info(Type type)
    {
        if (_objectGeneration != Volatile.Read(ref _treatGeneration)) Invalidate();
        if (_infos.TryGetValue(type, out var info)) return info;
        lock (_gate)
        {
            if (_infos.TryGetValue(type, out info)) return info;
            info = new TypeInfo(type);
            Populate(info);
            _infos[type] = info;
            return info;
        }
    }

    /// <summary>The types this model has described so far, for any engine that uses it.</summary>
    internal IEnumerable<Type> KnownTypes => _infos.Keys;

    /// <summary>The shared model's info, for helpers that hold no model.</summary>
    public static TypeInfo Get(Type type) => Shared.Info(type);

    /// <summary>Drop members whose type the predicate matches.</summary>
    public void ExcludeTypes(Func<Type, bool> excluded)
    {
        lock (_gate) _excluded.Add(excluded);
        Invalidate();
    }

    /// <summary>Register an adapter; infos built before it are rebuilt on next use.</summary>
    public void AddAdapter(RqlTypeAdapter adapter)
    {
        _registry.Add(adapter);
        Invalidate();
    }

    private void Invalidate()
    {
        lock (_gate)
        {
            _objectGeneration = Volatile.Read(ref _treatGeneration);
            _infos.Clear();
        }
    }

    /// <summary>Liveness adapters first (the first answer wins), then <see cref="HostAlive"/>, else alive.</summary>
    public bool IsAlive(object o)
    {
        if ((Caps & AdapterCaps.Liveness) != 0)
            foreach (var a in Info(o.GetType()).LivenessAdapters)
                if (a.IsAlive(o) is bool alive) return alive;
        return HostAlive?.Invoke(o) ?? true;
    }

    /// <summary>True for an object (object kind) that is not alive; scalars, collections and structs never are dead.</summary>
    public bool IsDead(object o)
    {
        // The common case - no liveness anywhere - costs no lookup.
        if (HostAlive == null && (Caps & AdapterCaps.Liveness) == 0) return false;
        return Info(o.GetType()).Kind == TypeKind.Object && !IsAlive(o);
    }

    /// <summary>Null for a dead object, else the value itself.</summary>
    public object? Live(object? value) => value != null && IsDead(value) ? null : value;

    /// <summary>Handle structs of this type as objects (by reference, no member-wise equality); process-wide.</summary>
    public static void TreatAsObject(Type type)
    {
        TreatedAsObject[type] = true;
        Interlocked.Increment(ref _treatGeneration);
    }

    /// <summary>The closed type that <paramref name="type"/> is or implements or derives from for an open generic
    /// definition (<c>IEnumerable&lt;&gt;</c>, <c>List&lt;&gt;</c>), or null.</summary>
    public static Type? FindGeneric(Type type, Type genericDefinition)
    {
        if (genericDefinition.IsInterface)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == genericDefinition) return type;
            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericDefinition);
        }
        for (var t = type; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == genericDefinition) return t;
        return null;
    }

    /// <summary>Primitives, string, char, decimal, DateTime(Offset), TimeSpan, Guid and their Nullable.</summary>
    public static bool IsScalarType(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
            || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid);
    }

    // An assembly's types never change once loaded, and scans run per reachable type, so
    // complete lists are kept (weakly, so collectible assemblies can still unload).
    private static readonly ConditionalWeakTable<Assembly, Type[]> AssemblyTypes = new();

    /// <summary>The assembly's types; when some fail to load, the rest, with the failure passed to
    /// <paramref name="onError"/>.</summary>
    public static IEnumerable<Type> LoadableTypes(Assembly assembly, Action<string>? onError = null)
    {
        if (AssemblyTypes.TryGetValue(assembly, out var known)) return known;
        try
        {
            var types = assembly.GetTypes();
            if (!assembly.IsDynamic) AssemblyTypes.AddOrUpdate(assembly, types);
            return types;
        }
        catch (ReflectionTypeLoadException ex)
        {
            onError?.Invoke("some types could not be loaded: "
                + string.Join("; ", ex.LoaderExceptions.Where(e => e != null).Select(e => e!.Message).Distinct()));
            return ex.Types.Where(t => t != null).Select(t => t!).ToArray();
        }
    }
}
