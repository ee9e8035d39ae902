using System.Collections;
using System.Globalization;

namespace Rql.Execution;

/// <summary>Converts query values to .NET types: adapters first, then numbers (never dropping a fraction), text
/// to enums, lists to arrays and lists, numeric lists to component-wise types, and object literals by the
/// type's literal kind.</summary>
internal static class Coerce
{
    /// <summary>Convert <paramref name="value"/> to <paramref name="target"/>; <paramref name="outer"/> is the
    /// object a literal without <c>$type</c> populates when it already is of the target type.</summary>
    public static bool TryTo(RqlKernel kernel, object? value, Type target, out object? result, out string? error, object? outer = null) =>
        Nested(kernel, value, target, out result, out error, outer, false);

    /// <summary>Whether the value would convert, without building or writing anything; <paramref name="reached"/>
    /// counts the steps that fitted before a failure, to rank overload misses. A member the literal may not write
    /// throws RqlException permission-denied.</summary>
    public static bool CanConvert(RqlKernel kernel, object? value, Type target, out string reason, out int reached, object? outer)
    {
        reached = 0;
        var ok = Run(kernel, value, target, outer, true, out _, out var why, ref reached);
        reason = why ?? "";
        return ok;
    }

    /// <summary>A conversion an adapter starts through <see cref="RqlKernel.TryCoerce"/>, with the outer
    /// object and probe flag of the conversion that called the adapter.</summary>
    public static bool Nested(RqlKernel kernel, object? value, Type target, out object? result, out string? why, object? outer, bool probe)
    {
        int reached = 0;
        try { return Run(kernel, value, target, outer, probe, out result, out why, ref reached); }
        catch (RqlException ex) when (ex.Code == "permission-denied")
        {
            result = null;
            why = ex.Message;
            return false;
        }
    }

    private static bool Run(RqlKernel k, object? value, Type target, object? outer, bool probe, out object? result, out string? why, ref int reached)
    {
        result = null;
        why = null;
        var type = Nullable.GetUnderlyingType(target) ?? target;
        if (Adapters(k, value, type, outer, probe, ref result, ref why) is bool handled)
        {
            if (handled) reached++;
            return handled;
        }
        if (value is null)
        {
            if (!target.IsValueType || type != target) return Done(ref reached);
            return Fail(out why, "null does not convert to " + Name(target));
        }
        if (V.IsAbsent(value)) return Fail(out why, value is RqlError e ? e.Detail ?? e.Code : "the value is missing");
        // A typed literal picks its own type, even where the target (object, an interface) would take the literal as it is.
        if (value is ObjectValue typed && typed.ContainsKey("$type") && type != typeof(ObjectValue))
            return FromLiteral(k, typed, type, outer, probe, out result, out why, ref reached);
        if (type.IsInstanceOfType(value))
        {
            result = value;
            return Done(ref reached);
        }
        if (value is string text)
        {
            if (k.TextCoercion?.Invoke(type, text) is { } known)
            {
                result = known;
                return Done(ref reached);
            }
            if (type.IsEnum) return ToEnum(k, text, type, out result, out why, ref reached);
        }
        if (V.IsNumber(value))
        {
            if (V.IsNumericType(type)) return ToNumber(value, type, out result, out why, ref reached);
            if (type.IsEnum)
            {
                if (!Whole(value)) return Fail(out why, Compiler.ToText(value) + " is not a whole number, so it names no " + Name(type));
                return ToEnum(k, Compiler.ToText(value), type, out result, out why, ref reached);
            }
        }
        if (V.IsList(value))
        {
            if (type.IsArray && type.GetArrayRank() == 1) return ToList(k, value, type.GetElementType()!, true, probe, out result, out why, ref reached);
            if (ListElement(type) is { } element) return ToList(k, value, element, false, probe, out result, out why, ref reached);
            var adapters = k.Types.Info(type).ArithmeticAdapters;
            if (adapters.Length > 0 && Compiler.NumericList(value) is { } parts)
            {
                foreach (var a in adapters)
                {
                    if (a.MakeFromComponents(type, parts) is { } built && type.IsInstanceOfType(built))
                    {
                        result = built;
                        return Done(ref reached);
                    }
                }
                return Fail(out why, $"{Name(type)} cannot be built from {parts.Length} numbers");
            }
        }
        if (value is ObjectValue literal) return FromLiteral(k, literal, type, outer, probe, out result, out why, ref reached);
        return Fail(out why, $"{Compiler.What(value)} does not convert to {Name(target)}");
    }

