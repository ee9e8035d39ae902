/*
 * Builds the syntax tree of one query text by recursive descent. The constructor tokenizes the
 * whole text up front, and every method then reads the token list through one shared cursor,
 * consuming what it parses and leaving Cur on the first token it did not take. ParseStatement
 * reads a source expression and then '|'-separated stages, switching _lead so a leading identifier
 * is a Name segment in the source and a Member segment in stages; ParseSingleValue reads one
 * expression with Name leads. Expressions descend by precedence: ?:, or, and, not, comparison, +
 * -, * / %, unary minus, then postfix steps.
 */
namespace Rql.Parsing;

/// <summary>Recursive-descent parser over the lexer's tokens: one instance parses one text, either a
/// statement (<see cref="ParseStatement"/>) or a single value (<see cref="ParseSingleValue"/>).</summary>
internal sealed class Parser
{
    private const string StageHint =
        "a stage is one of: where, select, group-by, sort, first, skip, count, distinct, describe, recurse, set, call, or a registered extension stage ns.name(...)";

    /// <summary>
    /// "in" and "is" are words rather than punctuation, so AtComparison tests them separately from
    /// this list.
    /// </summary>
    private static readonly string[] ComparisonOps = { "==", "!=", "<", "<=", ">", ">=", "~" };
    /// <summary>
    /// These words cannot start a path or name a type after "is"; true, false and null are turned
    /// into literals before this list is checked.
    /// </summary>
    private static readonly string[] Reserved = { "and", "or", "not", "in", "is", "true", "false", "null" };

    private readonly string _text;
    private readonly List<Token> _tokens;
    private int _pos;
    // What a path's leading identifier is: a source (or function namespace) name in a query's source
    // and in a lone value; a member of the current item in stages.
    private SegmentKind _lead = SegmentKind.Name;

    public Parser(string text)
    {
        _text = text;
        _tokens = Lexer.Tokenize(text);
    }

    private Token Cur => _tokens[_pos];

    /// <summary>
    /// Clamps to the last token (End), so lookahead past the end reads End rather than throwing.
    /// </summary>
    private Token Peek(int k) => _tokens[Math.Min(_pos + k, _tokens.Count - 1)];

    private Token Next()
    {
        var t = _tokens[_pos];
        // Next does not advance past End, so calling it again at the end keeps returning the End
        // token.
        if (t.Kind != TokenKind.End) _pos++;
        return t;
    }

    /// <summary>
    /// The end of the last consumed token, or 0 before any token is consumed; Sp uses it as a
    /// node's end.
    /// </summary>
    private int PrevEnd => _pos == 0 ? 0 : _tokens[_pos - 1].End;

    // The span from a node's first token to the last token consumed so far.
    private TextSpan Sp(int start) => new(start, Math.Max(start, PrevEnd));

    /// <summary>source { '|' stage }, then the end of the text.</summary>
    public QueryPlan ParseStatement()
    {
        // An empty text stops here with a source hint rather than with ParseExpr's generic error.
        if (Cur.Kind == TokenKind.End) throw Expected("a source", "start with a source, e.g. <source> | where <condition>");
        _lead = SegmentKind.Name;
        var source = ParseExpr();
        // From here on leading identifiers are members of the item: in "orders | where total > 5",
        // orders is a Name segment and total a Member segment.
        _lead = SegmentKind.Member;
        var stages = new List<Stage>();
        while (Cur.Is("|"))
        {
            Next();
            stages.Add(ParseStage());
        }
        if (Cur.Is(";"))
        {
            // Only one statement is parsed per call, so a ';' fails here with a hint rather than
            // being read as the end.
            throw Error(Cur, $"';' separates statements and one statement is parsed here (at {Cur.Start})",
                "pass the whole text to Execute, which runs each statement in turn");
        }
        if (Cur.Kind != TokenKind.End) throw Expected("'|' or the end of the statement", "stages are separated by |");
        return new QueryPlan(source, stages, "0.1");
    }

    /// <summary>One expression, then the end of the text.</summary>
    public Expr ParseSingleValue()
    {
        _lead = SegmentKind.Name;
        var e = ParseExpr();
        if (Cur.Kind != TokenKind.End) throw Expected("the end of the value");
        return e;
    }

    // ---- stages ----

