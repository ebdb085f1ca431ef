/*
 * The program's start and the start-up hooks: which first arguments open a window, the mcp route, and the rules
 * the hooks install (the original of a .uwvz, the command line refusing a .uwvz input).
 */
using SolneRel.Core.Cli;
using SolneRel.Pro.App;
using SolneRel.Services;

namespace SolneRel.Tests;

public class StartTests
{
    [Theory]
    [InlineData(null, true)]
    [InlineData("app.log", true)]
    [InlineData("--uvp-pipeline", true)]
    [InlineData("mcp", false)]
    [InlineData("convert", false)]
    [InlineData("--help", false)]
    public void StartsScreenOnlyForWindowArguments(string? arg1, bool expected) =>
        Assert.Equal(expected, Program.StartsScreen(arg1));

    [Fact]
    public void McpRouteAnswersHelpAndRefusesABadOptionBeforeAnyTraffic()
    {
        Assert.Equal(0, Program.Main(["mcp", "--help"]));
        Assert.Equal(2, Program.Main(["mcp", "--no-such-option"]));
    }

    [Fact]
    public void HooksMapUwvzToItsOriginalAndRefuseItAsInput()
    {
        ProAppHooks.Install();
        Assert.Equal("a.txt", FileActions.OriginalOf("a.txt.UWVZ"));
        Assert.Null(FileActions.OriginalOf("a.txt"));
        Assert.NotNull(UvfCli.RejectFile("dir/x.uwvz"));
        Assert.Null(UvfCli.RejectFile("dir/x.uwvidx"));
    }

    [Fact]
    public void WildcardsSkipIndexFiles()
    {
        ProAppHooks.Install();
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "a.log"), "x");
        File.WriteAllText(Path.Combine(dir, "a.log.uwvz"), "x");
        var files = FileSet.Expand([Path.Combine(dir, "a.*")]);
        Assert.Equal([Path.Combine(dir, "a.log")], files);
        Assert.Equal([Path.Combine(dir, "a.log.uwvz")], FileSet.Expand([Path.Combine(dir, "a.log.uwvz")]));
    }
}
