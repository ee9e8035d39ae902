/*
 * Holds the engine's registries and the type model that queries read objects through. Sources,
 * extension functions, stages and guides live in ordinal-keyed collections, and registering an
 * existing name replaces the earlier entry. Every setter or registration that changes the type
 * model first swaps the process-wide TypeModel.Shared for a private copy in the same mode, so
 * other engines keep the shared one unchanged. Changes that affect member names or reachable types
 * call InvalidateKnownMembers, so the next Known() rebuilds the vocabulary. The _sourceTypes
 * dictionary is also the lock for that cache.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Rql.Execution;

/// <summary>The engine's registrations: sources, extension functions and stages,
/// guides, type adapters and modules, plus the type model queries read through.</summary>
public sealed partial class RqlEngine
{
    /// <summary>
    /// Keyed ordinally, so source names are case-sensitive. SearchSourcesCore and DescribeTypes
    /// start their walks from these getters.
    /// </summary>
    private readonly Dictionary<string, SourceRegistration> _sources = new Dictionary<string, SourceRegistration>(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<object[], object>> _functions = new Dictionary<string, Func<object[], object>>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _functionDescriptions = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly Dictionary<string, StageHandler> _stages = new Dictionary<string, StageHandler>(StringComparer.Ordinal);

    // Handles for objects without a stable id: object -> handle (weakly keyed),
    // and handle -> object (weakly referenced).
    private readonly ConditionalWeakTable<object, object> _handles = new ConditionalWeakTable<object, object>();
    /// <summary>
    /// Guarded by locking the dictionary itself. HandleOf adds entries and sweeps dead ones, and
    /// ResolveRef reads from it for Type@handle refs.
    /// </summary>
    private readonly Dictionary<long, WeakReference> _handleTargets = new Dictionary<long, WeakReference>();

    /// <summary>
    /// Collects the reports from both AddModulesFrom and AddModules, in call order.
    /// </summary>
    private readonly List<RqlModuleReport> _modules = new List<RqlModuleReport>();

    public EngineDefaults Defaults { get; } = new EngineDefaults();

    public MutationPolicy Mutations { get; } = new MutationPolicy();

    public string RuntimeName { get; set; } = "dotnet";

    // Concrete types observed per source; also the lock for the vocabulary cache.
    private readonly Dictionary<string, HashSet<Type>> _sourceTypes = new Dictionary<string, HashSet<Type>>(StringComparer.Ordinal);

    private readonly List<KeyValuePair<string, string>> _guides = new List<KeyValuePair<string, string>>();

    public RqlEngine(AccessorMode accessors = AccessorMode.Compiled)
    {
        // The default mode shares one type model until the engine customizes it.
        Types = accessors == AccessorMode.Compiled ? TypeModel.Shared : new TypeModel(accessors);
    }

    public TypeModel Types { get; private set; }

    public RqlEngine ExcludeTypes(Func<Type, bool> excluded)
    {
        if (excluded == null) throw new ArgumentNullException(nameof(excluded));
        // Copy-on-write: the first customization gives this engine its own TypeModel, so
        // exclusions never leak into TypeModel.Shared.
        if (ReferenceEquals(Types, TypeModel.Shared)) Types = new TypeModel(Types.Mode);
        Types.ExcludeTypes(excluded);
        // Excluded types can drop members from the reachable set, so the cached vocabulary has to
        // be rebuilt.
        InvalidateKnownMembers();
        return this;
    }

    public IReadOnlyList<RqlModuleReport> AddModulesFrom(IEnumerable<Assembly> assemblies, Func<Assembly, bool> skipAssembly = null)
    {
        IReadOnlyList<RqlModuleReport> reports = ModuleDiscovery.Configure(this, assemblies, skipAssembly);
        _modules.AddRange(reports);
        return reports;
    }

    public IReadOnlyList<RqlModuleReport> AddModules(IEnumerable<Type> moduleTypes)
    {
        IReadOnlyList<RqlModuleReport> reports = ModuleDiscovery.Configure(this, moduleTypes, new List<RqlModuleReport>());
        _modules.AddRange(reports);
        return reports;
    }

    internal Registrations Recording { get; set; }

    public IReadOnlyList<RqlModuleReport> Modules => _modules;

    public RqlEngine AddAdapter(RqlTypeAdapter adapter)
    {
        if (adapter == null) throw new ArgumentNullException(nameof(adapter));
        if (ReferenceEquals(Types, TypeModel.Shared)) Types = new TypeModel(Types.Mode);
        Types.AddAdapter(adapter);
        // Only noted while a Recording is set; the adapter is registered either way.
        Recording?.Adapters.Add(adapter);
        InvalidateKnownMembers();
        return this;
    }

    public IReadOnlyList<RqlTypeAdapter> Adapters => Types.Adapters;

    public Func<object, bool> IsAlive
    {
        get => Types.HostAlive;
        set
        {
            if (ReferenceEquals(Types, TypeModel.Shared)) Types = new TypeModel(Types.Mode);
            Types.HostAlive = value;
        }
    }

    public Func<Type, IReadOnlyDictionary<string, string>> EnumAliases
    {
        get => Types.EnumAliases;
        set
        {
            if (ReferenceEquals(Types, TypeModel.Shared)) Types = new TypeModel(Types.Mode);
            Types.EnumAliases = value;
        }
    }

    public Func<Type, string> TypeDisplayName
    {
        get => Types.TypeDisplayName;
        set
        {
            if (ReferenceEquals(Types, TypeModel.Shared)) Types = new TypeModel(Types.Mode);
            Types.TypeDisplayName = value;
            // Display names feed ShortName, which TypesDeclaring reports, so the cache is cleared.
            InvalidateKnownMembers();
        }
    }

    // --- sources ---------------------------------------------------------

    public RqlEngine AddSource(string name, Func<object> getter, string description = null)
    {
        return AddSource(name, getter, description, null);
    }

    public RqlEngine AddSource(string name, Func<object> getter, string description, Type declaredType)
    {
        ValidateName(name, allowDots: true);
        // A repeated name overwrites the old registration in place.
        _sources[name] = new SourceRegistration(name, getter, description, declaredType);
        if (Recording != null) Registrations.Note(Recording.Sources, name);
        lock (_sourceTypes)
        {
            // Forgets the types observed under the old registration of this name, so
            // EnsureSourceType probes the new getter again.
            _sourceTypes.Remove(name);
        }
        InvalidateKnownMembers();
        return this;
    }

    public RqlEngine AddSource<T>(string name, Func<T> getter, string description = null)
    {
        if (getter == null) throw new ArgumentNullException(nameof(getter));
        Type declared = typeof(T);
        // Takes the element type of arrays and IEnumerable<T> implementations; for example, int[]
        // gives int and List<Player> gives Player.
        Type element = declared.IsArray
            ? declared.GetElementType()
            : TypeModel.FindGeneric(declared, typeof(IEnumerable<>))?.GetGenericArguments()[0];
        if (element == null)
        {
            // A non-generic collection such as ArrayList yields object. A non-enumerable T is its
            // own element, so a source of type Player keeps Player.
            element = typeof(System.Collections.IEnumerable).IsAssignableFrom(declared) ? typeof(object) : declared;
        }
        // An element type of object or an interface reveals nothing: leave the
        // type to be observed from the values.
        bool opaque = element == typeof(object) || element.IsInterface;
        // For an opaque element the declared type is passed as null, which leaves the concrete
        // types to be found by probing values through EnsureSourceType and NoteSourceType.
        return AddSource(name, () => getter(), description, opaque ? null : declared);
    }
}