    private Stage ParseStage()
    {
        var t = Cur;
        int start = t.Start;
        if (t.Kind != TokenKind.Ident) throw Expected("a stage", StageHint);
        // group-by is three tokens, so it is matched before the single-word switch; the += 3 skips
        // "group", "-" and "by".
        if (AtHyphenWord("group", "by"))
        {
            _pos += 3;
            return new GroupByStage(ParseFields()) { Span = Sp(start) };
        }
        // A stage word followed by '.' starts a dotted extension stage name instead.
        string word = Peek(1).Is(".") ? "" : t.Text;
        switch (word)
        {
            case "where":
                Next();
                return new WhereStage(ParseExpr()) { Span = Sp(start) };
            case "select":
                Next();
                return new SelectStage(ParseFields()) { Span = Sp(start) };
            case "sort":
                Next();
                return new SortStage(ParseSortKeys()) { Span = Sp(start) };
            // first and skip take one expression; count, distinct and describe take none.
            case "first" or "skip":
                Next();
                return new ExprStage(word, ParseExpr()) { Span = Sp(start) };
            case "count" or "distinct" or "describe":
                Next();
                return new ExprStage(word, null) { Span = Sp(start) };
            case "recurse":
                // recurse and call consume their own keyword, since their tails have optional
                // parts.
                return ParseRecurse(start);
            case "set":
                Next();
                return new SetStage(ParseAssignments()) { Span = Sp(start) };
            case "call":
                return ParseCallStage(start);
        }
        // An identifier that is no stage word and not followed by '.' fails here: "| filter x" is
        // an error, while "| geo.near(1)" goes on as a generic stage.
        if (!Peek(1).Is(".")) throw Expected("a stage", StageHint);
        return ParseGenericStage(start);
    }

    // A hyphenated keyword (group-by, max-depth) is three tokens written without spaces.
    private bool AtHyphenWord(string first, string second)
        => Cur.IsWord(first) && Peek(1).Is("-") && Peek(1).Start == Cur.End
           && Peek(2).IsWord(second) && Peek(2).Start == Peek(1).End;

    private List<Field> ParseFields() => Several(() =>
    {
        string? name = null;
        // A field is named only by an identifier followed by a single '='; "==" lexes as one
        // token, so "a == b" stays an unnamed comparison.
        if (Cur.Kind == TokenKind.Ident && Peek(1).Is("="))
        {
            name = Next().Text;
            Next();
        }
        var e = ParseExpr();
        return new Field(name ?? FieldName(e), e) { Named = name is not null };
    });

    // An unnamed field is named by its last member (or meta) step, else by its source text.
    private string FieldName(Expr e)
    {
        if (e is PathExpr p)
        {
            var last = p.Segments[^1];
            // A trailing member or Name step names the field ("a.b.c" gives "c"), a trailing meta
            // step keeps its "$" ("$type"), and anything else, such as "x[0]" or "a + b", uses its
            // trimmed source text.
            if (last.Kind is SegmentKind.Member or SegmentKind.Name) return last.Name;
            if (last.Kind == SegmentKind.Meta) return "$" + last.Name;
        }
        return _text.Substring(e.Span.Start, e.Span.Length).Trim();
    }

    private List<SortKey> ParseSortKeys() => Several(() =>
    {
        var e = ParseExpr();
        // Direction is optional and defaults to ascending; "desc" sets it, "asc" is only consumed.
        bool desc = Cur.IsWord("desc");
        if (desc || Cur.IsWord("asc")) Next();
        return new SortKey(e, desc);
    });

    private Stage ParseRecurse(int start)
    {
        Next();
        List<Expr>? via = null;
        Expr? maxDepth = null;
        if (Cur.IsWord("via"))
        {
            Next();
            // Each via item is a postfix expression (a path, call or literal) with no operators,
            // separated by commas.
            via = Several(ParsePostfix);
        }
        // max-depth is optional and, when given with via, must come after the via list.
        if (AtHyphenWord("max", "depth"))
        {
            _pos += 3;
            maxDepth = ParseExpr();
        }
        return new RecurseStage(via, maxDepth) { Span = Sp(start) };
    }

    private List<Assignment> ParseAssignments() => Several(() =>
    {
        var at = Cur;
        // The target must be a path that starts from an identifier or meta name: "a.b", m["k"] and
        // "$" pass, while "(a).b", "f().x" or a literal are rejected.
        var target = ParsePostfix();
        if (target is not PathExpr { On: null })
        {
            throw new RqlException("syntax-error",
                $"expected a member to set, found '{_text.Substring(target.Span.Start, target.Span.Length)}' (at {at.Start})",
                target.Span, "set targets are m, a.b.m, m[\"k\"], list[i] or value");
        }
        if (!Cur.Is("="))
        {
            throw Expected("'='", Cur.Is("==") ? "set assigns with =; == compares" : null);
        }
        Next();
        return new Assignment(target, ParseExpr());
    });

