/*
 * The settings window's jobs: the MCP tab registering the server with an AI tool's config file under
 * a temporary home (and taking it out again without touching other entries), leaving alone a config
 * it did not write or cannot read, and the License tab's activation being refused.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SolneRel.Pro.App.Services;
using SolneRel.Pro.App.Views;
using SolneRel.Pro.Core;
using SolneRel.Services;
using SolneRel.Stubs;

namespace SolneRel.Tests;

/// <summary>
/// Tests that drive AiToolSetup against a new temporary home directory, so every config file it
/// reads or writes is one the test created there, and that check both the files on disk and the
/// state StatusAsync reports. Install and remove are checked as a pair: install must add its server
/// entry after the existing text and make a backup, and remove must leave the file as it was before
/// install, other servers included. A config the setup did not write, or cannot parse, must be
/// reported as such and left unchanged byte for byte, with no backup made. The window tests show
/// the panels headless and read their controls through internal fields, calling Until to pump the
/// dispatcher because states and actions finish asynchronously.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Written as is into every generated config, so the assertions can match it as plain text.
    /// </summary>
    private const string Uvg = "/opt/uwvgrep/uvg";

    /// <summary>
    /// Each call returns a new, uniquely named directory, so no two tests share a home or a config.
    /// </summary>
    private static string TempHome() => Directory.CreateTempSubdirectory("uvg-home-").FullName;

    /// <summary>
    /// Single throws unless StatusAsync lists the tool exactly once, so each call also checks that.
    /// </summary>
    private static async Task<AiToolState> StateOf(AiToolSetup setup, AiTool tool) =>
        (await setup.StatusAsync()).Single(s => s.Tool == tool).State;

    [Fact]
    public async Task SetUpCodexWritesItsTableAndRemoveKeepsAHandMadeOne()
    {
        var home = TempHome();
        var config = Path.Combine(home, ".codex", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // A hand-made server whose array runs over lines holding "[...]" text, which is no header.
        const string handMade = "model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"node\"\nargs = [\n  \"[x]\",\n  'y.js', # note\n]\n";
        // Written before setup starts so the test can later require the file to begin with this
        // text, and after removal to equal it exactly.
        File.WriteAllText(config, handMade);
        var setup = new AiToolSetup(Uvg, home);
        var folder = Directory.CreateTempSubdirectory("uvg-allowed-").FullName;
        // Nothing has been saved yet, so the allow file does not exist and AllowedMissing is true.
        Assert.True(setup.AllowedMissing());

        // The folder is given twice; the test only requires that it is listed afterwards, not how
        // often.
        setup.SaveAllowed([folder, folder]);
        var (ok, detail) = await setup.InstallAsync(AiTool.Codex);

        Assert.True(ok, detail);
        Assert.False(setup.AllowedMissing());
        Assert.Contains(folder, File.ReadAllLines(setup.AllowFile));
        var toml = File.ReadAllText(config);
        // The server is started with --allow-file pointing at setup.AllowFile rather than with the
        // folders themselves.
        Assert.Contains($"[mcp_servers.uvg]\ncommand = \"{Uvg}\"\nargs = [\"mcp\", \"--allow-file\", \"{setup.AllowFile}\"]", toml);
        // StartsWith shows that the hand-made text, including the bracketed strings inside its
        // multi-line array, is kept and the new table comes after it.
        Assert.StartsWith(handMade, toml);
        Assert.True(File.Exists(Path.Combine(home, ".codex", "skills", "uvg", "SKILL.md")));
        Assert.Equal(AiToolState.Installed, await StateOf(setup, AiTool.Codex));

        (ok, detail) = await setup.RemoveAsync(AiTool.Codex);

        Assert.True(ok, detail);
        // Exact equality shows that remove takes out the uvg table and nothing else, not even a
        // separating blank line.
        Assert.Equal(handMade, File.ReadAllText(config));
        Assert.False(Directory.Exists(Path.Combine(home, ".codex", "skills", "uvg")));
        // Available means the tool's folder is present but uvg is not registered.
        Assert.Equal(AiToolState.Available, await StateOf(setup, AiTool.Codex));
        // This tool's folder was never created in this home, so it is reported Missing.
        Assert.Equal(AiToolState.Missing, await StateOf(setup, AiTool.Gemini));
    }

    [Fact]
    public async Task SetUpVsCodeReadsCommentedJsonKeepsOtherServersAndBacksUp()
    {
        var home = TempHome();
        var setup = new AiToolSetup(Uvg, home);
        // The editor's user folder differs by platform, and the path follows the three layouts the
        // setup expects.
        var config = Path.Combine(home, OperatingSystem.IsWindows() ? "AppData/Roaming" : OperatingSystem.IsMacOS() ? "Library/Application Support" : ".config", "Code", "User", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The file has a // comment and a trailing comma, so install must accept JSON with both.
        File.WriteAllText(config, "{\n  // mine\n  \"servers\": { \"other\": { \"command\": \"node\", \"args\": [\"a.js\"] } },\n}\n");

        var (ok, detail) = await setup.InstallAsync(AiTool.VsCode);

        Assert.True(ok, detail);
        Assert.Equal(AiToolState.Installed, await StateOf(setup, AiTool.VsCode));
        // Install leaves exactly one backup, named mcp.json.bak- followed by a suffix, beside the
        // config.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(config)!, "mcp.json.bak-*"));
        (ok, detail) = await setup.RemoveAsync(AiTool.VsCode);
        Assert.True(ok, detail);
        // JsonNode.Parse with default options rejects comments and trailing commas, so parsing at
        // all shows that the rewritten file is strict JSON.
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(config))!;
        Assert.Null(json["servers"]!["uvg"]);
        // The other server survives both the install and the remove rewrite.
        Assert.Equal("node", (string?)json["servers"]!["other"]!["command"]);
    }

    /// <summary>
    /// The first case registers uvg by hand with --allow instead of the generated form; the second
    /// is cut-off JSON; the third has mcpServers as an array where an object is expected.
    /// </summary>
    [Theory]
    [InlineData("{ \"mcpServers\": { \"uvg\": { \"command\": \"uvg\", \"args\": [\"mcp\", \"--allow\", \"/logs\"] } } }", AiToolState.HandRegistered)]
    [InlineData("{ \"mcpServers\": [ ", AiToolState.Unreadable)]
    [InlineData("{ \"mcpServers\": [] }", AiToolState.Unreadable)]
    public async Task AConfigItDidNotWriteOrCannotReadIsLeftAsIs(string settings, AiToolState expected)
    {
        var home = TempHome();
        var config = Path.Combine(home, ".gemini", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, settings);
        var setup = new AiToolSetup(Uvg, home);

        Assert.Equal(expected, await StateOf(setup, AiTool.Gemini));
        // Both actions must refuse in all three cases, and the two checks below show the file was
        // neither changed nor backed up.
        Assert.False((await setup.InstallAsync(AiTool.Gemini)).Ok);
        Assert.False((await setup.RemoveAsync(AiTool.Gemini)).Ok);
        Assert.Equal(settings, File.ReadAllText(config));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(config)!, "*.bak-*"));
    }

    /// <summary>Lets the UI thread run until the condition holds (5 s at most).</summary>
    private static async Task Until(Func<bool> done)
    {
        // 250 rounds of 20 ms give the 5 s limit, and each round runs the queued UI jobs so async
        // continuations posted to the headless dispatcher can finish.
        for (var i = 0; i < 250 && !done(); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        // Checked once more after the loop so a timeout fails the test instead of passing quietly.
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task McpTabShowsEachToolsStateAndSetsUpTheCheckedOnes()
    {
        var home = TempHome();
        Directory.CreateDirectory(Path.Combine(home, ".codex"));
        var setup = new AiToolSetup(Uvg, home);
        setup.SaveAllowed([home]);
        // The localizer returns its second argument, the English text, which is why the assertions
        // below compare English strings.
        var panel = new McpSetupPanel(setup, (_, en) => en, "UwVGrep", "");
        var window = new Window { Content = panel };
        window.Show();

        // Shown: the states load, a tool on this PC is checked, a missing one cannot be.
        await Until(() => panel._states[AiTool.Codex].Text == "Not set up");
        // The tool's folder exists in this home, so its box starts out checked.
        Assert.True(panel._checks[AiTool.Codex].IsChecked);
        Assert.False(panel._checks[AiTool.Gemini].IsEnabled);
        Assert.Equal("Not found on this PC", panel._states[AiTool.Gemini].Text);
        // The folder list shows what SaveAllowed stored.
        Assert.Equal([home], panel._folders.ItemsSource!.Cast<string>());

        // Raising ClickEvent runs the same handler a user click would.
        panel._install.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await Until(() => panel._states[AiTool.Codex].Text == "Set up");
        // The log gets one line per tool with its result.
        Assert.Contains("[Codex] OK", panel._log.Text);
        Assert.Contains("[mcp_servers.uvg]", File.ReadAllText(Path.Combine(home, ".codex", "config.toml")));

        // A folder list another program holds open can't be read: Remove logs it and keeps the list.
        panel._folders.SelectedItem = home;
        // FileShare.None locks the allow file for the using block, and the Remove click is raised
        // while the lock is held, so the panel's read of the list fails.
        using (new FileStream(setup.AllowFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            panel._drop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => panel._log.Text!.Contains("Could not read allowed folders"));
        // The lock is gone by now, and the list still holds home, so the failed read removed
        // nothing.
        Assert.Equal([home], setup.LoadAllowed());
        window.Close();
    }

    [AvaloniaFact]
    public void ManualSetUpGivesPasteReadyTextInEachForm()
    {
        // A backslash, a space and double quotes, so each output form has to escape them
        // correctly.
        const string folder = "C:\\logs \"a\"";
        var window = new McpManualWindow(Uvg, "UwVGrep", [folder], (_, en) => en);

        var json = System.Text.Json.Nodes.JsonNode.Parse(window._text.Text!)!;
        Assert.Equal(Uvg, (string?)json["mcpServers"]!["uvg"]!["command"]);
        Assert.Equal(["mcp", "--allow", folder], json["mcpServers"]!["uvg"]!["args"]!.AsArray().Select(a => (string)a!));
        // Index 2 switches the text to the TOML form, which is parsed back with TomlView to check
        // the same arguments.
        window._format.SelectedIndex = 2;
        var defs = TomlView.Parse(window._text.Text!);
        Assert.Equal(["mcp", "--allow", folder], TomlView.ReadStringArray(defs.Single(d => d.Path.SequenceEqual(["mcp_servers", "uvg", "args"])).Value)!);
    }
}

/// <summary>The License tab, with the per-user folders and the licence server pointed at temp ones.</summary>
[Collection("Licence")]
public sealed class SettingsLicensePageTests : IDisposable
{
    /// <summary>
    /// The two per-user folder variables and the licence server address are redirected for each
    /// test and put back in Dispose.
    /// </summary>
    private static readonly string[] Vars = ["XDG_CONFIG_HOME", "XDG_DATA_HOME", UvgLicenseIds.ServerVariable];
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// overrides.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("uvg-settings-").FullName;
    /// <summary>
    /// Started before the constructor runs, so its BaseUrl is ready to be placed in the
    /// environment.
    /// </summary>
    private readonly RefusingLicenseServer _server = RefusingLicenseServer.Start();

    public SettingsLicensePageTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable(UvgLicenseIds.ServerVariable, _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        // Restores each saved value; a value that was null removes the variable again.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, recursive: true);
    }

    [AvaloniaFact]
    public async Task ActivationOnTheLicensePageIsRefusedByTheStandInServer()
    {
        var service = new LicenseService(new AppSettings());
        var page = new LicensePage(service, (_, en) => en);
        page._key.Text = "UVP-1234-5678";

        await page.ActivateAsync();

        // A positive count shows the activation really reached the server instead of failing
        // before any request.
        Assert.True(_server.Requests > 0);
        Assert.Contains(RefusingLicenseServer.Detail, page._message.Text);
        // The refusal stores no licence entry and unlocks no feature.
        Assert.Empty(service.Entries);
        Assert.False(service.Features.CanView);
        // The key stays in the box and the button is enabled again, so the user can correct it and
        // retry.
        Assert.Equal("UVP-1234-5678", page._key.Text);
        Assert.Equal(service.StatusLabel(false), page._status.Text);
        Assert.True(page._activate.IsEnabled);
    }
}
