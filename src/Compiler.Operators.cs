/*
 * Compiles operator expressions into closures that run per item against an Exec. Logical
 * operators, the conditional, type tests and unary minus are handled first and decide their own
 * evaluation order; every other operator compiles both operands and picks one apply function at
 * compile time. Equality, ordering and membership defer to the kernel, with Missing treated as
 * null. Arithmetic works in double, joins text with +, and otherwise falls back to vector
 * components; operands that cannot combine throw type-mismatch while the query runs, but division
 * by zero gives an error value.
 */
namespace Rql.Execution;

/// <summary>Operators: conditions, comparisons, membership, type tests and arithmetic (vectors included).</summary>
internal sealed partial class Compiler
{
    /// <summary>The Rules' advice on vector arithmetic, given with every arithmetic type-mismatch.</summary>
    private const string VectorAdvice =
        "numbers compute as numbers; lists of numbers and types the host marks as component-wise compute component by component: "
        + "v + [0, 1, 0], v - w (same width), v * 1.5, v / 2, -v; adding a number to a vector is a type-mismatch (add [x, y, z] instead)";

    /// <summary>
    /// Sub-expressions are compiled once here; only the returned closure runs per item.
    /// </summary>
    private Eval CompileOp(OpExpr o)
    {
        var a = o.Args;
        switch (o.Op)
        {
            case "and":
            {
                var l = Compile(a[0]);
                var r = Compile(a[1]);
                // C# && short-circuits, so the right side is evaluated only when the left is true.
                return x => V.Bool(Truth(l(x), a[0]) && Truth(r(x), a[1]));
            }
            case "or":
            {
                var l = Compile(a[0]);
                var r = Compile(a[1]);
                return x => V.Bool(Truth(l(x), a[0]) || Truth(r(x), a[1]));
            }
            case "not":
            {
                var v = Compile(a[0]);
                return x => V.Bool(!Truth(v(x), a[0]));
            }
            case "?:":
            {
                var c = Compile(a[0]);
                var t = Compile(a[1]);
                var f = Compile(a[2]);
                // Only the chosen branch is evaluated.
                return x => Truth(c(x), a[0]) ? t(x) : f(x);
            }
            case "is":
                return CompileIs(o);
            // Only the one-argument form is negation; binary "-" falls through to Arith.
            case "-" when a.Count == 1:
            {
                var v = Compile(a[0]);
                return x => Negate(x, v(x), o.Span)!;
            }
        }
        var left = Compile(a[0]);
        var right = Compile(a[1]);
        var span = o.Span;
        // An unknown operator fails at compile time, before any item is read.
        Func<Exec, object?, object?, object?> apply = o.Op switch
        {
            "==" => (x, l, r) => EqualOp(x, l, r, false),
            "!=" => (x, l, r) => EqualOp(x, l, r, true),
            "<" => (x, l, r) => OrderOp(x, l, r, c => c < 0),
            "<=" => (x, l, r) => OrderOp(x, l, r, c => c <= 0),
            ">" => (x, l, r) => OrderOp(x, l, r, c => c > 0),
            ">=" => (x, l, r) => OrderOp(x, l, r, c => c >= 0),
            "in" => In,
            "~" => Contains,
            "+" or "-" or "*" or "/" or "%" => (x, l, r) => Arith(x, o.Op, l, r, span),
            _ => throw new RqlException("syntax-error", "unknown operator '" + o.Op + "'", o.Span, null),
        };
        // Both operands are always evaluated, even when the left is already an error value.
        return x =>
        {
            var l = left(x);
            var r = right(x);
            // An error value on either side is the result, before the operator looks at its operands.
            return (l as RqlError ?? r as RqlError ?? apply(x, l, r))!;
        };
    }

    /// <summary>Missing (a map entry that is not there, a member this type lacks) compares as null.</summary>
    private static object? Nullish(object? v) => v is Missing ? null : v;