    // One or more items separated by commas.
    private List<T> Several<T>(Func<T> item)
    {
        // At least one item is required, and a trailing comma fails because item() then runs on
        // the token that follows.
        var list = new List<T> { item() };
        while (Cur.Is(","))
        {
            Next();
            list.Add(item());
        }
        return list;
    }

    private Stage ParseCallStage(int start)
    {
        Next();
        var names = ParseDottedName("a method name", "call Method(args) or call source.Method(args)");
        if (!Cur.Is("(")) throw Expected("'(' and the call's arguments", "call Method(args) or call source.Method(args)");
        var args = ParseArgs();
        // All names but the last form the source: "call a.b.Run(1)" gives source "a.b" and method
        // "Run", while "call Run()" gives a null source.
        string? source = names.Count > 1 ? string.Join(".", names.Take(names.Count - 1)) : null;
        return new CallStage(source, names[^1], args) { Span = Sp(start) };
    }

    private Stage ParseGenericStage(int start)
    {
        var names = ParseDottedName("a stage name", StageHint);
        var args = new List<Expr>();
        var named = new Dictionary<string, Expr>();
        // The argument list is optional, so "| ns.stage" with no parentheses is accepted with no
        // arguments.
        if (Cur.Is("("))
        {
            Next();
            while (!Cur.Is(")"))
            {
                // An identifier directly followed by ':' starts a named argument; positional and
                // named arguments may be mixed in any order.
                if (Cur.Kind == TokenKind.Ident && Peek(1).Is(":"))
                {
                    var key = Next();
                    Next();
                    if (named.ContainsKey(key.Text))
                    {
                        throw Error(key, $"argument '{key.Text}' is given twice (at {key.Start})", null);
                    }
                    named[key.Text] = ParseExpr();
                }
                else
                {
                    args.Add(ParseExpr());
                }
                // After a comma the loop test runs again, so a trailing comma such as "ns.s(a,)"
                // is accepted here, unlike in Several lists.
                if (!Cur.Is(",")) break;
                Next();
            }
            Expect(")");
        }
        return new GenericStage(string.Join(".", names), args, named) { Span = Sp(start) };
    }

    private List<string> ParseDottedName(string what, string hint)
    {
        // At least one identifier is required, and every '.' must be followed by another
        // identifier.
        if (Cur.Kind != TokenKind.Ident) throw Expected(what, hint);
        var names = new List<string> { Next().Text };
        while (Cur.Is("."))
        {
            Next();
            if (Cur.Kind != TokenKind.Ident) throw Expected("a name", hint);
            names.Add(Next().Text);
        }
        return names;
    }

    // ---- expressions, lowest precedence first ----

    private Expr ParseExpr()
    {
        int start = Cur.Start;
        var cond = ParseOr();
        if (!Cur.Is("?")) return cond;
        Next();
        // Both branches are full expressions, so "a ? b : c ? d : e" nests to the right as a ? b :
        // (c ? d : e).
        var a = ParseExpr();
        Expect(":");
        var b = ParseExpr();
        return new OpExpr("?:", new[] { cond, a, b }) { Span = Sp(start) };
    }

    private Expr ParseOr() => LeftChain(ParseAnd, "or");

    private Expr ParseAnd() => LeftChain(ParseNot, "and");

    private Expr ParseNot()
    {
        if (!Cur.IsWord("not")) return ParseComparison();
        int start = Next().Start;
        // Recursing lets "not not x" parse, and since the operand is a comparison, "not a == b"
        // means not (a == b).
        var operand = ParseNot();
        return new OpExpr("not", new[] { operand }) { Span = Sp(start) };
    }

    private bool AtComparison
        => (Cur.Kind == TokenKind.Punct && ComparisonOps.Contains(Cur.Text)) || Cur.IsWord("in") || Cur.IsWord("is");

