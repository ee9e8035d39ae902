namespace Rql.Tests;

public class ResultTests
{
    [Fact]
    public void RulesForReplacesTheExampleCall()
    {
        string rules = RqlLanguageGuide.RulesFor("scene.Spawn");
        Assert.DoesNotContain("editor.CreateObject", rules);
        Assert.Contains("scene.Spawn(", rules);
    }
}
