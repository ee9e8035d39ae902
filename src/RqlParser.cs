namespace Rql.Parsing;

/// <summary>Turns query text into statements, plans and value expressions.</summary>
public static class RqlParser
{
    public static IReadOnlyList<RqlStatement> SplitStatements(string text) => throw new NotImplementedException();

    public static QueryPlan Parse(string text) => throw new NotImplementedException();

    public static Expr ParseValue(string text) => throw new NotImplementedException();
}
