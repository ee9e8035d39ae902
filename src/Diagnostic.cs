namespace Rql.Execution;

public enum DiagnosticSeverity
{
    Error,
    Warning,
}

/// <summary>An error or warning attached to a result.</summary>
public sealed class Diagnostic
{
    public Diagnostic(DiagnosticSeverity severity, string code, string message, string? hint = null, TextSpan? span = null)
    {
        Severity = severity;
        Code = code;
        Message = message;
        Hint = hint;
        Span = span;
    }

    public DiagnosticSeverity Severity { get; }
    public string Code { get; }
    public string Message { get; }
    public string? Hint { get; }
    /// <summary>Where in the query text the fault lies, when known.</summary>
    public TextSpan? Span { get; }

    public static Diagnostic Error(string code, string message, string? hint) => new(DiagnosticSeverity.Error, code, message, hint);

    public static Diagnostic Warning(string code, string message, string? hint = null) => new(DiagnosticSeverity.Warning, code, message, hint);
}
