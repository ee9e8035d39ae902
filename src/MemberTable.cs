using System;
using System.Collections.Generic;
using System.Linq;

namespace Rql.Execution {

/// <summary>Ordered members of one host type. Declaration order is the column order.<para>
/// Use <see cref="Hide"/>, <see cref="HideWhere"/>, <see cref="Only"/>, <see cref="ReadOnly"/>,
/// <see cref="CopyOnRead"/>, <see cref="WritesThrough"/> and the identity and display declarations to shape the
/// surface without touching the host class.</para></summary>
public sealed class MemberTable {

    private readonly List<MemberAccessor> _members;
    private readonly List<CallableMethod> _methods;
    private readonly Type _type;
    private readonly Action<Type, List<MemberAccessor>, Func<System.Reflection.FieldInfo, bool>> _includeFields;

    internal MemberTable(Type type, List<MemberAccessor> members, List<CallableMethod> methods, Action<Type, List<MemberAccessor>, Func<System.Reflection.FieldInfo, bool>> includeFields) {
        _type = type;
        _members = members;
        _methods = methods;
        _includeFields = includeFields;
    }

    /// <summary>Methods this type exposes.</summary>
    public IReadOnlyList<CallableMethod> Methods => _methods;

    /// <summary>Add a callable method, replacing one with the same name and parameter count.</summary>
    public MemberTable AddMethod(CallableMethod method) {
        // Replacement matches on name and parameter count only, so an overload with the same arity
        // but different parameter types is dropped rather than kept alongside.
        _methods.RemoveAll(m => m.Name == method.Name && m.Parameters.Count == method.Parameters.Count);
        // The new method goes to the end of the list, so a replaced method loses its former
        // position in Methods.
        _methods.Add(method);
        return this;
    }

    /// <summary>Add a callable method from parts.</summary>
    public MemberTable AddMethod(string name, IReadOnlyList<CallableParameter> parameters, Type returnType, Func<object, object?[], object?> invoke, string? description = null, Func<object, object?[], string?>? validate = null)
        => AddMethod(new CallableMethod(name, parameters, returnType, invoke, description, validate));

    /// <summary>Expose one of this type's own public instance methods by name - every overload that is not
    /// generic and has no by-ref parameters.</summary>
    public MemberTable Expose(string name, string? description = null) {
        // Inherited public instance methods are included as well, not only ones declared on this
        // type itself.
        var found = _type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(m => m.Name == name && !m.IsGenericMethodDefinition && !m.IsSpecialName
                && m.GetParameters().All(p => !p.ParameterType.IsByRef)).ToList();
        // Throws when nothing matches, so a misspelled name fails at configuration time instead of
        // silently exposing nothing.
        if (found.Count == 0) throw new ArgumentException($"type {_type.Name} has no public instance method '{name}' to expose");
        // Each overload goes through AddMethod, so an overload replaces an earlier method with the
        // same name and parameter count.
        foreach (var method in found) AddMethod(CallableMethod.FromReflection(method, description));
        return this;
    }

    /// <summary>Hide methods by name.</summary>
    public MemberTable HideMethods(params string[] names) {
        // Every name is checked before anything is removed, so one unknown name leaves the method
        // list unchanged.
        foreach (var n in names) if (!_methods.Any(m => m.Name == n)) throw new ArgumentException($"type {_type.Name} has no callable method '{n}' to hide");
        _methods.RemoveAll(m => names.Contains(m.Name));
        return this;
    }

    /// <summary>Add a keyed map with a virtual getter - see <see cref="VirtualMap{TValue}"/>. Strongly typed.</summary>
    public MemberTable AddMap<TValue>(string name, Func<object, IEnumerable<string>> keys, Func<object, string, TValue> get, Action<object, string, TValue>? set = null, Func<object, string, TValue, string?>? validate = null, string? description = null, Func<object, string, bool>? has = null)
        => AddMapCore(name, new VirtualMapSpec<TValue> { Keys = keys, Get = get, Set = set, Validate = validate, Has = has }, description);

    /// <summary>Add a mixed map whose entry type is given per key - see <see cref="VirtualMapSpec{TValue}.EntryType"/>.</summary>
    public MemberTable AddMixedMap(string name, Func<object, IEnumerable<string>> keys, Func<object, string, Type?> entryType, Func<object, string, object?> get, Action<object, string, object?>? set = null, Func<object, string, object?, string?>? validate = null, string? description = null, Func<object, string, bool>? has = null)
        => AddMapCore(name, new VirtualMapSpec<object?> { Keys = keys, Get = get, Set = set, Validate = validate, EntryType = entryType, Has = has }, description);

