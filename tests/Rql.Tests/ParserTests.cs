/*
 * Checks the parser directly: expression precedence and node shapes, how each pipeline stage is
 * parsed, where syntax errors point and what they say, and how a script is split into statements.
 * The Show overloads render Expr and Stage trees in the short form described below, and ShowPlan
 * joins the source and stages with " | ", so each expected string spells out the parsed tree. All
 * positions are character offsets into the whole text.
 */
using System.Globalization;

namespace Rql.Tests;

public class ParserTests
{
    // Trees in short form: #name = Name segment, .m = Member, $m = Meta, [e] = Index, on>f(args) = method
    // call, (op args) = operator; numbers carry L (long) or D (double).
    private static string Show(Expr e) => e switch
    {
        LitExpr { Value: string s } => "\"" + s + "\"",
        LitExpr { Value: long n } => n + "L",
        LitExpr { Value: double d } => d.ToString(CultureInfo.InvariantCulture) + "D",
        LitExpr l => l.Value is bool b ? (b ? "true" : "false") : l.Value?.ToString() ?? "null",
        PathExpr p => (p.On is null ? "" : Show(p.On)) + string.Concat(p.Segments.Select(s => s.Kind switch
        {
            SegmentKind.Name => "#" + s.Name,
            SegmentKind.Member => (s.Guarded ? "?." : ".") + s.Name,
            SegmentKind.Meta => "$" + s.Name,
            _ => "[" + Show(s.Index!) + "]",
        })),
        OpExpr o => "(" + o.Op + " " + string.Join(" ", o.Args.Select(Show)) + ")",
        CallExpr c => (c.On is null ? "" : Show(c.On) + ">") + c.Name + "(" + string.Join(",", c.Args.Select(Show)) + ")",
        ListExpr l => "[" + string.Join(",", l.Items.Select(Show)) + "]",
        ObjectExpr o => "{" + string.Join(",", o.Entries.Select(kv => kv.Key + ":" + Show(kv.Value))) + "}",
        _ => "?",
    };

    /// <summary>
    /// Stage short forms: call prints Source&gt;Method, with an empty source for a per-item call;
    /// recurse prints - for an absent via or max-depth; a generic stage lists positional arguments
    /// before named ones.
    /// </summary>
    private static string Show(Stage s) => s switch
    {
        WhereStage w => "where " + Show(w.Pred),
        SelectStage f => "select " + string.Join(",", f.Fields.Select(x => x.Name + "=" + Show(x.Expr))),
        GroupByStage g => "group-by " + string.Join(",", g.Keys.Select(x => x.Name + "=" + Show(x.Expr))),
        SortStage o => "sort " + string.Join(",", o.Keys.Select(k => Show(k.Expr) + (k.Desc ? " desc" : ""))),
        ExprStage e => e.Verb + (e.Expr is null ? "" : " " + Show(e.Expr)),
        RecurseStage r => "recurse " + (r.Via is null ? "-" : string.Join(",", r.Via.Select(Show))) + " " + (r.MaxDepth is null ? "-" : Show(r.MaxDepth)),
        SetStage t => "set " + string.Join(",", t.Assignments.Select(a => Show(a.Target) + "=" + Show(a.Value))),
        CallStage c => "call " + c.Source + ">" + c.Method + "(" + string.Join(",", c.Args.Select(Show)) + ")",
        GenericStage g => g.Name + "(" + string.Join(",", g.Args.Select(Show).Concat(g.Named.Select(kv => kv.Key + ":" + Show(kv.Value)))) + ")",
        _ => "?",
    };

    /// <summary>
    /// Only the plan's source and stages are shown; anything else the plan holds is not checked
    /// here.
    /// </summary>
    private static string ShowPlan(string query)
    {
        var plan = RqlParser.Parse(query);
        return string.Join(" | ", plan.Stages.Select(Show).Prepend(Show(plan.Source)));
    }

    /// <summary>
    /// A missing expression gets an empty span at the very end of the text, and the message names
    /// that offset.
    /// </summary>
    [Theory]
    [InlineData("units | where")]
    [InlineData("units | select a =")]
    public void MissingExpressionPointsAtTheEnd(string query)
    {
        var d = Assert.Single(new RqlEngine().Execute(query).Diagnostics);
        Assert.Equal("syntax-error", d.Code);
        Assert.Equal(new TextSpan(query.Length, query.Length), d.Span);
        Assert.EndsWith($"found end of text (at {query.Length})", d.Message);
    }

    [Fact]
    public void ScriptStatementErrorsUseWholeTextPositions()
    {
        // The second statement starts at 11 and its error sits at 24, the end of the whole text,
        // not at 13 within the statement.
        const string text = "x | count; units | where";
        var d = new RqlEngine().Execute(text).Statements![1].Result!.Diagnostics[0];
        Assert.Equal(("syntax-error", new TextSpan(24, 24)), (d.Code, d.Span!.Value));
    }

