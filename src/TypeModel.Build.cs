using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Rql.Execution;

// Population of one TypeInfo: kind, names, adapters, reflected members and methods, then the
// adapters' member tables.
public sealed partial class TypeModel
{
    private const BindingFlags DeclaredPublic = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    private void Populate(TypeInfo info)
    {
        // A boxed Nullable is its underlying value, so everything is read off that type.
        var t = Nullable.GetUnderlyingType(info.Type) ?? info.Type;
        info.Kind = KindOf(t, out var element, out var key);
        info.ElementType = element;
        info.KeyType = key;
        info.ShortName = NameOf(t);
        info.FriendlyName = FriendlyNameOf(info.Type);
        info.TypeNames = TypeNamesOf(t, info.Kind);

        var adapters = _registry.For(t);   // most specific first
        info.AdapterArray = adapters;
        info.EncodeAdapters = WithCap(adapters, AdapterCaps.Encode);
        info.CoerceAdapters = WithCap(adapters, AdapterCaps.Coerce);
        info.EqualityAdapters = WithCap(adapters, AdapterCaps.Equality);
        info.OrderingAdapters = WithCap(adapters, AdapterCaps.Ordering);
        info.IdentityAdapters = WithCap(adapters, AdapterCaps.Identity);
        info.LivenessAdapters = WithCap(adapters, AdapterCaps.Liveness);
        info.ArithmeticAdapters = WithCap(adapters, AdapterCaps.Arithmetic);
        info.LiteralAdapters = WithCap(adapters, AdapterCaps.Literal);
        info.FactoryAdapters = WithCap(adapters, AdapterCaps.Factory);
        // An adapter describes the type without touching it, so its text wins over the attribute.
        info.Description = adapters.Select(a => a.Description).FirstOrDefault(d => d != null)
            ?? t.GetCustomAttribute<RqlDescriptionAttribute>(false)?.Text;
        info.LiteralSchema = adapters.Select(a => a.LiteralSchema).FirstOrDefault(s => s != null);
        if (info.Kind is TypeKind.List or TypeKind.Map) info.CountGetter = CountGetterOf(t);
        if (info.Kind == TypeKind.Enum) return;   // an enum is its values

        var members = ReflectedMembers(t);
        var table = new MemberTable(t, members, CallableMethods(t), IncludeFields);
        // Least specific first, so the adapter closest to the type has the last word.
        for (var i = adapters.Length - 1; i >= 0; i--) adapters[i].ConfigureMembers(table);

        var list = table.Members.ToArray();
        info.Members = list;
        info.ImplicitMembers = list.Where(m => !m.ExplicitOnly).ToArray();
        info.Callable = table.Methods.ToArray();
        info.WritesThrough = table.IsWritesThrough;
        info.IdMember = Declared(list, table.IdentityName, typeof(RqlIdAttribute));
        info.DisplayMember = Declared(list, table.DisplayName, typeof(RqlDisplayAttribute));
        var exact = new Dictionary<string, MemberAccessor>(StringComparer.Ordinal);
        var lenient = new Dictionary<string, MemberAccessor>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in list)
        {
            exact.TryAdd(m.Name, m);
            lenient.TryAdd(m.Name, m);   // of two names differing by case, the earlier is found leniently
        }
        info.ByName = exact;
        info.ByNameCI = lenient;
    }

    private static RqlTypeAdapter[] WithCap(RqlTypeAdapter[] adapters, AdapterCaps cap)
        => adapters.Length == 0 ? adapters : adapters.Where(a => (a.Caps & cap) != 0).ToArray();

    // Identity and display come from the table's declaration, else the attribute; no guessing
    // from names like "Id".
    private static MemberAccessor? Declared(MemberAccessor[] members, string? declared, Type attribute)
        => declared != null ? members.FirstOrDefault(m => m.Name == declared) : members.FirstOrDefault(m => m.IsDefined(attribute));

    private static TypeKind KindOf(Type t, out Type? element, out Type? key)
    {
        element = key = null;
        if (IsScalarType(t)) return TypeKind.Scalar;
        if (t.IsEnum) return TypeKind.Enum;
        var map = FindGeneric(t, typeof(IDictionary<,>)) ?? FindGeneric(t, typeof(IReadOnlyDictionary<,>));
        if (map != null || typeof(IDictionary).IsAssignableFrom(t))
        {
            key = map?.GetGenericArguments()[0] ?? typeof(object);
            element = map?.GetGenericArguments()[1] ?? typeof(object);
            return TypeKind.Map;
        }
        if (t.IsArray || typeof(IEnumerable).IsAssignableFrom(t))
        {
            element = t.IsArray ? t.GetElementType() : FindGeneric(t, typeof(IEnumerable<>))?.GetGenericArguments()[0] ?? typeof(object);
            return TypeKind.List;
        }
        return t.IsValueType && !TreatedAsObject.ContainsKey(t) ? TypeKind.Struct : TypeKind.Object;
    }

    private Func<object, int>? CountGetterOf(Type t)
    {
        if (typeof(ICollection).IsAssignableFrom(t)) return o => ((ICollection)o).Count;
        var counted = FindGeneric(t, typeof(IReadOnlyCollection<>)) ?? FindGeneric(t, typeof(ICollection<>));
        if (counted?.GetProperty("Count") is not { } count) return null;
        var get = Getter(count);
        return o => (int)get(o)!;
    }

    /// <summary>The classes of the hierarchy, base first (object and ValueType left out); for an
    /// interface, the interfaces it extends and then itself.</summary>
    private static IEnumerable<Type> Levels(Type t)
    {
        if (t.IsInterface) return t.GetInterfaces().Append(t);
        var chain = new List<Type>();
        for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Add(b);
        chain.Reverse();
        return chain;
    }

    // Public readable instance properties (no indexers), then public instance fields, per level
    // base first, each in declaration order. A redeclared name keeps the base's slot.
    private List<MemberAccessor> ReflectedMembers(Type t)
    {
        var members = new List<MemberAccessor>();
        foreach (var level in Levels(t))
        {
            var declared = level.GetProperties(DeclaredPublic)
                .Where(p => p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.MetadataToken).Cast<MemberInfo>()
                .Concat(PublicFields(level));
            foreach (var m in declared)
            {
                var type = m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType;
                if (m.IsDefined(typeof(RqlIgnoreAttribute)) || IsExcluded(type)) continue;
                var slot = members.FindIndex(x => x.Name == m.Name);
                if (slot >= 0) members[slot] = Reflected(m, type, members[slot].Order);
                else members.Add(Reflected(m, type, members.Count));
            }
        }
        return members;
    }

    private static IEnumerable<FieldInfo> PublicFields(Type level)
        => level.GetFields(DeclaredPublic).OrderBy(f => f.MetadataToken);

    private bool IsExcluded(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return _excluded.Any(x => x(t));
    }

    private MemberAccessor Reflected(MemberInfo m, Type type, int order)
    {
        var writable = m switch
        {
            PropertyInfo p => p.SetMethod is { IsPublic: true } set && !IsInitOnly(set),
            _ => !((FieldInfo)m).IsInitOnly,
        };
        return new MemberAccessor(m, type, Getter(m), writable && !m.IsDefined(typeof(RqlReadOnlyAttribute)),
            owning: !m.IsDefined(typeof(RqlReferenceAttribute)), order);
    }

    // An init accessor can only run during construction: after that the member is read-only.
    private static bool IsInitOnly(MethodInfo set)
        => set.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit));

    /// <summary>Adds the public instance fields the predicate accepts and drops the reflected fields it rejects
    /// (<see cref="MemberTable.IncludeFields"/>).</summary>
    private void IncludeFields(Type t, List<MemberAccessor> members, Func<FieldInfo, bool> include)
    {
        members.RemoveAll(m => m.Member is FieldInfo f && !include(f));
        foreach (var f in Levels(t).SelectMany(PublicFields))
        {
            if (!include(f) || f.IsDefined(typeof(RqlIgnoreAttribute)) || IsExcluded(f.FieldType)
                || members.Any(m => m.Name == f.Name)) continue;
            members.Add(Reflected(f, f.FieldType, members.Count == 0 ? 0 : members.Max(m => m.Order) + 1));
        }
    }

    // [RqlCallable] public instance methods, base first in declaration order; read off the type
    // itself so a derived Validate<Name> companion is found for an inherited method.
    private static List<CallableMethod> CallableMethods(Type t)
        => t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Select(m => (Method: m, Mark: m.GetCustomAttribute<RqlCallableAttribute>(true)))
            .Where(x => x.Mark != null)
            .OrderBy(x => Depth(x.Method.DeclaringType)).ThenBy(x => x.Method.MetadataToken)
            .Select(x => CallableMethod.FromReflection(x.Method, x.Mark!.Description))
            .ToList();

    private static int Depth(Type? t)
    {
        var depth = 0;
        for (; t?.BaseType != null; t = t.BaseType) depth++;
        return depth;
    }

    private Func<object, object?> Getter(MemberInfo m)
    {
        if (Mode == AccessorMode.Reflection)
        {
            if (m is FieldInfo field) return field.GetValue;
            var property = (PropertyInfo)m;
            return o =>
            {
                // The getter's own exception surfaces as itself, as a compiled getter's does.
                try { return property.GetValue(o); }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            };
        }
        // Compiled on first read: a schema touches many members that no query ever reads.
        Func<object, object?>? compiled = null;
        return o => (compiled ??= Compile(m))(o);
    }

    private static Func<object, object?> Compile(MemberInfo m)
    {
        var o = Expression.Parameter(typeof(object), "o");
        var owner = Expression.Convert(o, m.DeclaringType!);
        Expression read = m is PropertyInfo p ? Expression.Property(owner, p) : Expression.Field(owner, (FieldInfo)m);
        return Expression.Lambda<Func<object, object?>>(Expression.Convert(read, typeof(object)), o).Compile();
    }
}
