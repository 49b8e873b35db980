/*
 * Checks SnippetEngine.Expand: known variables, even with spaces inside the braces, are filled in,
 * while unknown variables and doubled braces stay as written.
 */
using VelteRix.Prototype.Pawste;

namespace VelteRix.Prototype.Tests;

public class PawsteTests
{
    [Fact]
    public void SnippetExpandsKnownVariablesAndKeepsUnknownOnes()
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal($"日期 {today} 与 {{客户}}", SnippetEngine.Expand("日期 { 日期 } 与 {客户}"));
        Assert.Matches(@"^\d{4}$", SnippetEngine.Expand("{随机数}"));
        Assert.Equal("{{嵌套}}", SnippetEngine.Expand("{{嵌套}}"));
    }
}
