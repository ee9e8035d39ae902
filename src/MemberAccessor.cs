using System;
using System.Reflection;

namespace Rql.Execution {

/// <summary>One exposed member of a host type, or a member this host adds (a virtual computed column).</summary>
public sealed class MemberAccessor {

    /// <summary>
    /// The name and description come from the reflected member, so renaming needs a virtual member
    /// instead.
    /// </summary>
    internal MemberAccessor(MemberInfo member, Type type, Func<object, object?> getter, bool canWrite, bool owning, int order) {
        Member = member;
        Name = member.Name;
        Type = type;
        Getter = getter;
        CanWrite = canWrite;
        Owning = owning;
        Order = order;
        DeclaringType = member.DeclaringType;
        Description = member.GetCustomAttribute<RqlDescriptionAttribute>()?.Text;
    }

    /// <summary>A copy with configuration changes - the getter is kept unless the configuration replaces it.</summary>
    private MemberAccessor(MemberAccessor m, Func<object, object?>? getter = null) {
        // Setter and Validate are carried over as well, so reconfiguring a virtual member keeps
        // its callbacks.
        Member = m.Member; Name = m.Name; Type = m.Type; Getter = getter ?? m.Getter; CanWrite = m.CanWrite; Owning = m.Owning; Order = m.Order; DeclaringType = m.DeclaringType; Description = m.Description; ExplicitOnly = m.ExplicitOnly; Setter = m.Setter; Validate = m.Validate;
        CopyOnRead = m.CopyOnRead;
    }

    /// <summary>A virtual member: computed on read, no backing property.</summary>
    internal static MemberAccessor Virtual(string name, Type type, Type? declaring, Func<object, object?> get, Action<object, object?>? set, Func<object, object?, string?>? validate, string? description, bool owning, int order)
        => new(name, type, declaring, get, order) { Setter = set, CanWrite = set != null, Validate = validate, Description = description, Owning = owning };

    /// <summary>
    /// This constructor is for virtual members only; Member stays null, which SetValue and
    /// IsDefined rely on.
    /// </summary>
    private MemberAccessor(string name, Type type, Type? declaring, Func<object, object?> get, int order) {
        Name = name; Type = type; DeclaringType = declaring; Getter = get; Order = order;
    }

    /// <summary>A copy with configuration changes - shape without touching the host type.</summary>
    internal MemberAccessor With(bool? canWrite = null, bool? owning = null, bool? explicitOnly = null, string? description = null, bool? copyOnRead = null, Func<object, object?>? getter = null)
        => new(this, getter) { CanWrite = canWrite ?? CanWrite, Owning = owning ?? Owning, ExplicitOnly = explicitOnly ?? ExplicitOnly, Description = description ?? Description, CopyOnRead = copyOnRead ?? CopyOnRead };

    /// <summary>The exposed name.</summary>
    public string Name { get; }

    /// <summary>The reflection member (null for a virtual member added by the host).</summary>
    public MemberInfo? Member { get; }

    /// <summary>The declaring CLR type.</summary>
    public Type? DeclaringType { get; }

    /// <summary>The member type.</summary>
    public Type Type { get; }

    /// <summary>Read the value.</summary>
    public Func<object, object?> Getter { get; }

    /// <summary>Whether the member can be assigned.</summary>
    public bool CanWrite { get; private set; }

    /// <summary>Whether a value assigned here becomes owned by the host object.</summary>
    public bool Owning { get; private set; }

    /// <summary>Whether the member must be named in a projection list.</summary>
    public bool ExplicitOnly { get; private set; }

    /// <summary>Whether a read returns a per-transaction copy (snapshot on read).</summary>
    public bool CopyOnRead { get; private set; }

    /// <summary>The evaluation order key (declaration order; overrides keep their original slot).</summary>
    public int Order { get; }

    /// <summary>The reference text, or null.</summary>
    public string? Description { get; private set; }

    internal Action<object, object?>? Setter { get; private set; }
    internal Func<object, object?, string?>? Validate { get; private set; }

    /// <summary>Whether a custom attribute marks this member.</summary>
    internal bool IsDefined(Type attribute) => Member != null && Member.IsDefined(attribute);

    /// <summary>
    /// Write a value. Virtual members use their callback; reflected members are written through their property
    /// or field. Throws <see cref="InvalidOperationException"/> for a member that has no callback and cannot be
    /// written through reflection.
    /// </summary>
    public void SetValue(object target, object? value) {
        if (Setter != null) { Setter(target, value); return; }
        // For a reflected member, the CanWrite flag is not checked here; writability depends on
        // the property or field itself.
        if (Member == null || !CanWriteReflected) throw new InvalidOperationException($"member '{Name}' is read-only");
        try {
            // On a boxed struct, this write changes the boxed copy passed in as target.
            if (Member is PropertyInfo p) p.SetValue(target, value);
            else ((FieldInfo)Member).SetValue(target, value);
        } catch (TargetInvocationException tie) when (tie.InnerException != null) {
            // Rethrowing the inner exception loses its original stack trace but shows callers the
            // host's own exception type.
            throw tie.InnerException; // unwrap
        }
    }

    /// <summary>
    /// Readonly and const fields are refused; a property with no setter is refused as well.
    /// </summary>
    private bool CanWriteReflected => Member switch {
        FieldInfo f => !f.IsInitOnly && !f.IsLiteral,
        _ => ((PropertyInfo)Member!).SetMethod != null,
    };
}
}
