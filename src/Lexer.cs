/*
 * Turns query text into a flat list of tokens: identifiers, numbers, double-quoted strings, $-meta
 * names and punctuation, closed by one End token. Tokenize skips whitespace, picks a reader by the
 * first character and lets that reader move the shared index by ref, so the loop resumes just past
 * each token. Each token keeps its start and exclusive end offsets, which the parser turns into
 * spans and uses to check that hyphenated words are written without spaces. A character, escape or
 * string it cannot read raises a syntax-error RqlException with a span and a hint.
 */
using System.Globalization;
using System.Text;

namespace Rql.Parsing;

/// <summary>The kinds of token the lexer produces.</summary>
internal enum TokenKind
{
    Ident,
    Number,
    String,
    /// <summary><c>$</c> or <c>$name</c>; the token's value is the name without the <c>$</c>.</summary>
    Meta,
    Punct,
    End,
}

/// <summary>One token: its kind, its text (the operator for punctuation, the name for identifiers), the
/// literal value of numbers, strings and meta names, and where it stands (End exclusive).</summary>
internal readonly record struct Token(TokenKind Kind, string Text, object? Value, int Start, int End)
{
    public bool Is(string punct) => Kind == TokenKind.Punct && Text == punct;

    public bool IsWord(string word) => Kind == TokenKind.Ident && Text == word;
}

/// <summary>Splits query text into tokens.</summary>
public static class Lexer
{
    /// <summary>Whether an identifier may start with this character: a letter or an underscore.</summary>
    public static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

    /// <summary>
    /// Digits may continue an identifier but not start one, so "x1" is one token while "1x" becomes
    /// the number 1 followed by the identifier x.
    /// </summary>
    private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    // Longest first, so "==" wins over "=" and "?." over "?".
    private static readonly string[] Puncts =
    {
        "==", "!=", "<=", ">=", "?.",
        "|", ";", ",", ".", "?", ":", "(", ")", "[", "]", "{", "}", "<", ">", "=", "+", "-", "*", "/", "%", "~",
    };

    /// <summary>The tokens of <paramref name="text"/>, ending with one <see cref="TokenKind.End"/> token at the
    /// text's length. Throws a syntax-error <see cref="RqlException"/> for a character or string it cannot read.</summary>
    internal static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            char c = text[i];
            int start = i;
            if (IsIdentStart(c))
            {
                while (i < text.Length && IsIdentPart(text[i])) i++;
                tokens.Add(new Token(TokenKind.Ident, text[start..i], null, start, i));
            }
            else if (char.IsAsciiDigit(c))
            {
                tokens.Add(ReadNumber(text, ref i));
            }
            else if (c == '"')
            {
                tokens.Add(ReadString(text, ref i));
            }
            else if (c == '$')
            {
                // Skip the '$', then take identifier characters; a bare "$" gives an empty name,
                // and "$type" gives the name "type" with the text "$type".
                i++;
                while (i < text.Length && IsIdentPart(text[i])) i++;
                string name = text[(start + 1)..i];
                tokens.Add(new Token(TokenKind.Meta, "$" + name, name, start, i));
            }
            else
            {
                string? p = null;
                foreach (var candidate in Puncts)
                {
                    // The first candidate that matches at i wins, so the longest-first order of
                    // Puncts decides. Near the end of the text the compared substring is shorter
                    // than the candidate and does not match, so a final "=" falls through "==" to
                    // "=".
                    if (string.CompareOrdinal(text, i, candidate, 0, candidate.Length) == 0) { p = candidate; break; }
                }
                if (p is null)
                {
                    string hint = c switch
                    {
                        '&' => "write and / or",
                        '!' => "write not x, or != to compare",
                        '\'' => "strings are written in double quotes",
                        _ => "check the query for a stray character",
                    };
                    throw new RqlException("syntax-error",
                        $"unexpected character '{c}' (at {start})", new TextSpan(start, start + 1), hint);
                }
                i += p.Length;
                tokens.Add(new Token(TokenKind.Punct, p, null, start, i));
            }
        }
        // The parser's Peek clamps to this token, so looking past the last real token reads End
        // instead of running off the list.
        tokens.Add(new Token(TokenKind.End, "", null, text.Length, text.Length));
        return tokens;
    }

    private static Token ReadNumber(string text, ref int i)
    {
        int start = i;
        bool real = false;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // A '.' belongs to the number only before a digit, so "$[0].x" and "1.foo()" keep their step.
        if (i + 1 < text.Length && text[i] == '.' && char.IsAsciiDigit(text[i + 1]))
        {
            real = true;
            i++;
            while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        }
        // The exponent is taken only when a digit follows the 'e' and its optional sign; "2e"
        // lexes as 2 then the identifier e, and "1e3" becomes the double 1000.
        if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
        {
            int j = i + 1;
            if (j < text.Length && (text[j] == '+' || text[j] == '-')) j++;
            if (j < text.Length && char.IsAsciiDigit(text[j]))
            {
                real = true;
                i = j;
                while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
            }
        }
        string s = text[start..i];
        object value;
        // Whole numbers become int if they fit, else long, else double: "42" gives 42,
        // "3000000000" gives a long, and anything with a fraction or exponent gives a double.
        if (!real && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) value = n;
        else if (!real && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out long l)) value = l;
        else value = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        return new Token(TokenKind.Number, s, value, start, i);
    }

    private static Token ReadString(string text, ref int i)
    {
        int start = i;
        var sb = new StringBuilder();
        i++;
        while (true)
        {
            // A string still open at the end of the text is reported with an empty span at the
            // text's length.
            if (i >= text.Length)
            {
                throw new RqlException("syntax-error", $"unterminated string starting at {start} (at {text.Length})",
                    new TextSpan(text.Length, text.Length), "close the string with \"");
            }
            char c = text[i];
            if (c == '"') { i++; break; }
            if (c != '\\') { sb.Append(c); i++; continue; }
            // A backslash at the very end reads as '\0' and falls to the default case, where len
            // shrinks to 1 so the message quotes just the backslash.
            char e = i + 1 < text.Length ? text[i + 1] : '\0';
            switch (e)
            {
                case '"': sb.Append('"'); i += 2; break;
                case '\\': sb.Append('\\'); i += 2; break;
                case 'n': sb.Append('\n'); i += 2; break;
                case 'r': sb.Append('\r'); i += 2; break;
                case 't': sb.Append('\t'); i += 2; break;
                case 'u' when i + 6 <= text.Length
                        && int.TryParse(text.AsSpan(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code):
                    sb.Append((char)code); i += 6; break;
                default:
                    int len = Math.Min(2, text.Length - i);
                    throw new RqlException("syntax-error",
                        $"unknown escape '{text.Substring(i, len)}' in a string (at {i})", new TextSpan(i, i + len),
                        "escapes are \\\" \\\\ \\n \\r \\t \\uXXXX");
            }
        }
        // Text keeps the raw quoted source with its escapes, while Value holds the decoded string
        // that the parser uses for literals and object keys.
        return new Token(TokenKind.String, text[start..i], sb.ToString(), start, i);
    }
}