    private MemberTable AddMapCore<TValue>(string name, VirtualMapSpec<TValue> spec, string? description) {
        // A setter on an unboxed struct would change a copy, so map setters on value types need
        // the WritesThrough declaration first.
        if (spec.Set != null && _type.IsValueType && !IsWritesThrough)
            throw new ArgumentException($"virtual map setters on value type {_type.Name} would write to a copy (mark the type WritesThrough if it is a handle)");
        // The map is exposed as an ordinary virtual member whose getter wraps the host object in a
        // new VirtualMap on each read.
        return Add(name, typeof(VirtualMap<TValue>), o => new VirtualMap<TValue>(o, spec), description: description);
    }

    /// <summary>The runtime type.</summary>
    public Type Type => _type;

    /// <summary>Members in declaration order.</summary>
    public IReadOnlyList<MemberAccessor> Members => _members;

    /// <summary>Whether a member exists.</summary>
    public bool Contains(string name) => _members.Any(m => m.Name == name);

    /// <summary>Add a virtual member - no backing property, value computed by the callback. A member of the same
    /// name is replaced and keeps its slot.</summary>
    public MemberTable Add(string name, Type type, Func<object, object?> get, Action<object, object?>? set = null, Func<object, object?, string?>? validate = null, string? description = null, bool owning = false) {
        // Rejects both null and "", since lookups, replacement and Hide all match members by name.
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("member name required", nameof(name));
        // This check reads IsWritesThrough at call time, so WritesThrough must be declared before
        // virtual setters are added.
        if (set != null && _type.IsValueType && !IsWritesThrough)
            throw new ArgumentException($"virtual setters on value type {_type.Name} would write to a copy; expose a writable field or property instead (or mark the type WritesThrough if it is a handle)");
        // NextOrder runs before the list changes, so a replacement keeps the old member's Order.
        var accessor = MemberAccessor.Virtual(name, type, _type, get, set, validate, description, owning, NextOrder(name));
        var existing = _members.FindIndex(m => m.Name == name);
        // A replacement takes the existing index in the list; a new name is appended at the end.
        if (existing >= 0) _members[existing] = accessor; else _members.Add(accessor);
        return this;
    }

    /// <summary>Remove members by name.</summary>
    public MemberTable Hide(params string[] names) {
        // Validation comes before removal, so an unknown name throws and hides nothing.
        RequireAll(names);
        _members.RemoveAll(m => names.Contains(m.Name));
        return this;
    }

    /// <summary>Keep only these members.</summary>
    public MemberTable Only(params string[] names) {
        // With a valid empty list, nothing is kept and every member is removed.
        RequireAll(names);
        _members.RemoveAll(m => !names.Contains(m.Name));
        return this;
    }

    private void RequireAll(string[] names) {
        // Shared by Hide, Only, Identity and Display, so a configuration typo fails with the type
        // and member named.
        foreach (var n in names) if (!_members.Any(m => m.Name == n)) throw new ArgumentException($"type {_type.Name} has no member '{n}' to configure");
    }

    /// <summary>Nothing can be assigned to these members.</summary>
    public MemberTable ReadOnly(params string[] names) => Change(names, m => m.With(canWrite: false));

    /// <summary>Hide the members the predicate matches - by name alone, by type alone, by type and name, or
    /// whatever else.</summary>
    public MemberTable HideWhere(Func<MemberAccessor, bool> hide) { _members.RemoveAll(m => hide(m)); return this; }

    /// <summary>Mark members copy-on-read - see <see cref="MemberAccessor.CopyOnRead"/>.</summary>
    public MemberTable CopyOnRead(params string[] names) => Change(names, m => m.With(copyOnRead: true));

    /// <summary>Declare a value type as a write-through handle - virtual member and map setters are then allowed.
    /// Without this, adding them to a value type throws.</summary>
    public MemberTable WritesThrough() {
        // Only value types qualify; reference types already write through their reference, so the
        // flag would mean nothing for them.
        if (!_type.IsValueType) throw new ArgumentException($"{_type.Name} is not a value type; WritesThrough applies to handle structs");
        IsWritesThrough = true;
        return this;
    }

    internal bool IsWritesThrough { get; private set; }

    /// <summary>The member declared with <see cref="Identity"/>, or null.</summary>
    internal string? IdentityName { get; private set; }

    /// <summary>The member declared with <see cref="Display"/>, or null.</summary>
    internal string? DisplayName { get; private set; }