    /// <summary>
    /// Because Missing becomes null, a member the type lacks equals null: Equal(null, null) is
    /// true, so == gives true and != gives false.
    /// </summary>
    private static object EqualOp(Exec x, object? l, object? r, bool negate)
    {
        // Incomparable (null from Equal) is not equal.
        bool eq = x.Kernel.Equal(Nullish(l), Nullish(r)) == true;
        return V.Bool(eq != negate);
    }

    private static object OrderOp(Exec x, object? l, object? r, Func<int, bool> test)
    {
        // Compare returns null for pairs it cannot order, including null and absent values, so
        // every one of the four orderings is false for them, e.g. both null < 1 and null >= 1.
        return V.Bool(x.Kernel.Compare(l, r) is int c && test(c));
    }

    private static object In(Exec x, object? l, object? r)
    {
        // A null or absent right side gives false, not an error; any other non-list is an error
        // value.
        if (r is null || V.IsAbsent(r)) return V.False;
        if (!V.IsList(r)) return new RqlError("type-mismatch", "in takes a list on its right, got " + What(r));
        l = Nullish(l);
        foreach (var e in V.Iterate(r))
            if (x.Kernel.Equal(l, e) == true) return V.True;
        return V.False;
    }

    /// <summary><c>a ~ b</c>: a list holding b, text containing text (ignoring case), a map with key b.</summary>
    private static object Contains(Exec x, object? l, object? r)
    {
        // A null or absent left side is simply false.
        if (l is null || V.IsAbsent(l)) return V.False;
        if (V.IsString(l))
        {
            return V.IsString(r)
                ? V.Bool(V.AsString(l).Contains(V.AsString(r), StringComparison.OrdinalIgnoreCase))
                : new RqlError("type-mismatch", "text ~ takes text on its right, got " + What(r));
        }
        var info = x.Types.Info(l.GetType());
        // Membership in a map tests keys through TryMapEntry, which first converts the key to the
        // map's key type.
        if (info.IsMap) return V.Bool(TryMapEntry(x, l, info, Nullish(r), out _));
        if (info.IsList)
        {
            r = Nullish(r);
            foreach (var e in V.Iterate(l))
                if (x.Kernel.Equal(e, r) == true) return V.True;
            return V.False;
        }
        return new RqlError("type-mismatch", "~ takes a list, text or map on its left, got " + What(l));
    }

    private Eval CompileIs(OpExpr o)
    {
        var value = Compile(o.Args[0]);
        // Only a text literal names a type; any other right operand is taken as the null test.
        var typeName = (o.Args[1] as LitExpr)?.Value as string;
        // is null holds for null and for every absent value, as has() is false for them.
        if (typeName is null) return x => V.Bool(value(x) is not { } v || V.IsAbsent(v));
        var known = KnownTypeNames();
        // An unknown type name fails at compile time, with similar names offered as a hint.
        if (!known.Contains(typeName))
        {
            throw new RqlException("unknown-type", $"no known type is named '{typeName}'", o.Args[1].Span,
                (known.Count == 0 ? "no types are known from the sources" : Suggest.MemberList(Suggest.BySimilarity(typeName, known)).Replace("members:", "known types:"))
                + Suggest.TypeNameHint(typeName, known) + "; $type gives an item's type name");
        }
        // The site counts evaluations and matches and collects the types seen, and is registered
        // on _x.IsSites.
        var site = new IsSite(typeName, o.Span);
        _x.IsSites.Add(site);
        return x =>
        {
            var v = value(x);
            site.Evaluated++;
            // Null and absent values are rejected before their type is recorded in Seen.
            if (v is null || V.IsAbsent(v)) return V.False;
            var info = x.Types.Info(v.GetType());
            site.Seen.Add(info);
            if (!info.IsA(typeName)) return V.False;
            site.Matched++;
            return V.True;
        };
    }

