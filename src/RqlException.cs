using Rql.Execution;

namespace Rql.Parsing;

/// <summary>A query fault with a stable code (syntax-error, member-unknown, budget-exceeded …), the place in the
/// text when known, and a hint that says what to do instead.</summary>
public sealed class RqlException : Exception
{
    public RqlException(string code, string message, TextSpan? span, string? hint)
        : base(message)
    {
        Code = code;
        Span = span;
        Hint = hint;
    }

    public string Code { get; }
    public TextSpan? Span { get; }
    public string? Hint { get; }

    /// <summary>The error as a result diagnostic: code, message, hint and span kept.</summary>
    public Diagnostic ToDiagnostic() => new(DiagnosticSeverity.Error, Code, Message, Hint, Span);
}