    /// <summary>
    /// Unary minus folds into a number literal (-4) but stays an operator elsewhere (-(2)); ?:
    /// nests to the right; 2147483648 no longer fits int and carries L; 1.5e2 becomes 150D.
    /// </summary>
    [Theory]
    [InlineData("1 + 2 * 3 - -4 % x", "(- (+ 1 (* 2 3)) (% -4 #x))")]
    [InlineData("-x.y * -(2)", "(* (- #x.y) (- 2))")]
    [InlineData("not a == b and c or d", "(or (and (not (== #a #b)) #c) #d)")]
    [InlineData("a ? b : c ? d : e or f", "(?: #a #b (?: #c #d (or #e #f)))")]
    [InlineData("x in [1] and y ~ \"k\" or $ is null or $type is Unit", "(or (or (and (in #x [1]) (~ #y \"k\")) (is $ null)) (is $type \"Unit\"))")]
    [InlineData("a.b?.c[i + 1].f(1).g", "#a.b?.c[(+ #i 1)]>f(1).g")]
    [InlineData("ns.sub.fn(1, true).x", "#ns.sub>fn(1,true).x")]
    [InlineData("(a + b).c", "(+ #a #b).c")]
    [InlineData("[2147483647, 2147483648, -2147483648, 1.5e2, 2.5]", "[2147483647,2147483648L,-2147483648,150D,2.5D]")]
    [InlineData("{\"k\": \"q\\\"\\\\\\u0041\\t\", $type: \"T\", in: null}", "{k:\"q\"\\A\t\",$type:\"T\",in:null}")]
    public void ValueExpressionsFollowPrecedence(string text, string expected)
        => Assert.Equal(expected, Show(RqlParser.ParseValue(text)));

    /// <summary>
    /// An unnamed select field takes the last path segment (a.b gives b) or the whole text for a
    /// call; named stage arguments are shown after positional ones; a bare ns.x stage parses as a
    /// call with no arguments.
    /// </summary>
    [Theory]
    [InlineData("u | select avg = items.avg(hp), items.avg(hp), a.b, $ref, $, key, count", "select avg=.items>avg(.hp),items.avg(hp)=.items>avg(.hp),b=.a.b,$ref=$ref,$=$,key=.key,count=.count")]
    [InlineData("u | group-by $type, k.n | where first > 0", "group-by $type=$type,n=.k.n | where (> .first 0)")]
    [InlineData("u | sort a desc, b asc, c | first 3 | skip n | count | distinct | describe", "sort .a desc,.b,.c | first 3 | skip .n | count | distinct | describe")]
    [InlineData("u | recurse via kids, a.parts max-depth 2 | recurse", "recurse .kids,.a.parts 2 | recurse - -")]
    [InlineData("u | call a.b.M(x) | call M()", "call a.b>M(.x) | call >M()")]
    [InlineData("u | set m[\"k\"] = 1, list[i] = $, value = v == 2", "set .m[\"k\"]=1,.list[.i]=$,.value=(== .v 2)")]
    [InlineData("u | ns.st(1, k: x, 2) | ns.x", "ns.st(1,2,k:.x) | ns.x()")]
    public void StagesBuildTheirNodes(string query, string expected)
        => Assert.Equal("#u | " + expected, ShowPlan(query));

    /// <summary>
    /// The bool chooses ParseValue over Parse; at is the offset the error must point to and end its
    /// message with.
    /// </summary>
    [Theory]
    [InlineData("u | where a < b < c", false, 16, "do not chain")]
    [InlineData("u | foo", false, 4, "expected a stage after '|', found 'foo'")]
    [InlineData("u | group - by x", false, 4, "found 'group'")]
    [InlineData("u | set a == 1", false, 10, "expected '='")]
    [InlineData("u | set f(x) = 1", false, 8, "expected a member to set")]
    [InlineData("u ; v", false, 2, "';' separates statements")]
    [InlineData("u | count 5", false, 10, "expected '|' or the end")]
    [InlineData("", false, 0, "expected a source")]
    [InlineData("{a: 1, a: 2}", true, 7, "duplicate key 'a'")]
    [InlineData("\"a\\q\"", true, 2, "unknown escape")]
    [InlineData("\"open", true, 5, "unterminated string")]
    [InlineData("a && b", true, 2, "unexpected character '&'")]
    [InlineData("f(a: 1)", true, 3, "found ':'")]
    [InlineData("a?.f()", true, 3, "cannot call a method")]
    [InlineData("1 2", true, 2, "expected the end of the value")]
    public void SyntaxErrorsPointAtTheOffendingToken(string text, bool value, int at, string message)
    {
        var ex = Assert.Throws<RqlException>(() => value ? RqlParser.ParseValue(text) : RqlParser.Parse(text).Source);
        Assert.Equal(("syntax-error", at), (ex.Code, ex.Span!.Value.Start));
        Assert.Contains(message, ex.Message);
        Assert.EndsWith($"(at {at})", ex.Message);
    }

    /// <summary>
    /// Blank pieces are dropped, with one empty span 0-0 left when nothing remains; a ';' inside a
    /// string does not split; trailing spaces fall outside a span.
    /// </summary>
    [Theory]
    [InlineData(" ;  ; ", "0-0")]
    [InlineData(" a ;; b\n| c ", "1-2,6-11")]
    [InlineData("x == \"a\\\";b\"; y", "0-12,14-15")]
    public void SplitDropsBlankPiecesAndKeepsWholeTextPositions(string text, string spans)
    {
        var st = RqlParser.SplitStatements(text);
        Assert.Equal(spans, string.Join(",", st.Select(s => s.Span.Start + "-" + s.Span.End)));
        foreach (var s in st)
        {
            // Each statement's Text is blank up to Span.Start and ends at Span.End, so offsets
            // inside it match the whole text.
            Assert.Equal(s.Span.End, s.Text.Length);
            Assert.Equal(text[s.Span.Start..s.Span.End], s.Text[s.Span.Start..]);
            Assert.True(string.IsNullOrWhiteSpace(s.Text[..s.Span.Start]));
        }
    }
}
