/*
 * "uvg mcp" end to end, in process: UvgMcpServer.Run over in-memory streams, on .uwvz files made
 * by "uvg convert" (the program's own writer) in a temp folder, and on the bundled sample. A
 * licensed run passes () => new LicenseFeatures(true, true), as the program passes its licence
 * provider; an unlicensed run passes LicenseFeatures.Locked.
 */
using System.Text;
using System.Text.Json.Nodes;
using SolneRel.Pro.App;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Pro.Core.Mcp;

namespace SolneRel.Tests;

public class McpTests
{
    /// <summary>
    /// Both flags set, standing in for a licensed user.
    /// </summary>
    static readonly Func<LicenseFeatures> Licensed = () => new LicenseFeatures(true, true);
    /// <summary>
    /// Hands back the locked features every time it is called.
    /// </summary>
    static readonly Func<LicenseFeatures> Locked = () => LicenseFeatures.Locked;

    /// <summary>30 lines; ERROR on lines 4, 11, 18 and 25 (1-based) with codes E0, E1, E2, E0.</summary>
    static string MakeLog(string dir, string name = "app.log", int lines = 30)
    {
        var text = new StringBuilder();
        for (int i = 0; i < lines; i++)
            text.Append(i % 7 == 3 ? $"t{i} ERROR code=E{i / 7 % 3} user=u{i % 2}@example.com\n" : $"t{i} INFO code=ok step {i}\n");
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text.ToString());
        // convert puts its .uwvz beside the log as name + ".uwvz", and that is the path returned.
        Assert.Equal(0, ConvertCommand.Run([path], TextWriter.Null, TextWriter.Null));
        return path + ".uwvz";
    }

    static string NewFolder() => Directory.CreateTempSubdirectory("uvg-mcp-").FullName;

    /// <summary>
    /// A JSON-RPC 2.0 request; params is always present, and an empty object is used when none are
    /// given.
    /// </summary>
    static JsonObject Request(int id, string method, JsonObject? parameters = null) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };

    /// <summary>
    /// A tools/call request that carries the tool name and its arguments.
    /// </summary>
    static JsonObject CallTool(int id, string tool, JsonObject arguments) =>
        Request(id, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments });

    /// <summary>Runs the server over the given requests; the replies, one per line.</summary>
    static (int Exit, List<JsonObject> Replies, string Error) Serve(IReadOnlyList<string> argv,
        Func<LicenseFeatures> license, string? samples, params JsonObject[] requests)
    {
        // Requests are sent one per line with a trailing line break, and the stream's end marks
        // the end of the input.
        var input = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", requests.Select(r => r.ToJsonString())) + "\n"));
        var output = new MemoryStream();
        var error = new StringWriter();
        // Called before every run, the same way whichever request set follows.
        UvgMcpServer.PrepareProcess();
        int exit = UvgMcpServer.Run(argv, input, output, error, license, "test", samples);
        // One reply per output line; blank lines are dropped, and each line must parse to a JSON
        // object or the cast throws.
        var replies = Encoding.UTF8.GetString(output.ToArray())
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => (JsonObject)JsonNode.Parse(line)!).ToList();
        return (exit, replies, error.ToString());
    }

    /// <summary>The structured result of one tool call.</summary>
    static JsonObject Tool(IReadOnlyList<string> argv, Func<LicenseFeatures> license, string tool, JsonObject arguments,
        string? samples = null)
    {
        var (_, replies, _) = Serve(argv, license, samples, CallTool(1, tool, arguments));
        // Exactly one reply is expected, and its result.structuredContent is returned.
        return (JsonObject)Assert.Single(replies)["result"]!["structuredContent"]!;
    }

    static JsonArray Stages(params JsonObject[] stages) => new(stages);

    static JsonObject Grep(string pattern) => new() { ["grep"] = pattern };

    [Fact]
    public void InitializeAndToolsListShowTheToolsWithTheirLimits()
    {
        string dir = NewFolder();
        // The notification has no id, so three messages give only two replies.
        var (exit, replies, _) = Serve(["--allow", dir, "--max-lines", "7"], Locked, null,
            Request(1, "initialize", new JsonObject { ["protocolVersion"] = "2025-06-18" }),
            new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" },
            Request(2, "tools/list"));
        Assert.Equal(0, exit);
        Assert.Equal(2, replies.Count);
        Assert.Equal("uvg", (string?)replies[0]["result"]!["serverInfo"]!["name"]);
        var tools = replies[1]["result"]!["tools"]!.AsArray();
        // The four tools come back in this order.
        Assert.Equal(["uvg_sources", "uvg_search", "uvg_count", "uvg_next"], tools.Select(t => (string)t!["name"]!));
        string limit = (string)tools[1]!["inputSchema"]!["properties"]!["limit"]!["description"]!;
        // The limit's description shows the --max-lines value 7 as both the default and the
        // maximum, and no brace placeholder is left unfilled.
        Assert.Contains("既定 7・上限 7", limit);
        Assert.DoesNotContain("{", limit);
    }

    [Fact]
    public void SourcesListFilesLinesAndWhetherTheOriginalIsNewer()
    {
        string dir = NewFolder();
        string uwvz = MakeLog(dir);
        string[] argv = ["--allow", dir];
        // With no folder given, the allowed folder is listed, and its only .uwvz comes first.
        var source = Tool(argv, Locked, "uvg_sources", new JsonObject())["sources"]![0]!;
        Assert.Equal(uwvz, (string?)source["path"]);
        Assert.True((bool)source["readable"]!);
        Assert.Equal(30, (long)source["fileLines"]!);
        Assert.Equal("app.log", (string?)source["files"]![0]!["name"]);
        Assert.False((bool)source["stale"]!);

        // Giving the original a write time one minute after its .uwvz's makes it newer, so the
        // source counts as stale.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "app.log"), File.GetLastWriteTimeUtc(uwvz).AddMinutes(1));
        Assert.True((bool)Tool(argv, Locked, "uvg_sources", new JsonObject())["sources"]![0]!["stale"]!);

        // A deleted original was not checked, which is neither stale nor fresh.
        File.Delete(Path.Combine(dir, "app.log"));
        var gone = Tool(argv, Locked, "uvg_sources", new JsonObject())["sources"]![0]!;
        Assert.Null(gone["stale"]);
        Assert.NotNull(gone["staleNote"]);

        // An unreadable .uwvz is listed, but nothing about its original was checked.
        File.WriteAllText(Path.Combine(dir, "broken.uwvz"), "not a uwvz");
        // With a folder given, the unreadable file is listed too, as the second entry.
        var broken = Tool(argv, Locked, "uvg_sources", new JsonObject { ["folder"] = dir })["sources"]![1]!;
        Assert.False((bool)broken["readable"]!);
        Assert.Null(broken["stale"]);
    }

    [Fact]
    public void SearchFindsLinesWithContextAndPagesToTheEndThroughNext()
    {
        string dir = NewFolder();
        string uwvz = MakeLog(dir);
        string[] argv = ["--allow", dir, "--max-lines", "3"];
        var page = Tool(argv, Licensed, "uvg_search", new JsonObject
        {
            ["source"] = uwvz, ["stages"] = Stages(Grep("ERROR")), ["context"] = 1,
        });
        // total counts every hit, not only the ones on this page.
        Assert.Equal(4, (long)page["total"]!);
        var first = page["hits"]![0]!;
        Assert.Equal("app.log", (string?)first["file"]);
        Assert.Equal(4, (long)first["line"]!);
        Assert.Equal("t2 INFO code=ok step 2", (string?)first["context"]!["before"]![0]!["text"]);

        var lines = new List<long>();
        // Follows nextCursor until a page comes without one; the last page reports itself
        // complete.
        while (true)
        {
            lines.AddRange(page["hits"]!.AsArray().Select(h => (long)h!["line"]!));
            if (page["nextCursor"] is not { } cursor)
                break;
            page = Tool(argv, Licensed, "uvg_next", new JsonObject { ["cursor"] = (string)cursor! });
        }
        Assert.Equal([4, 11, 18, 25], lines);
        Assert.Equal("complete", (string?)page["resultStatus"]);

        var counted = Tool(argv, Licensed, "uvg_search", new JsonObject
        {
            ["source"] = uwvz, ["stages"] = Stages(Grep("error") , new JsonObject { ["head"] = 3 }), ["limit"] = 0,
        });
        Assert.Equal(0, (long)counted["total"]!);
        counted = Tool(argv, Licensed, "uvg_search", new JsonObject
        {
            ["source"] = uwvz,
            ["stages"] = Stages(new JsonObject { ["grep"] = "error", ["ignoreCase"] = true }, new JsonObject { ["head"] = 3 }),
            ["limit"] = 0,
        });
        // With ignoreCase all four ERROR lines match, and head 3 stops at 3.
        Assert.Equal(3, (long)counted["total"]!);
        // limit 0 returns no hits and no cursor, only the total.
        Assert.Empty(counted["hits"]!.AsArray());
        Assert.Null(counted["nextCursor"]);
    }

    [Fact]
    public void CountRanksValuesWithFirstSeenLineAndPages()
    {
        string dir = NewFolder();
        string uwvz = MakeLog(dir);
        string[] argv = ["--allow", dir];
        var arguments = new JsonObject
        {
            ["source"] = uwvz, ["stages"] = Stages(Grep("code=")), ["key"] = @"code=(\w+)", ["top"] = 2,
        };
        var top = Tool(argv, Licensed, "uvg_count", arguments);
        Assert.Equal(4, (long)top["distinct"]!);
        Assert.Equal(30, (long)top["counted"]!);
        Assert.Equal(["ok=26", "E0=2"], top["items"]!.AsArray().Select(i => $"{i!["value"]}={i["count"]}"));
        Assert.Equal(4, (long)top["items"]![1]!["first"]!["line"]!);
        // Only 2 of the 4 values came back, so the result is marked topOnly and carries a cursor
        // for the rest.
        Assert.Equal("topOnly", (string?)top["resultStatus"]);

        var rest = Tool(argv, Licensed, "uvg_next", new JsonObject { ["cursor"] = (string)top["nextCursor"]! });
        Assert.Equal(["E1", "E2"], rest["items"]!.AsArray().Select(i => (string)i!["value"]!));
        Assert.Null(rest["nextCursor"]);
        Assert.Equal("complete", (string?)rest["resultStatus"]);
    }

    [Fact]
    public void SeqAndRangeKeepBlocksInsideOneFile()
    {
        string dir = NewFolder();
        string uwvz = MakeLog(dir);
        var result = Tool(["--allow", dir], Licensed, "uvg_search", new JsonObject
        {
            ["source"] = uwvz,
            ["stages"] = Stages(new JsonObject { ["seq"] = new JsonArray("ERROR", "step"), ["range"] = true, ["maxLines"] = 2 }),
        });
        Assert.Equal("blocks", (string?)result["shape"]);
        // Each ERROR line is followed by a "step" line: four two-line blocks.
        Assert.Equal(4, (long)result["total"]!);
        var block = result["hits"]![0]!["block"]!;
        Assert.Equal(4, (long)block["startLine"]!);
        Assert.Equal(5, (long)block["endLine"]!);

        // A seq stage followed by a grep is refused as a whole, with a status in the result
        // instead of hits.
        var refused = Tool(["--allow", dir], Licensed, "uvg_search", new JsonObject
        {
            ["source"] = uwvz,
            ["stages"] = Stages(new JsonObject { ["seq"] = new JsonArray("ERROR", "step") }, Grep("x")),
        });
        Assert.Equal("invalid_input", (string?)refused["status"]);
    }

    [Fact]
    public void ASequenceLongerThanThePageStillGoesOutCutAndThePagesMoveOn()
    {
        string dir = NewFolder();
        string log = Path.Combine(dir, "long.log");
        // The first "start" line is over 3000 bytes, which is more than the 1024-byte page limit
        // set below.
        File.WriteAllText(log, "start " + new string('x', 3000) + "\nend\nstart y\nend\n");
        Assert.Equal(0, ConvertCommand.Run([log], TextWriter.Null, TextWriter.Null));
        string[] argv = ["--allow", dir, "--max-bytes", "1024"];
        var page = Tool(argv, Licensed, "uvg_search", new JsonObject
        {
            ["source"] = log + ".uwvz", ["stages"] = Stages(new JsonObject { ["seq"] = new JsonArray("start", "end") }),
        });
        // The page still carries that one match, with its over-long step marked as cut.
        Assert.Equal(1, (long)page["returned"]!);
        Assert.True((bool)page["hits"]![0]!["steps"]![0]!["textTruncated"]!);
        page = Tool(argv, Licensed, "uvg_next", new JsonObject { ["cursor"] = (string)page["nextCursor"]! });
        Assert.Equal(3, (long)page["hits"]![0]!["line"]!);
        Assert.Null(page["nextCursor"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PipelineRulesGiveTheShapeOrTheBrokenRule(bool broken)
    {
        // Each of these passes validation with no error.
        PipelineSpec[] good =
        [
            new([new GrepStage("a"), new HeadStage(2)]),
            new([new SeqStage(["a", "b"]), new RangeStage(10), new UniqStage("(x)")]),
            new([new GrepStage("a"), new UniqStage(@"(\w+)"), new SortStage(SortStage.ByValue)]),
            new([new GrepStage(@"id=(\w+)", Regex: true), new FormatStage("$1", false)]),
        ];
        // Each of these is expected to give an error from Validate.
        PipelineSpec[] bad =
        [
            new([new GrepStage("a"), new RangeStage()]),
            new([new UniqStage("(x)"), new GrepStage("a")]),
            new([new SeqStage(["a"])]),
            new([new GrepStage("a"), new UniqStage("(")]),
            new([new MaskStage("a", "b")]),
            new([new GrepStage("id=(x)"), new FormatStage("$1", false)]),
        ];
        foreach (var spec in broken ? bad : good)
            Assert.Equal(broken, PipelineRules.Validate(spec).Error != null);
        // good[1], made of seq, range and uniq, is classed as a ranking.
        Assert.Equal(PipelineShape.Ranking, PipelineRules.Validate(good[1]).Shape);
    }

    [Fact]
    public void WithoutALicenceOnlyTheBundledSampleCanBeSearched()
    {
        string dir = NewFolder();
        string uwvz = MakeLog(dir);
        // FindSamples returns null when no bundled samples are found, and the test then stops with
        // an exception.
        string samples = UvgMcpServer.FindSamples() ?? throw new InvalidOperationException("no bundled samples");
        string sample = Path.Combine(samples, "app-sample.log.uwvz");
        string[] argv = ["--allow", dir];

        // Without a licence, search and count are both refused for a file in the allowed folder.
        var refused = Tool(argv, Locked, "uvg_search", new JsonObject { ["source"] = uwvz, ["stages"] = Stages(Grep("ERROR")) }, samples);
        Assert.Equal("license_required", (string?)refused["status"]);
        refused = Tool(argv, Locked, "uvg_count", new JsonObject { ["source"] = uwvz, ["stages"] = Stages(Grep("ERROR")), ["key"] = "(E.)" }, samples);
        Assert.Equal("license_required", (string?)refused["status"]);

        // An empty folder string lists the allowed folder and the bundled sample, and only the
        // sample entry is flagged as a sample.
        var listed = Tool(argv, Locked, "uvg_sources", new JsonObject { ["folder"] = "" }, samples);
        Assert.False((bool)listed["licensed"]!);
        Assert.Equal([false, true], listed["sources"]!.AsArray().Select(s => (bool)s!["sample"]!));

        // The bundled sample can still be searched while locked.
        var found = Tool(argv, Locked, "uvg_search", new JsonObject { ["source"] = sample, ["stages"] = Stages(Grep("status=503")) }, samples);
        Assert.Equal("ok", (string?)found["status"]);
        Assert.Equal(6, (long)found["total"]!);
    }

    [Fact]
    public void BadOptionsExitTwoBeforeAnyProtocolTrafficAndHelpExitsZero()
    {
        string dir = NewFolder();
        var initialize = Request(1, "initialize");
        // Three command lines that are refused: --max-bytes 512 (1024 is accepted elsewhere), a
        // leading "mcp", and no options at all. Each exits 2 with no replies and a "uvg mcp:"
        // message.
        foreach (string[] argv in new[] { ["--allow", dir, "--max-bytes", "512"], ["mcp", "--allow", dir], Array.Empty<string>() })
        {
            var (exit, replies, error) = Serve(argv, Locked, null, initialize);
            Assert.Equal(2, exit);
            Assert.Empty(replies);
            Assert.StartsWith("uvg mcp:", error);
        }
        var output = new MemoryStream();
        // --help writes its text to the output stream and exits 0 without reading any input.
        Assert.Equal(0, UvgMcpServer.Run(["--help"], new MemoryStream(), output, TextWriter.Null, Locked, "test"));
        Assert.StartsWith("uvg mcp", Encoding.UTF8.GetString(output.ToArray()));
    }
}
