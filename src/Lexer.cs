namespace Rql.Parsing;

/// <summary>Splits query text into tokens.</summary>
public static class Lexer
{
    /// <summary>Whether an identifier may start with this character.</summary>
    public static bool IsIdentStart(char c) => throw new NotImplementedException();
}
