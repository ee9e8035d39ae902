namespace Rql.Parsing;

/// <summary>One statement of a query text: its raw text and where it stands in the whole text.</summary>
public sealed class RqlStatement
{
    public RqlStatement(string text, TextSpan span)
    {
        Text = text;
        Span = span;
    }

    public string Text { get; }
    public TextSpan Span { get; }
}