    private static bool Done(ref int reached)
    {
        reached++;
        return true;
    }

    private static bool Fail(out string? why, string text)
    {
        why = text;
        return false;
    }

    private static string Name(Type t) => TypeModel.FriendlyName(t);

    /// <summary>The target's coercion adapters, each guarded against re-entering itself; null when none
    /// handled the value. The outer object and probe flag ride along for conversions the adapter starts.</summary>
    private static bool? Adapters(RqlKernel k, object? value, Type type, object? outer, bool probe, ref object? result, ref string? why)
    {
        foreach (var a in k.Types.Info(type).CoerceAdapters)
        {
            if (!RqlKernel.Enter(a, type, RqlKernel.OpCoerce)) continue;
            var (savedOuter, savedProbe) = (RqlKernel.AmbientOuter, RqlKernel.AmbientProbe);
            RqlKernel.AmbientOuter = outer;
            RqlKernel.AmbientProbe = probe;
            AdapterOutcome outcome;
            object? r;
            string? reason;
            try { outcome = a.TryCoerce(value, type, k, out r, out reason); }
            finally
            {
                RqlKernel.AmbientOuter = savedOuter;
                RqlKernel.AmbientProbe = savedProbe;
                RqlKernel.Exit();
            }
            if (outcome == AdapterOutcome.Ok)
            {
                result = r;
                return true;
            }
            if (outcome == AdapterOutcome.Failed)
            {
                why = reason ?? $"{a.Name} refused {Compiler.What(value)} as {Name(type)}";
                return false;
            }
        }
        return null;
    }

    private static bool ToEnum(RqlKernel k, string text, Type type, out object? result, out string? why, ref int reached)
    {
        why = null;
        if (EnumNames.Resolve(type, text, k.Types.EnumAliases?.Invoke(type), out result, out var w) == EnumNames.Outcome.Found) return Done(ref reached);
        return Fail(out why, $"\"{text}\" is not a {Name(type)}: {w}");
    }

    private static bool Whole(object number) =>
        number is decimal m ? m == decimal.Truncate(m) : V.TryNumber(number, out var d) && d == Math.Floor(d) && !double.IsInfinity(d);

    private static bool IsIntegral(Type t) => Type.GetTypeCode(t) is >= TypeCode.SByte and <= TypeCode.UInt64;

    /// <summary>Numbers between numeric types. A fraction never goes silently into an integer type, and a value
    /// out of the type's range fails.</summary>
    private static bool ToNumber(object value, Type type, out object? result, out string? why, ref int reached)
    {
        result = null;
        why = null;
        bool integral = IsIntegral(type);
        if (integral && !Whole(value))
            return Fail(out why, $"{Compiler.ToText(value)} is not a whole number, so it does not convert to {Name(type)} without losing the fraction");
        // Integers and decimals convert exactly as they are; other numbers through their double value, so a
        // float arrives as the decimal it was written as.
        object from = IsIntegral(value.GetType()) || value is decimal ? value : V.TryNumber(value, out var d) ? d : value;
        try { result = Convert.ChangeType(from, type, CultureInfo.InvariantCulture); }
        catch (OverflowException) { return Fail(out why, $"{Compiler.ToText(value)} is out of range for {Name(type)}"); }
        return Done(ref reached);
    }

    /// <summary>The element type of List&lt;T&gt; or of an interface a List&lt;T&gt; implements (IList&lt;T&gt;,
    /// IEnumerable&lt;T&gt;, IReadOnlyList&lt;T&gt; …), else null.</summary>
    private static Type? ListElement(Type type)
    {
        if (!type.IsGenericType) return null;
        var args = type.GetGenericArguments();
        if (args.Length != 1) return null;
        var list = typeof(List<>).MakeGenericType(args[0]);
        return type == list || (type.IsInterface && type.IsAssignableFrom(list)) ? args[0] : null;
    }