    /// <summary>Declare the identity member.</summary>
    public MemberTable Identity(string name) { RequireAll(new[] { name }); IdentityName = name; return this; }

    /// <summary>Declare the display member - used when the value itself must be shown.</summary>
    public MemberTable Display(string name) { RequireAll(new[] { name }); DisplayName = name; return this; }

    /// <summary>Mark members as references: a value assigned to them is not owned by the host object.</summary>
    public MemberTable Reference(params string[] names) => Change(names, m => m.With(owning: false));

    /// <summary>Absent from the projection unless named in the query text.</summary>
    public MemberTable ExplicitOnly(params string[] names) => Change(names, m => m.With(explicitOnly: true));

    /// <summary>Set the reference text for a member.</summary>
    public MemberTable Describe(string name, string description) => Change(new[] { name }, m => m.With(description: description));

    /// <summary>Choose which public instance fields are members, by predicate.</summary>
    public MemberTable IncludeFields(Func<System.Reflection.FieldInfo, bool> include) { _includeFields(_type, _members, include); return this; }

    /// <summary>
    /// Changes are applied one name at a time, so if a later name is unknown, the earlier names
    /// stay changed when the exception is thrown.
    /// </summary>
    private MemberTable Change(IEnumerable<string> names, Func<MemberAccessor, MemberAccessor> change) {
        foreach (var n in names) {
            var i = _members.FindIndex(m => m.Name == n);
            if (i < 0) throw new ArgumentException($"type {_type.Name} has no member '{n}' to configure");
            // Accessors are immutable copies, so the changed accessor replaces the old one in the
            // same slot.
            _members[i] = change(_members[i]);
        }
        return this;
    }

    /// <summary>
    /// Orders can have gaps after Hide, so a new member takes max+1 instead of Count; with orders 0
    /// and 2 left, the next is 3.
    /// </summary>
    private int NextOrder(string name) {
        var existing = _members.FirstOrDefault(m => m.Name == name);
        if (existing != null) return existing.Order;
        return _members.Count == 0 ? 0 : _members.Max(m => m.Order) + 1;
    }
}

/// <summary>Typed fluent view of a <see cref="MemberTable"/> - lambda-typed members and methods.</summary>
public sealed class MemberTable<T> {

    /// <summary>Wrap an ordered table.</summary>
    public MemberTable(MemberTable table) { Untyped = table; }

        /// <summary>The underlying untyped member table.</summary>
    public MemberTable Untyped { get; }

        /// <summary>Add a member with explicit type and optional setter.</summary>
    public MemberTable<T> Add<TValue>(string name, Func<T, TValue> get, Action<T, TValue>? set = null, Func<T, TValue, string?>? validate = null, string? description = null, bool owning = false) {
        // Values pass through untyped, so a wrong runtime type surfaces as an InvalidCastException
        // inside the callback.
        Untyped.Add(name, typeof(TValue), o => get((T)o!), set == null ? null : (o, v) => set((T)o!, (TValue)v!),
            validate == null ? null : (o, v) => validate((T)o!, (TValue)v!), description, owning);
        return this;
    }

        /// <summary>Hide members by name.</summary>
    public MemberTable<T> Hide(params string[] names) { Untyped.Hide(names); return this; }

        /// <summary>Hide members the predicate matches.</summary>
    public MemberTable<T> HideWhere(Func<MemberAccessor, bool> hide) { Untyped.HideWhere(hide); return this; }

        /// <summary>Mark members copy-on-read.</summary>
    public MemberTable<T> CopyOnRead(params string[] names) { Untyped.CopyOnRead(names); return this; }

        /// <summary>Make the value type behave as a write-through handle.</summary>
    public MemberTable<T> WritesThrough() { Untyped.WritesThrough(); return this; }

        /// <summary>Set the member used as identity.</summary>
    public MemberTable<T> Identity(string name) { Untyped.Identity(name); return this; }

        /// <summary>Set the member used when the value itself must be shown.</summary>
    public MemberTable<T> Display(string name) { Untyped.Display(name); return this; }

        /// <summary>Expose an existing public method by name.</summary>
    public MemberTable<T> Expose(string name, string? description = null) { Untyped.Expose(name, description); return this; }

        /// <summary>Hide methods by name.</summary>
    public MemberTable<T> HideMethods(params string[] names) { Untyped.HideMethods(names); return this; }

        /// <summary>Declare a void method with no parameters.</summary>
    public MemberTable<T> Method(string name, Action<T> body, string? description = null, Func<T, string?>? validate = null) =>
        Add(name, typeof(void), (o, a) => { body((T)o!); return null; }, description, validate == null ? null : (o, a) => validate((T)o!));

