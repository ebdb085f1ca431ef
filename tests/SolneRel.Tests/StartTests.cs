/*
 * The program's start and the start-up hooks: which first arguments open a window, the mcp route, the search
 * route (behind the licence check with a licence of its own, and its refusal without one; a compressed file is
 * searched only through its converted .uwvz), and the rules the hooks install (the original of a .uwvz, the
 * command line refusing a .uwvz input).
 */
using System.Text;
using SolneRel.Core.Cli;
using SolneRel.Pro.App;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Services;

namespace SolneRel.Tests;

/// <summary>
/// Tests of Program's routes and of the rules that ProAppHooks.Install sets up. StartsScreen
/// decides from the first argument alone whether a window opens, and Main returns exit codes for
/// the console routes. Search runs SearchCommand.Run with a CliEnvironment into which the licence,
/// the output streams and the language are passed, so no stored licence or console is involved. A
/// failing search input gives exit code 2 while matches from the other inputs are still printed.
/// The hook tests call Install first, since the FileActions, UvfCli and FileSet rules they check
/// come from it.
/// </summary>
public class StartTests
{
    /// <summary>
    /// No argument, a file path and --uvp-pipeline open the window; subcommands and --help stay on
    /// the console.
    /// </summary>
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
        // Help exits with 0 and an unknown option with 2.
        Assert.Equal(0, Program.Main(["mcp", "--help"]));
        Assert.Equal(2, Program.Main(["mcp", "--no-such-option"]));
    }

    [Fact]
    public void SearchRouteRunsTheLinesTheWindowPrints()
    {
        string log = Log("user=bob op=login login ok", "user=amy op=read read OK", "user=bob op=read read failed", "user=bob op=read read ok");
        // Two paths with no pattern in front are not taken as a search.
        Assert.False(Program.IsSearch([log, log]));
        // plan uses a pattern, then a -grep filter, then a -uniq step with a capture group, before
        // the file.
        string[] plain = ["login ok", log], plan = ["user=", "-grep", "user=bob", "-uniq", @"op=(\w+)", log];
        Assert.True(Program.IsSearch(plain) && Program.IsSearch(plan));
        Assert.Equal((0, "1:user=bob op=login login ok\n", ""), Search(plain, new LicenseFeatures(true, false)));
        // The filter leaves three lines whose op is read twice and login once, so the shares are
        // 2/3 = 66.67 and 1/3 = 33.33, ranked by count.
        Assert.Equal((0, "No,op,count,%\n1,read,2,66.67\n2,login,1,33.33\n", ""), Search(plan, new LicenseFeatures(true, false)));
    }

    [Fact]
    public void SearchWithoutALicencePrintsHowToGetAKeyAndReadsNoFile()
    {
        var (exit, output, error) = Search(["ok", Log("login ok")], LicenseFeatures.Locked);
        Assert.Equal(2, exit);
        // Nothing is printed because the refusal comes before any file is opened.
        Assert.Equal("", output);
        Assert.Contains(UvgLicenseIds.HowToGetViewEn, error);
    }

    [Fact]
    public void SearchReportsACompressedFileWithNoUwvzAndGoesOnWithTheRest()
    {
        string log = Log("ERROR one", "ok", "ERROR two"), gz = log + ".gz";
        using (var zip = new System.IO.Compression.GZipStream(File.Create(gz), System.IO.Compression.CompressionLevel.Fastest))
            zip.Write(File.ReadAllBytes(log));
        // Two inputs, so matches carry the file name; the .gz has no .uwvz yet, so it is reported
        // with the convert command to run and skipped, and the exit code is 2 though the plain
        // file matched.
        var (exit, output, error) = Search(["ERROR", gz, log], new LicenseFeatures(true, false));
        Assert.Equal(2, exit);
        Assert.Equal($"{log}:1:ERROR one\n{log}:3:ERROR two\n", output);
        Assert.Contains($"uvg convert {gz}", error);
        Assert.Equal(0, ConvertCommand.Run([gz], TextWriter.Null, TextWriter.Null));
        // Now the .gz is searched through its .uwvz; with one input the lines have no file prefix.
        Assert.Equal((0, "1:ERROR one\n3:ERROR two\n", ""), Search(["ERROR", gz], new LicenseFeatures(true, false)));
    }

    private static string Log(params string[] lines)
    {
        // A new directory each call, so every log can be named app.log.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.log");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>The search as Program runs it, with <paramref name="licence"/> in place of the stored one.</summary>
    private static (int Exit, string Output, string Error) Search(string[] args, LicenseFeatures licence)
    {
        // Output goes to a byte stream and is decoded as UTF-8; Japanese = false keeps the
        // messages in English.
        var output = new MemoryStream();
        var error = new StringWriter();
        int exit = SearchCommand.Run(args, new CliEnvironment { StdOut = output, StdErr = error, License = () => licence, Japanese = false });
        return (exit, Encoding.UTF8.GetString(output.ToArray()), error.ToString());
    }

    [Fact]
    public void HooksMapUwvzToItsOriginalAndRefuseItAsInput()
    {
        ProAppHooks.Install();
        // The .UWVZ suffix is matched regardless of case, and a name without it has no original.
        Assert.Equal("a.txt", FileActions.OriginalOf("a.txt.UWVZ"));
        Assert.Null(FileActions.OriginalOf("a.txt"));
        Assert.NotNull(UvfCli.RejectFile("dir/x.uwvz"));
        // A non-null result means a refusal message: .uwvz inputs are refused and .uwvidx ones are
        // not.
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
        // The wildcard leaves out the .uwvz, but naming it directly keeps it.
        Assert.Equal([Path.Combine(dir, "a.log.uwvz")], FileSet.Expand([Path.Combine(dir, "a.log.uwvz")]));
    }
}
