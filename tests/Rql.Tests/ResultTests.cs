/*
 * Checks that Present renders any list like a query result, and that the language guide swaps in a
 * host-given call name.
 */
namespace Rql.Tests;

public class ResultTests
{
    [Fact]
    public void PresentedListRendersAsTextAndJson()
    {
        QueryResult r = new RqlEngine().Present(new List<int> { 1, 2, 3 });

        Assert.Equal("3 results\n1\n2\n3", AgentFormat.Render(r, OutputFormat.Table));
        string json = AgentFormat.Render(r, OutputFormat.Json);
        Assert.StartsWith("{\"ok\":true", json);
        Assert.Contains("\"items\":[1,2,3]", json);
    }

    [Fact]
    public void RulesForReplacesTheExampleCall()
    {
        string rules = RqlLanguageGuide.RulesFor("scene.Spawn");

        Assert.DoesNotContain("editor.CreateObject", rules);
        Assert.DoesNotContain("stands for", rules);
        Assert.Contains("scene.Spawn(", rules);
    }
}
