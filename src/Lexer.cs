namespace Rql.Parsing;

/// <summary>Splits query text into tokens.</summary>
public static class Lexer
{
    /// <summary>Whether an identifier may start with this character: a letter or an underscore.</summary>
    public static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
}
