/*
 * Registers the program's MCP server ("<program> mcp --allow-file <AllowFile>") and its "use uvg"
 * skill with the AI tools on this PC, and keeps the allowed-folder list that the server reads.
 * Each tool is another program: this class only reads and writes that tool's own config file under
 * the user's home (backing the file up before it rewrites it), and runs a tool's command only for
 * Claude, whose plugin it installs with the claude command when that command exists. An entry of
 * the same name that this class did not write (other arguments) is left as it is, and so is a
 * config file that cannot be read.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Mcp;

namespace SolneRel.Pro.App.Services;

/// <summary>AI ツールに MCP サーバーとスキルを設定・解除する。許可フォルダの一覧も持つ。</summary>
public sealed class AiToolSetup
{
    /// <summary>各ツールの設定に書くサーバー名（スキル名・プラグイン名も同じ）。</summary>
    public const string ServerName = "uvg";

    /// <summary>Claude のプラグインを載せるマーケットプレイスの名前（DataDir の中に作る）。</summary>
    private const string Marketplace = "uwvgrep";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The user's folder for application data (APPDATA, Application Support or ~/.config).</summary>
    private readonly string _appData;

    /// <param name="commandName">登録するコマンド（ふつうはこのプログラムの実行ファイルのフルパス）。</param>
    /// <param name="home">利用者のホーム。null ならこのユーザーのホーム。</param>
    public AiToolSetup(string commandName, string? home = null)
    {
        CommandName = commandName;
        Home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _appData = home == null && OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : OperatingSystem.IsWindows() ? Path.Combine(Home, "AppData", "Roaming")
            : OperatingSystem.IsMacOS() ? Path.Combine(Home, "Library", "Application Support")
            : Path.Combine(Home, ".config");
    }

    public static IReadOnlyList<AiTool> AllTools { get; } = [AiTool.Claude, AiTool.ClaudeDesktop, AiTool.Codex, AiTool.Gemini, AiTool.VsCode];

    /// <summary>ツールの設定ができる OS か（許可フォルダの編集はどこでもできる）。</summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    public static string DisplayName(AiTool tool) => tool switch
    {
        AiTool.Claude => "Claude Code",
        AiTool.ClaudeDesktop => "Claude Desktop",
        AiTool.Codex => "Codex",
        AiTool.Gemini => "Gemini CLI",
        AiTool.VsCode => "VS Code",
        _ => tool.ToString(),
    };

    /// <summary>スキルを入れるツールか（Claude デスクトップのチャットには入らない）。</summary>
    public static bool HasSkill(AiTool tool) => tool != AiTool.ClaudeDesktop;

    /// <summary>登録するコマンド。</summary>
    public string CommandName { get; }

    public string Home { get; }

    /// <summary>入れる物（スキルの元、Claude のプラグイン）の置き場。</summary>
    public string DataDir => Path.Combine(Home, ".config", "uwvgrep", "mcp");

    /// <summary>許可フォルダの一覧（uvg mcp --allow-file が読む）。</summary>
    public string AllowFile => Path.Combine(Home, ".config", "uwvgrep", "uvg-mcp-allow");

    /// <summary>結果の文（Detail）を英語で返すとき true。</summary>
    public bool English { get; set; }

    public string AllowedMissingMessage => $"許可フォルダの一覧が要ります。先に MCP の許可フォルダを足してください（{AllowFile} にフォルダがありません）。どの AI ツールにも書いていません。";

    private string T(string ja, string en) => English ? en : ja;

    /// <summary>The arguments every registration carries after the command ("mcp --allow-file AllowFile").</summary>
    private string[] ServerArgs => [UvgMcpServer.Command, McpAllowFile.Option, AllowFile];

    // ---------------------------------------------------------------- allowed folders

    /// <summary>uvg mcp が使えるフォルダが 1 つも無いとき true（uvg mcp と同じ読み方。今は無いフォルダは数えない）。</summary>
    public bool AllowedMissing() => McpAllowFile.Read(AllowFile).Count == 0;

    /// <summary>書いてあるフォルダ（今は無い物も。外せるように）。ファイルが無ければ空。</summary>
    public List<string> LoadAllowed()
    {
        var folders = new List<string>();
        if (!File.Exists(AllowFile)) return folders;
        foreach (var raw in File.ReadAllLines(AllowFile))
        {
            var line = raw.Trim();
            if (line.Length > 0 && !line.StartsWith('#') && !folders.Contains(line)) folders.Add(line);
        }
        return folders;
    }

    /// <summary>一覧を書き直す（1 行 1 フォルダ）。書けなければ例外。</summary>
    public void SaveAllowed(IEnumerable<string> folders)
    {
        var text = new StringBuilder();
        text.Append("# ").Append(T("uvg mcp が読んでよいフォルダ（1 行 1 フォルダ。UwVGrep の設定の「MCP」タブが書きます）", "Folders uvg mcp may read (one per line; written by the MCP tab of UwVGrep's settings)")).Append('\n');
        foreach (var f in folders.Select(f => f.Trim()).Where(f => f.Length > 0).Distinct()) text.Append(f).Append('\n');
        WriteFile(AllowFile, text.ToString());
    }

    // ---------------------------------------------------------------- status

    /// <summary>AllTools の各ツールの状態。</summary>
    public Task<IReadOnlyList<(AiTool Tool, AiToolState State)>> StatusAsync() =>
        Task.Run(() => (IReadOnlyList<(AiTool, AiToolState)>)AllTools.Select(t => (t, Status(t))).ToList());

    private AiToolState Status(AiTool tool)
    {
        if (!Present(tool)) return AiToolState.Missing;
        if (tool == AiTool.Codex) return CodexState(out _, out _);
        var state = JsonState(tool, out _);
        // With the claude command the registration is the plugin, which Claude Code records itself.
        if (tool == AiTool.Claude && state is AiToolState.Available && PluginInstalled()) return AiToolState.Installed;
        return state;
    }

    /// <summary>Whether the tool is on this PC: its command or its own config folder exists.</summary>
    private bool Present(AiTool tool) => tool switch
    {
        AiTool.Claude => FindCommand("claude") != null || Directory.Exists(Path.Combine(Home, ".claude")) || File.Exists(ClaudeJson),
        AiTool.ClaudeDesktop => Directory.Exists(Path.GetDirectoryName(ConfigPath(tool))),
        AiTool.Codex => FindCommand("codex") != null || Directory.Exists(Path.Combine(Home, ".codex")),
        AiTool.Gemini => FindCommand("gemini") != null || Directory.Exists(Path.Combine(Home, ".gemini")),
        AiTool.VsCode => FindCommand("code") != null || Directory.Exists(Path.GetDirectoryName(ConfigPath(tool))),
        _ => false,
    };

    private string ClaudeJson => Path.Combine(Home, ".claude.json");

    /// <summary>The config file each tool reads its MCP servers from.</summary>
    private string ConfigPath(AiTool tool) => tool switch
    {
        AiTool.Claude => ClaudeJson,
        AiTool.ClaudeDesktop => Path.Combine(_appData, "Claude", "claude_desktop_config.json"),
        AiTool.Codex => Path.Combine(Home, ".codex", "config.toml"),
        AiTool.Gemini => Path.Combine(Home, ".gemini", "settings.json"),
        _ => Path.Combine(_appData, "Code", "User", "mcp.json"),
    };

    /// <summary>VS Code keeps its servers under "servers"; the others under "mcpServers".</summary>
    private static string ServersKey(AiTool tool) => tool == AiTool.VsCode ? "servers" : "mcpServers";

    /// <summary>Where the tool reads personal skills from (a folder per skill with SKILL.md).</summary>
    private string SkillDir(AiTool tool) => tool switch
    {
        AiTool.Claude => Path.Combine(Home, ".claude", "skills", ServerName),
        AiTool.Codex => Path.Combine(Home, ".codex", "skills", ServerName),
        AiTool.Gemini => Path.Combine(Home, ".gemini", "skills", ServerName),
        _ => Path.Combine(Home, ".copilot", "skills", ServerName),
    };

    /// <summary>The entry this class writes for the tool.</summary>
    private JsonObject Entry(AiTool tool)
    {
        var entry = new JsonObject();
        if (tool is AiTool.Claude or AiTool.VsCode) entry["type"] = "stdio";
        entry["command"] = CommandName;
        entry["args"] = new JsonArray(ServerArgs.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());
        return entry;
    }

    /// <summary>Ours means it runs the server with our allow file; the command may be an older path.</summary>
    private bool IsOurs(IReadOnlyList<string>? args) => args != null && args.SequenceEqual(ServerArgs);

    /// <summary>
    /// Reads a JSON config: Unreadable when it cannot be parsed (root is null then), Installed when our
    /// entry with this command is there, Available when nothing or an older entry of ours is there, and
    /// HandRegistered when an entry of the same name runs something else.
    /// </summary>
    private AiToolState JsonState(AiTool tool, out JsonObject? root)
    {
        root = null;
        var path = ConfigPath(tool);
        if (!File.Exists(path)) { root = new JsonObject(); return AiToolState.Available; }
        try
        {
            var text = File.ReadAllText(path);
            root = text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text, documentOptions: Lenient) as JsonObject;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { root = null; }
        if (root == null || root[ServersKey(tool)] is { } s && s is not JsonObject) { root = null; return AiToolState.Unreadable; }
        if (root[ServersKey(tool)]?[ServerName] is not { } entry) return AiToolState.Available;
        var args = entry["args"] is JsonArray a && a.All(x => x is JsonValue v && v.TryGetValue<string>(out _)) ? a.Select(x => x!.GetValue<string>()).ToList() : null;
        if (!IsOurs(args)) return AiToolState.HandRegistered;
        return entry["command"] is JsonValue c && c.TryGetValue<string>(out var cmd) && cmd == CommandName ? AiToolState.Installed : AiToolState.Available;
    }

    /// <summary>
    /// Reads Codex's config.toml the same way. A [mcp_servers.uvg] table of ours gives Installed; the
    /// same name in any other form (dotted keys, inline table) is HandRegistered.
    /// </summary>
    private AiToolState CodexState(out string? text, out List<TomlDef>? defs)
    {
        text = null;
        defs = null;
        var path = ConfigPath(AiTool.Codex);
        if (!File.Exists(path)) { text = ""; defs = new(); return AiToolState.Available; }
        try
        {
            text = File.ReadAllText(path);
            defs = TomlView.Parse(text);
        }
        catch (Exception e) when (e is TomlFormatException or IOException or UnauthorizedAccessException) { text = null; return AiToolState.Unreadable; }
        var mine = defs.Where(d => d.Path.Count >= 2 && d.Path[0] == "mcp_servers" && d.Path[1] == ServerName).ToList();
        if (mine.Count == 0) return AiToolState.Available;
        if (!mine.Any(d => d.IsHeader && d.Path.Count == 2)) return AiToolState.HandRegistered;
        var args = TomlView.ReadStringArray(mine.FirstOrDefault(d => !d.IsHeader && d.Path.Count == 3 && d.Path[2] == "args")?.Value);
        if (!IsOurs(args)) return AiToolState.HandRegistered;
        var command = TomlView.ReadString(mine.FirstOrDefault(d => !d.IsHeader && d.Path.Count == 3 && d.Path[2] == "command")?.Value);
        return command == CommandName ? AiToolState.Installed : AiToolState.Available;
    }

    // ---------------------------------------------------------------- set up / remove

    /// <summary>ツールに設定する。Detail は何をしたか（複数行のことがある）。</summary>
    public Task<(bool Ok, string Detail)> InstallAsync(AiTool tool) => Task.Run(() => Apply(tool, install: true));

    /// <summary>ツールから外す。手で登録した物は外さない。</summary>
    public Task<(bool Ok, string Detail)> RemoveAsync(AiTool tool) => Task.Run(() => Apply(tool, install: false));

    private (bool Ok, string Detail) Apply(AiTool tool, bool install)
    {
        if (!Present(tool)) return (false, T($"{DisplayName(tool)} がこの PC に見つかりません", $"{DisplayName(tool)} was not found on this PC"));
        var log = new List<string>();
        try
        {
            bool ok;
            if (tool == AiTool.Claude && FindCommand("claude") is { } claude)
                ok = install ? InstallPlugin(claude, log) : RemovePlugin(claude, log);
            else
                ok = tool == AiTool.Codex ? EditCodex(install, log) : EditJson(tool, install, log);
            if (ok && HasSkill(tool) && !(tool == AiTool.Claude && install && FindCommand("claude") != null))
            {
                if (install) WriteSkill(SkillDir(tool), log);
                else RemoveSkill(SkillDir(tool), log);
            }
            return (ok, string.Join("\n", log));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A file that could not be written, or a claude command that could not be started.
            log.Add(T("できませんでした: ", "Failed: ") + e.Message);
            return (false, string.Join("\n", log));
        }
    }

    /// <summary>Adds or takes out our entry in a JSON config, backing the file up first.</summary>
    private bool EditJson(AiTool tool, bool install, List<string> log)
    {
        var path = ConfigPath(tool);
        var state = JsonState(tool, out var root);
        if (state == AiToolState.Unreadable)
        {
            log.Add(T($"{path} が読めないので、書き換えませんでした", $"{path} cannot be read, so it was left as is"));
            return false;
        }
        if (state == AiToolState.HandRegistered)
        {
            log.Add(T($"{path} に手で登録した「{ServerName}」があるので、書き換えませんでした", $"{path} has a \"{ServerName}\" entry made by hand, so it was left as is"));
            return false;
        }
        if (install ? state == AiToolState.Installed : root![ServersKey(tool)]?[ServerName] == null)
        {
            log.Add(install ? T($"{path} には設定済みです", $"Already set up in {path}") : T($"{path} には設定がありません", $"Not set up in {path}"));
            return true;
        }
        if (root![ServersKey(tool)] is not JsonObject servers) root[ServersKey(tool)] = servers = new JsonObject();
        if (install) servers[ServerName] = Entry(tool);
        else servers.Remove(ServerName);
        Rewrite(path, root.ToJsonString(Indented) + "\n", log);
        return true;
    }

    /// <summary>Adds or cuts our [mcp_servers.uvg] table in Codex's config.toml, keeping every other line.</summary>
    private bool EditCodex(bool install, List<string> log)
    {
        var path = ConfigPath(AiTool.Codex);
        var state = CodexState(out var text, out var defs);
        if (state is AiToolState.Unreadable or AiToolState.HandRegistered)
        {
            log.Add(state == AiToolState.Unreadable
                ? T($"{path} が読めないので、書き換えませんでした", $"{path} cannot be read, so it was left as is")
                : T($"{path} に手で登録した「{ServerName}」があるので、書き換えませんでした", $"{path} has a \"{ServerName}\" entry made by hand, so it was left as is"));
            return false;
        }
        var lines = text!.Replace("\r\n", "\n").Split('\n').ToList();
        // Our table runs from its header to the next header that is not one of its sub-tables.
        var header = defs!.FirstOrDefault(d => d.IsHeader && d.Path.Count == 2 && d.Path[0] == "mcp_servers" && d.Path[1] == ServerName);
        if (header == null && !install)
        {
            log.Add(T($"{path} には設定がありません", $"Not set up in {path}"));
            return true;
        }
        if (install && state == AiToolState.Installed)
        {
            log.Add(T($"{path} には設定済みです", $"Already set up in {path}"));
            return true;
        }
        if (header != null)
        {
            var next = defs!.FirstOrDefault(d => d.IsHeader && d.Line > header.Line && !(d.Path.Count > 2 && d.Path[0] == "mcp_servers" && d.Path[1] == ServerName));
            var end = next?.Line - 1 ?? lines.Count;
            // Keep the comment and blank lines that lead into the next table.
            while (end > header.Line && (lines[end - 1].Trim().Length == 0 || lines[end - 1].TrimStart().StartsWith('#'))) end--;
            lines.RemoveRange(header.Line - 1, end - header.Line + 1);
            // The blank line that set the table apart goes with it.
            var at = header.Line - 1;
            if (at > 0 && lines[at - 1].Trim().Length == 0 && (at >= lines.Count || lines[at].Trim().Length == 0)) lines.RemoveAt(at - 1);
        }
        if (install)
        {
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[mcp_servers.{ServerName}]");
            lines.Add("command = " + TomlView.Quote(CommandName));
            lines.Add("args = [" + string.Join(", ", ServerArgs.Select(TomlView.Quote)) + "]");
        }
        var joined = string.Join("\n", lines);
        Rewrite(path, joined.EndsWith('\n') || joined.Length == 0 ? joined : joined + "\n", log);
        return true;
    }

    /// <summary>Backs the file up as "name.bak-yyyyMMdd-HHmmss" (when it exists) and writes the new text.</summary>
    private void Rewrite(string path, string text, List<string> log)
    {
        if (File.Exists(path))
        {
            var backup = $"{path}.bak-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Copy(path, backup, overwrite: true);
            log.Add(T("控え: ", "Backup: ") + backup);
        }
        WriteFile(path, text);
        log.Add(T("書きました: ", "Wrote: ") + path);
    }

    /// <summary>Writes through a temporary file beside the target, so a failed write leaves the old file.</summary>
    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Environment.ProcessId;
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    // ---------------------------------------------------------------- skill

    /// <summary>The first line of the skill's body; RemoveSkill takes out only a folder whose SKILL.md has it.</summary>
    private const string SkillMark = "<!-- UwVGrep: uvg skill -->";

    private string SkillText() =>
        "---\n" +
        $"name: {ServerName}\n" +
        "description: " + T(
            "大きなログやテキストを調べる・数えるときに、UwVGrep の MCP ツール（uvg_sources・uvg_search・uvg_count・uvg_next）を使う。",
            "Use UwVGrep's MCP tools (uvg_sources, uvg_search, uvg_count, uvg_next) to search and count in large logs and text files.") + "\n" +
        "---\n" +
        SkillMark + "\n\n" +
        T("# uvg を使う\n\n" +
          "- ログや大きなテキストを探す・数えるときは、ファイルを丸ごと読まずに、MCP サーバー「uvg」のツールを使ってください。\n" +
          "- 最初に uvg_sources で、調べられる .uwvz（索引）と中のファイルを確かめます。\n" +
          "- 行を探す・範囲を取り出すのは uvg_search、値ごとの件数は uvg_count。件数は自分で数えず、ツールの値を使います。\n" +
          "- 続きがあるときは nextCursor を uvg_next に渡します。\n" +
          "- .uwvz が無いときは、利用者に UwVGrep の画面か `uvg convert ファイル` で作ってもらってください。\n",
          "# Use uvg\n\n" +
          "- To search or count in logs and other large text, use the tools of the MCP server \"uvg\" instead of reading whole files.\n" +
          "- Call uvg_sources first to see which .uwvz indexes and files can be searched.\n" +
          "- Use uvg_search to find lines or take out ranges and uvg_count for counts per value; use the tools' numbers rather than counting yourself.\n" +
          "- When a reply has nextCursor, pass it to uvg_next for the rest.\n" +
          "- When there is no .uwvz, ask the user to make one in UwVGrep's window or with `uvg convert FILE`.\n");

    private void WriteSkill(string dir, List<string> log)
    {
        WriteFile(Path.Combine(dir, "SKILL.md"), SkillText());
        log.Add(T("スキル: ", "Skill: ") + dir);
    }

    private void RemoveSkill(string dir, List<string> log)
    {
        var file = Path.Combine(dir, "SKILL.md");
        if (!File.Exists(file) || !File.ReadAllText(file).Contains(SkillMark)) return;
        Directory.Delete(dir, recursive: true);
        log.Add(T("スキルを外しました: ", "Removed the skill: ") + dir);
    }

    // ---------------------------------------------------------------- Claude plugin

    private string PluginId => $"{ServerName}@{Marketplace}";

    /// <summary>Claude Code lists installed plugins in ~/.claude/plugins/installed_plugins.json.</summary>
    private bool PluginInstalled()
    {
        var path = Path.Combine(Home, ".claude", "plugins", "installed_plugins.json");
        try { return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path), documentOptions: Lenient)?["plugins"] is JsonObject p && p.ContainsKey(PluginId); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes a one-plugin marketplace into DataDir (the MCP server and the skill) and has the claude
    /// command add it and install the plugin. An entry of ours written straight into ~/.claude.json
    /// earlier is then taken out, so the server is not registered twice.
    /// </summary>
    private bool InstallPlugin(string claude, List<string> log)
    {
        var root = Path.Combine(DataDir, "claude");
        var plugin = Path.Combine(root, ServerName);
        WriteFile(Path.Combine(root, ".claude-plugin", "marketplace.json"), new JsonObject
        {
            ["name"] = Marketplace,
            ["owner"] = new JsonObject { ["name"] = "UwVGrep" },
            ["plugins"] = new JsonArray(new JsonObject { ["name"] = ServerName, ["source"] = "./" + ServerName, ["description"] = "UwVGrep MCP server (uvg) and skill" }),
        }.ToJsonString(Indented));
        WriteFile(Path.Combine(plugin, ".claude-plugin", "plugin.json"), new JsonObject
        {
            ["name"] = ServerName,
            ["version"] = Program.Version,
            ["description"] = "UwVGrep MCP server (uvg) and skill",
        }.ToJsonString(Indented));
        var mcp = Entry(AiTool.ClaudeDesktop);
        WriteFile(Path.Combine(plugin, ".mcp.json"), new JsonObject { ["mcpServers"] = new JsonObject { [ServerName] = mcp } }.ToJsonString(Indented));
        WriteFile(Path.Combine(plugin, "skills", ServerName, "SKILL.md"), SkillText());
        log.Add(T("プラグイン: ", "Plugin: ") + plugin);

        // Adding a marketplace that is already known fails; updating it then picks up the new files.
        if (!Run(claude, log, "plugin", "marketplace", "add", root) && !Run(claude, log, "plugin", "marketplace", "update", Marketplace)) return false;
        if (!Run(claude, log, "plugin", "install", PluginId)) return false;
        if (JsonState(AiTool.Claude, out var direct) != AiToolState.HandRegistered && direct?["mcpServers"]?[ServerName] != null) EditJson(AiTool.Claude, install: false, log);
        RemoveSkill(SkillDir(AiTool.Claude), log);
        return true;
    }

    /// <summary>Uninstalls the plugin (when Claude Code lists it) and takes out a direct entry of ours.</summary>
    private bool RemovePlugin(string claude, List<string> log)
    {
        if (PluginInstalled())
        {
            if (!Run(claude, log, "plugin", "uninstall", PluginId)) return false;
            Run(claude, log, "plugin", "marketplace", "remove", Marketplace);
        }
        return EditJson(AiTool.Claude, install: false, log);
    }

    // ---------------------------------------------------------------- commands

    /// <summary>The full path of a command found on PATH (with PATHEXT on Windows), or null.</summary>
    private static string? FindCommand(string name)
    {
        var exts = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var ext in exts)
            {
                var path = Path.Combine(dir.Trim('"'), name + ext);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }

    /// <summary>Runs the command with its arguments (2 minutes at most), logs it and its output; true on exit code 0.</summary>
    private bool Run(string exe, List<string> log, params string[] args)
    {
        log.Add("> " + Path.GetFileNameWithoutExtension(exe) + " " + string.Join(" ", args));
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000))
        {
            p.Kill(entireProcessTree: true);
            log.Add(T("時間切れで止めました", "Stopped: it took too long"));
            return false;
        }
        var text = (output.Result + error.Result).Trim();
        if (text.Length > 0) log.Add(text);
        return p.ExitCode == 0;
    }
}