    /// <summary>Arithmetic in double; <c>+</c> with text joins text; vectors component by component. A type that
    /// cannot take part fails the query (type-mismatch), while division by zero is an error value.</summary>
    private static object? Arith(Exec x, string op, object? l, object? r, TextSpan span)
    {
        // Text joining checks for absent operands first; a null operand joins as "null" through
        // ToText, so "hp: " + null gives "hp: null".
        if (op == "+" && (V.IsString(l) || V.IsString(r)))
            return V.IsAbsent(l) ? l : V.IsAbsent(r) ? r : ToText(l) + ToText(r);
        if (V.IsAbsent(l)) return l;
        if (V.IsAbsent(r)) return r;
        // Past the absent checks, null with anything else is null.
        if (l is null || r is null) return null;
        if (V.TryNumber(l, out var a) && V.TryNumber(r, out var b))
        {
            // The guarded arm comes before "/" and the default arm, so both 5 / 0 and 5 % 0 give
            // the division-by-zero error value.
            return op switch
            {
                "+" => a + b,
                "-" => a - b,
                "*" => a * b,
                _ when b == 0 => new RqlError("division-by-zero", $"division by zero: {ToText(l)} {op} 0"),
                "/" => a / b,
                _ => a % b,
            };
        }
        var va = Vectors.Of(x.Types, l);
        var vb = Vectors.Of(x.Types, r);
        // A plain numeric list may meet an adapter vector; the result is built by whichever side
        // has an adapter, so [1, 2, 3] + v keeps v's type.
        if (op is "+" or "-" && va is not null && vb is not null)
        {
            if (va.Adapter is not null && vb.Adapter is not null && l.GetType() != r.GetType())
                throw Mismatch($"'{op}' needs vectors of one type, got {What(l)} and {What(r)}", span);
            if (va.Parts.Length != vb.Parts.Length)
                throw Mismatch($"'{op}' needs vectors of the same width, got {va.Parts.Length} and {vb.Parts.Length} components", span);
            var parts = new double[va.Parts.Length];
            for (int i = 0; i < parts.Length; i++) parts[i] = op == "+" ? va.Parts[i] + vb.Parts[i] : va.Parts[i] - vb.Parts[i];
            return Vectors.Build(op, va.Adapter is not null ? va : vb, parts);
        }
        // A vector may be multiplied or divided by a number, but a number may only multiply a
        // vector; 2 / v reaches the final mismatch.
        if (op is "*" or "/" && va is not null && V.TryNumber(r, out var k))
        {
            if (op == "/" && k == 0) return new RqlError("division-by-zero", "division by zero: " + What(l) + " / 0");
            return Vectors.Build(op, va, va.Parts.Select(p => op == "*" ? p * k : p / k).ToArray());
        }
        if (op == "*" && vb is not null && V.TryNumber(l, out var k2))
            return Vectors.Build(op, vb, vb.Parts.Select(p => p * k2).ToArray());
        // Vector plus or minus a number gets its own message pointing to the list form.
        if (op is "+" or "-" && (va is not null && V.IsNumber(r) || vb is not null && V.IsNumber(l)))
            throw Mismatch($"'{op}' cannot combine a vector and a number ({What(l)} {op} {What(r)}): add [x, y, z] instead", span);
        throw Mismatch($"'{op}' cannot combine {What(l)} and {What(r)}", span);
    }

    private static object? Negate(Exec x, object? v, TextSpan span)
    {
        // Null and absent values pass through unchanged.
        if (v is null || V.IsAbsent(v)) return v;
        if (V.TryNumber(v, out var d)) return -d;
        if (Vectors.Of(x.Types, v) is { } vector) return Vectors.Build("-", vector, vector.Parts.Select(p => -p).ToArray());
        throw Mismatch("'-' cannot negate " + What(v), span);
    }

    /// <summary>
    /// Every arithmetic mismatch carries VectorAdvice as its hint.
    /// </summary>
    private static RqlException Mismatch(string message, TextSpan span) => new("type-mismatch", message, span, VectorAdvice);

}
