using System.Text;

namespace Rql.Parsing;

/// <summary>Turns query text into statements, plans and value expressions.</summary>
public static class RqlParser
{
    /// <summary>Splits <paramref name="text"/> on <c>;</c> outside string literals. Never throws and returns
    /// at least one statement (blank text gives one blank statement, which then fails to parse); blank pieces
    /// are dropped. Each statement's <see cref="RqlStatement.Span"/> is its trimmed range in the whole text,
    /// and its <see cref="RqlStatement.Text"/> is the whole text up to the span's end with everything before
    /// the span blanked (newlines kept), so parsing it reports positions in the whole text.</summary>
    public static IReadOnlyList<RqlStatement> SplitStatements(string text)
    {
        text ??= "";
        var statements = new List<RqlStatement>();
        int pieceStart = 0;
        bool inString = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
            }
            else if (c == '"')
            {
                inString = true;
            }
            else if (c == ';')
            {
                AddPiece(text, pieceStart, i, statements);
                pieceStart = i + 1;
            }
        }
        AddPiece(text, pieceStart, text.Length, statements);
        if (statements.Count == 0) statements.Add(new RqlStatement("", new TextSpan(0, 0)));
        return statements;
    }

    private static void AddPiece(string text, int start, int end, List<RqlStatement> statements)
    {
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        if (start == end) return;
        var padded = new StringBuilder(end);
        // Newlines stay so that line-based positions still match the whole text.
        for (int k = 0; k < start; k++) padded.Append(text[k] is '\n' or '\r' ? text[k] : ' ');
        padded.Append(text, start, end - start);
        statements.Add(new RqlStatement(padded.ToString(), new TextSpan(start, end)));
    }

    /// <summary>Parses one statement (<c>source | stage | …</c>) into a plan. Throws a syntax-error
    /// <see cref="RqlException"/> whose span points into <paramref name="text"/>; a top-level <c>;</c> is
    /// an error (split the text with <see cref="SplitStatements"/> first).</summary>
    public static QueryPlan Parse(string text) => new Parser(text ?? "").ParseStatement();

    /// <summary>Parses one value expression and requires the end of the text after it. A leading
    /// identifier is a <see cref="SegmentKind.Name"/> segment, as in a query's source.</summary>
    public static Expr ParseValue(string text) => new Parser(text ?? "").ParseSingleValue();
}