    private Expr ParseComparison()
    {
        int start = Cur.Start;
        var left = ParseAdditive();
        if (!AtComparison) return left;
        var op = Next();
        Expr result;
        // After "is" comes a type name or null: "x is Order" stores "Order" as a literal, "x is
        // null" stores a null literal.
        if (op.Text == "is")
        {
            var t = Cur;
            LitExpr type;
            if (t.IsWord("null")) type = new LitExpr(null) { Span = new TextSpan(t.Start, t.End) };
            else if (t.Kind == TokenKind.Ident && !Reserved.Contains(t.Text)) type = new LitExpr(t.Text) { Span = new TextSpan(t.Start, t.End) };
            else throw Expected("a type name or null");
            Next();
            result = new OpExpr("is", new Expr[] { left, type }) { Span = Sp(start) };
        }
        else
        {
            var right = ParseAdditive();
            result = new OpExpr(op.Text, new[] { left, right }) { Span = Sp(start) };
        }
        // A second comparison operator after a complete comparison fails, so "a < b < c" must be
        // written with and.
        if (AtComparison)
        {
            throw Error(Cur, $"comparisons do not chain: found '{Cur.Text}' after a comparison (at {Cur.Start})",
                "join them with and: a < b and b < c");
        }
        return result;
    }

    private Expr ParseAdditive() => LeftChain(ParseMultiplicative, "+", "-");

    private Expr ParseMultiplicative() => LeftChain(ParseUnary, "*", "/", "%");

    // operand { op operand }, grouped to the left; an op is punctuation or a word (and, or).
    private Expr LeftChain(Func<Expr> operand, params string[] ops)
    {
        int start = Cur.Start;
        var left = operand();
        // Operators group to the left: "a - b - c" becomes (a - b) - c, and each node's span
        // starts at the first operand.
        while (ops.Any(op => Cur.Is(op) || Cur.IsWord(op)))
        {
            var op = Next().Text;
            left = new OpExpr(op, new[] { left, operand() }) { Span = Sp(start) };
        }
        return left;
    }

    private Expr ParseUnary()
    {
        if (!Cur.Is("-")) return ParsePostfix();
        int start = Next().Start;
        var number = Cur;
        var operand = ParseUnary();
        // A minus written directly on a number literal is part of the literal.
        if (number.Kind == TokenKind.Number && operand is LitExpr lit
            && operand.Span == new TextSpan(number.Start, number.End))
        {
            object negated = lit.Value switch
            {
                int n => -n,
                // -2147483648 is read as a long and fits an int once negated.
                long l => -l >= int.MinValue ? (object)(int)-l : -l,
                double d => -d,
                _ => lit.Value!,
            };
            return new LitExpr(negated) { Span = Sp(start) };
        }
        return new OpExpr("-", new[] { operand }) { Span = Sp(start) };
    }

    // A primary followed by any number of .name, ?.name, [index] and .name(args) steps; consecutive
    // steps share one PathExpr, and a method call starts a new one on its result.
    private Expr ParsePostfix()
    {
        int start = Cur.Start;
        Expr? on = null;
        var segments = new List<Segment>();
        var t = Cur;
        switch (t.Kind)
        {
            // true, false and null are checked before the reserved list, which would otherwise
            // reject them.
            case TokenKind.Ident when t.Text is "true" or "false" or "null":
                Next();
                on = new LitExpr(t.Text == "null" ? null : t.Text == "true") { Span = Sp(start) };
                break;
            case TokenKind.Ident when Reserved.Contains(t.Text):
                throw Expected("an expression");
            // An identifier directly before '(' is a function call with no receiver; "ns.f(x)"
            // instead becomes a method call on the path ns.
            case TokenKind.Ident when Peek(1).Is("("):
                Next();
                on = new CallExpr(null, t.Text, ParseArgs()) { Span = Sp(start) };
                break;
            case TokenKind.Ident:
                Next();
                segments.Add(new Segment(_lead, t.Text) { Span = new TextSpan(t.Start, t.End) });
                break;
            case TokenKind.Meta:
                Next();
                segments.Add(new Segment(SegmentKind.Meta, (string)t.Value!) { Span = new TextSpan(t.Start, t.End) });
                break;
            case TokenKind.Number or TokenKind.String:
                Next();
                on = new LitExpr(t.Value) { Span = Sp(start) };
                break;
            // A parenthesized expression becomes the owner of any steps that follow, so "(a).b" is
            // a path on a.
            case TokenKind.Punct when t.Text == "(":
                Next();
                on = ParseExpr();
                Expect(")");
                break;
            case TokenKind.Punct when t.Text == "[":
                on = ParseList();
                break;
            case TokenKind.Punct when t.Text == "{":
                on = ParseObject();
                break;
            default:
                throw Expected("an expression");
        }

        while (true)
        {
            if (Cur.Is(".") || Cur.Is("?."))
            {
                bool guarded = Next().Text == "?.";
                if (Cur.Kind != TokenKind.Ident) throw Expected("a member name");
                var name = Next();
                if (Cur.Is("("))
                {
                    // A method call after ?. is rejected, since ?. only guards member reads.
                    if (guarded)
                    {
                        throw Error(name, $"a guarded step ?. cannot call a method (at {name.Start})",
                            "test the owner first: has(x) ? x.f() : null");
                    }
                    // Pending steps become the receiver and a fresh segment list starts:
                    // "a.b.f(1).c" gives the call f on path a.b, then a new path reading c on the
                    // call's result.
                    var receiver = Flush(on, segments, start);
                    on = new CallExpr(receiver, name.Text, ParseArgs()) { Span = Sp(start) };
                    segments = new List<Segment>();
                }
                else
                {
                    segments.Add(new Segment(SegmentKind.Member, name.Text)
                    {
                        Guarded = guarded,
                        Span = new TextSpan(name.Start, name.End),
                    });
                }
            }
            else if (Cur.Is("["))
            {
                // The index step's span runs from '[' to the closing ']'.
                int open = Next().Start;
                var index = ParseExpr();
                Expect("]");
                segments.Add(new Segment(SegmentKind.Index, "") { Index = index, Span = Sp(open) });
            }
            else
            {
                return Flush(on, segments, start);
            }
        }
    }