    private static bool ToList(RqlKernel k, object value, Type element, bool array, bool probe, out object? result, out string? why, ref int reached)
    {
        result = null;
        why = null;
        var items = V.Iterate(value).ToList();
        reached++;
        var converted = new object?[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            if (!Run(k, items[i], element, null, probe, out converted[i], out var w, ref reached))
                return Fail(out why, $"element {i}: {w}");
        }
        // A probe builds nothing: its nested literals were only checked, not made.
        if (probe) return true;
        if (array)
        {
            var arr = Array.CreateInstance(element, items.Count);
            for (int i = 0; i < converted.Length; i++) arr.SetValue(converted[i], i);
            result = arr;
        }
        else
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))!;
            foreach (var c in converted) list.Add(c);
            result = list;
        }
        return true;
    }

    /// <summary>An object literal as <paramref name="target"/>: <c>$type</c> picks the type; without it an
    /// existing <paramref name="outer"/> of the type is populated; else the type's literal kind decides whether
    /// it is constructed, made by the host's factory or refused. Members are set through their accessors, each
    /// value converted in turn.</summary>
    private static bool FromLiteral(RqlKernel k, ObjectValue literal, Type target, object? outer, bool probe, out object? result, out string? why, ref int reached)
    {
        result = null;
        why = null;
        var type = target;
        bool typed = literal.TryGetValue("$type", out var typeName);
        if (typed)
        {
            if (typeName is not string tn) return Fail(out why, "$type takes a type name as text, got " + Compiler.What(typeName));
            if (FindType(k.Types, tn, target) is not { } found)
                return Fail(out why, $"no type named '{tn}' is a {Name(target)}");
            type = found;
        }
        reached++;
        object? obj;
        if (!typed && outer is not null && outer is not ObjectValue && type.IsInstanceOfType(outer))
        {
            obj = outer;
        }
        else
        {
            switch (k.KindOf(type))
            {
                case LiteralKind.None:
                    return Fail(out why, $"{Name(type)} is not built from a literal: {k.RefusalAdvice(type)}");
                case LiteralKind.Engine:
                    if (type.IsInstanceOfType(literal))
                    {
                        result = literal;
                        return true;
                    }
                    return Fail(out why, $"an object literal does not convert to {Name(type)}");
                case LiteralKind.Instanced:
                    if (!k.HasFactory(type)) return Fail(out why, $"{Name(type)} is made only by the host: {k.RefusalAdvice(type)}");
                    obj = probe ? null : k.Create(type, outer);
                    if (!probe && obj is null) return Fail(out why, $"the host made no {Name(type)}: {k.RefusalAdvice(type)}");
                    break;
                default:
                    if (type.IsAbstract || type.IsInterface)
                        return Fail(out why, $"{Name(type)} is abstract: write {{$type: \"…\", …}} to pick a concrete type");
                    if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) is null)
                        return Fail(out why, $"{Name(type)} has no parameterless constructor to build it from a literal");
                    obj = probe ? null : Activator.CreateInstance(type);
                    break;
            }
        }
        var info = k.Types.Info(type);
        foreach (var (key, value) in literal)
        {
            if (key == "$type") continue;
            var m = info.Find(key);
            if (m is null)
                return Fail(out why, $"{Name(type)} has no member '{key}'" + Suggest.TypeNameHint(key, info.Members.Select(a => a.Name).ToList()));
            if (!m.CanWrite || k.WritePolicy?.Invoke(type, m) == false)
                throw new RqlException("permission-denied", $"'{m.Name}' of {Name(type)} may not be written", null, null);
            // The member's present value is the outer of a nested literal, so {transform: {x: 1}} fills the
            // transform in place.
            object? current = null;
            if (obj is not null)
            {
                try { current = m.Getter(obj); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { current = null; }
            }
            if (!Run(k, value, m.Type, current, probe, out var converted, out var w, ref reached)) return Fail(out why, $"{m.Name}: {w}");
            if (probe) continue;
            try { m.SetValue(obj!, converted); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return Fail(out why, $"setting {m.Name} threw {ex.GetType().Name}: {ex.Message}");
            }
        }
        result = obj;
        return true;
    }

    /// <summary>The known, constructible type that <c>$type</c> names (by its short name, name or full name) and
    /// that is a <paramref name="target"/>: the types reachable from the target (its derived classes among them) and
    /// every type the model has described so far.</summary>
    private static Type? FindType(TypeModel model, string name, Type target) =>
        Describe.Reachable(model, new[] { target }, 1000).Concat(model.KnownTypes).FirstOrDefault(t =>
            (model.Info(t).ShortName == name || t.Name == name || t.FullName == name)
            && !t.IsAbstract && !t.IsGenericTypeDefinition && target.IsAssignableFrom(t));
}