        /// <summary>Declare a void method with one parameter.</summary>
    public MemberTable<T> Method<A>(string name, Action<T, A> body, string p1, string? description = null, Func<T, A, string?>? validate = null) =>
        Add(name, typeof(void), (o, a) => { body((T)o!, (A)a[0]!); return null; }, description, validate == null ? null : (o, a) => validate((T)o!, (A)a[0]!), (p1, typeof(A)));

        /// <summary>Declare a void method with two parameters.</summary>
    public MemberTable<T> Method<A, B>(string name, Action<T, A, B> body, string p1, string p2, string? description = null, Func<T, A, B, string?>? validate = null) =>
        Add(name, typeof(void), (o, a) => { body((T)o!, (A)a[0]!, (B)a[1]!); return null; }, description, validate == null ? null : (o, a) => validate((T)o!, (A)a[0]!, (B)a[1]!), (p1, typeof(A)), (p2, typeof(B)));

        /// <summary>Declare a function with no parameters.</summary>
    public MemberTable<T> Function<R>(string name, Func<T, R> body, string? description = null, Func<T, string?>? validate = null) =>
        Add(name, typeof(R), (o, a) => body((T)o!), description, validate == null ? null : (o, a) => validate((T)o!));

        /// <summary>Declare a function with one parameter.</summary>
    public MemberTable<T> Function<A, R>(string name, Func<T, A, R> body, string p1, string? description = null, Func<T, A, string?>? validate = null) =>
        Add(name, typeof(R), (o, a) => body((T)o!, (A)a[0]!), description, validate == null ? null : (o, a) => validate((T)o!, (A)a[0]!), (p1, typeof(A)));

        /// <summary>Declare a function with two parameters.</summary>
    public MemberTable<T> Function<A, B, R>(string name, Func<T, A, B, R> body, string p1, string p2, string? description = null, Func<T, A, B, string?>? validate = null) =>
        Add(name, typeof(R), (o, a) => body((T)o!, (A)a[0]!, (B)a[1]!), description, validate == null ? null : (o, a) => validate((T)o!, (A)a[0]!, (B)a[1]!), (p1, typeof(A)), (p2, typeof(B)));

    /// <summary>
    /// Methods declared through this view go through AddMethod, so they replace an existing method
    /// with the same name and parameter count.
    /// </summary>
    private MemberTable<T> Add(string name, Type returns, Func<object, object?[], object?> invoke, string? description, Func<object, object?[], string?>? validate, params (string Name, Type Type)[] ps) {
        Untyped.AddMethod(name, ps.Select(p => new CallableParameter(p.Name, p.Type)).ToArray(), returns,
            invoke, description, validate);
        return this;
    }

        /// <summary>Add a key-value map - strongly typed.</summary>
    public MemberTable<T> Map<TValue>(string name, Func<T, IEnumerable<string>> keys, Func<T, string, TValue> get, Action<T, string, TValue>? set = null, Func<T, string, TValue, string?>? validate = null, string? description = null, Func<T, string, bool>? has = null) {
        // Map setters on a value type T still need WritesThrough, since AddMapCore checks it.
        Untyped.AddMap<TValue>(name, o => keys((T)o), (o, k) => get((T)o, k), set == null ? null : (o, k, v) => set((T)o, k, v), validate == null ? null : (o, k, v) => validate((T)o, k, v), description, has == null ? null : (o, k) => has((T)o, k));
        return this;
    }

        /// <summary>Keep only these members.</summary>
    public MemberTable<T> Only(params string[] names) { Untyped.Only(names); return this; }

        /// <summary>Mark members read-only.</summary>
    public MemberTable<T> ReadOnly(params string[] names) { Untyped.ReadOnly(names); return this; }

        /// <summary>Mark members as references.</summary>
    public MemberTable<T> Reference(params string[] names) { Untyped.Reference(names); return this; }

        /// <summary>Mark members explicit-only.</summary>
    public MemberTable<T> ExplicitOnly(params string[] names) { Untyped.ExplicitOnly(names); return this; }

        /// <summary>Attach reference text to a member.</summary>
    public MemberTable<T> Describe(string name, string description) { Untyped.Describe(name, description); return this; }

        /// <summary>Use a predicate to decide which fields are members.</summary>
    public MemberTable<T> IncludeFields(Func<System.Reflection.FieldInfo, bool> include) { Untyped.IncludeFields(include); return this; }
}

}