    /// <summary>
    /// When segments is empty, on has been set: the primary switch either sets on or adds a
    /// segment, and a method call sets on as it clears segments.
    /// </summary>
    private Expr Flush(Expr? on, List<Segment> segments, int start)
        => segments.Count == 0 ? on! : new PathExpr(on, segments) { Span = Sp(start) };

    private List<Expr> ParseArgs()
    {
        Expect("(");
        var args = Cur.Is(")") ? new List<Expr>() : Several(ParseExpr);
        if (!Cur.Is(")"))
        {
            // A ':' after an argument means a named argument in a plain call, which gets its own
            // hint.
            throw Expected("',' or ')'", Cur.Is(":")
                ? "named arguments are for extension stages; pass one object literal {name: value} instead"
                : null);
        }
        Next();
        return args;
    }

    private Expr ParseList()
    {
        int start = Expect("[").Start;
        var items = Cur.Is("]") ? new List<Expr>() : Several(ParseExpr);
        Expect("]");
        return new ListExpr(items) { Span = Sp(start) };
    }

    private Expr ParseObject()
    {
        int start = Expect("{").Start;
        var seen = new HashSet<string>();
        var entries = Cur.Is("}") ? new List<KeyValuePair<string, Expr>>() : Several(() =>
        {
            var key = Cur;
            // Identifier, meta and string keys are accepted; a meta key keeps its "$" ("$type")
            // and a string key uses its decoded text, so "a" and a are the same key for the
            // duplicate check.
            string name = key.Kind switch
            {
                TokenKind.Ident or TokenKind.Meta => key.Text,
                TokenKind.String => (string)key.Value!,
                _ => throw Expected("a key", "object literals are {key: value, \"k\": value, $type: \"T\"}"),
            };
            Next();
            if (!seen.Add(name))
            {
                throw Error(key, $"duplicate key '{name}' in an object literal (at {key.Start})", "give each key once");
            }
            Expect(":");
            return new KeyValuePair<string, Expr>(name, ParseExpr());
        });
        Expect("}");
        return new ObjectExpr(entries) { Span = Sp(start) };
    }

    // ---- errors ----

    private Token Expect(string punct)
    {
        // Returns the consumed token so callers can take its Start as a node's start.
        if (!Cur.Is(punct)) throw Expected($"'{punct}'");
        return Next();
    }

    // "expected X after 'prev', found 'tok' (at N)", pointing at the token found (at the end of the
    // text: an empty span at its length).
    private RqlException Expected(string what, string? hint = null)
    {
        var t = Cur;
        // Gives messages such as "expected ')' after 'x', found end of text (at 7)".
        string after = _pos > 0 ? $" after '{_tokens[_pos - 1].Text}'" : "";
        string found = t.Kind == TokenKind.End ? "end of text" : $"'{t.Text}'";
        return Error(t, $"expected {what}{after}, found {found} (at {t.Start})", hint);
    }

    /// <summary>
    /// The span covers the token; for the End token it is empty at the text's length.
    /// </summary>
    private static RqlException Error(Token at, string message, string? hint)
        => new("syntax-error", message, new TextSpan(at.Start, at.End), hint);
}
