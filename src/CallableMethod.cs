using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rql.Execution;

/// <summary>One parameter of a declared query method: its name, type and optional declared default.</summary>
public sealed class CallableParameter
{
    public CallableParameter(string name, Type type, bool hasDefault = false, object? defaultValue = null)
    { Name = name; Type = type; HasDefault = hasDefault; Default = defaultValue; }
    public string Name { get; }
    public Type Type { get; }
    /// <summary>True when the method declares a default — calls may pass fewer arguments; unprovided ones bind
    /// to <see cref="Default"/>.</summary>
    public bool HasDefault { get; }
    public object? Default { get; }
}

/// <summary>A callable the query can invoke with arguments: a name, its parameters, its return type, an invoke
/// delegate, an optional description and an optional validate callback. The declarer owns the thread
/// discipline; the engine only invokes.</summary>
public sealed class CallableMethod
{
    public CallableMethod(string name, IReadOnlyList<CallableParameter> parameters, Type returnType,
        Func<object, object?[], object?> invoke, string? description = null, Func<object, object?[], string?>? validate = null)
    {
        // Empty names are rejected because the name is the lookup key and the display signature.
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("method name required", nameof(name));
        Name = name; Parameters = parameters; ReturnType = returnType; _invoke = invoke;
        Description = description;
        // A validate callback returns a rejection message or null.
        Validate = validate;
    }
    public string Name { get; }
    public IReadOnlyList<CallableParameter> Parameters { get; }
    /// <summary>The declared return type; a void method's invoke result is dropped.</summary>
    public Type ReturnType { get; }
    /// <summary>Human-readable descriptor text. Null when none declared.</summary>
    public string? Description { get; }
    /// <summary>The preflight seam: returns a rejection message or null. Invoking the method is not
    /// prevented by it.</summary>
    public Func<object, object?[], string?>? Validate { get; }
    /// <summary>A compact display signature — <c>name(Type param, …)</c> — for descriptor tables.</summary>
    public string Signature => Name + "(" + string.Join(", ", Parameters.Select(p => TypeModel.FriendlyName(p.Type) + " " + p.Name)) + ")";
    /// <summary>Invokes on the target with the given arguments; void methods return null.</summary>
    public object? Invoke(object target, object?[] args)
    {
        var r = _invoke(target, args);
        // Invoke on a void MethodInfo yields null anyway; this also holds for custom delegates.
        return ReturnType != typeof(void) ? r : null;
    }

    private readonly Func<object, object?[], object?> _invoke;

    /// <summary>Builds a descriptor from a reflection <see cref="MethodInfo"/> plus its declared description.</summary>
    internal static CallableMethod FromReflection(MethodInfo m, string? description)
    {
        var ps = m.GetParameters();
        // Parameters without reflection names get "arg".
        var parameters = ps.Select(p => new CallableParameter(p.Name ?? "arg", p.ParameterType,
            p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
        var types = ps.Select(p => p.ParameterType).ToArray();
        // The companion public instance method `Validate<name>` on the same type, with matching parameters and a
        // string return, is adopted as the validate callback. A mismatched companion is simply not adopted.
        var companion = m.ReflectedType?.GetMethod("Validate" + m.Name,
            BindingFlags.Public | BindingFlags.Instance, null, types, null);
        // Adopted only if the return type is exactly string.
        Func<object, object?[], string?>? validate = companion is { ReturnType: var rt } && rt == typeof(string)
            ? (target, args) => (string?)InvokeUnwrapped(companion, target, args) : null;
        return new CallableMethod(m.Name, parameters, m.ReturnType,
            (target, args) => InvokeUnwrapped(m, target, args), description, validate);
    }

    private static object? InvokeUnwrapped(MethodInfo m, object target, object?[] args)
    {
        // Rethrowing the inner exception loses its original stack trace, but callers see the
        // method's own exception type.
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; } // the method's own exception surfaces as itself
    }
}
