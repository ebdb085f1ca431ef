/*
 * The "set up by hand" window of the MCP settings page: for AI tools the page does not list (Cursor
 * and others) it builds the text to paste into the tool's config file, in the form the tool reads
 * (an "mcpServers" JSON, VS Code's "servers" JSON, a TOML table, or one command line), with the
 * allowed folders given to the server as --allow. The user copies it with the Copy button. No file
 * is written and no skill is added.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Pro.App.Services;
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Views;

/// <summary>上に無い AI ツール向けに、設定ファイルへ貼る文を作って写させる窓。</summary>
public sealed class McpManualWindow : Window
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _command;
    private readonly List<string> _folders;
    private readonly Func<string, string, string> T;
    internal readonly ComboBox _format = new() { MinWidth = 280 };
    internal readonly TextBox _text = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 180, FontFamily = McpSetupPanel.Mono, FontSize = 12 };
    private readonly TextBlock _copied = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };

    public McpManualWindow(string commandName, string appName, List<string> folders, Func<string, string, string> t)
    {
        _command = commandName;
        _folders = folders;
        T = t;
        Title = T("MCP を手で設定する", "Set Up MCP by Hand");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontSize = 14;
        if (McpSetupPanel.TextBrush is { } brush) Foreground = brush;
        Styles.Add(McpSetupPanel.UniformStyles());

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = T($"AI ツールの設定ファイルに下の文を貼ると、{appName} の MCP サーバーを使えます（スキルは入りません。AI ツールを起動し直すと効きます）。",
                     $"Paste the text below into the AI tool's config file to use {appName}'s MCP server (no skill is added; restart the AI tool to apply)."),
        };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        if (_folders.Count == 0)
        {
            // Without a folder the server can only search the bundled samples.
            note.Text = T("許可フォルダがありません。先に「許可フォルダ」で足してから開き直してください（このままだと同梱のサンプルしか調べられません）。",
                          "There are no allowed folders. Add them under Allowed folders first and open this again (otherwise only the bundled samples can be searched).");
            McpSetupPanel.Warn(note);
        }
        else
        {
            note.Text = T("読んでよいフォルダ: ", "Folders it may read: ") + string.Join(", ", _folders);
            note.Opacity = 0.75;
        }

        _format.ItemsSource = new[]
        {
            T("mcpServers 形式（Cursor・Windsurf・Claude Desktop など）", "mcpServers JSON (Cursor, Windsurf, Claude Desktop, ...)"),
            T("VS Code 形式（mcp.json の servers）", "VS Code (servers in mcp.json)"),
            T("TOML 形式（Codex の config.toml）", "TOML (Codex config.toml)"),
            T("コマンドライン", "Command line"),
        };
        _format.SelectionChanged += (_, _) => _text.Text = Build(_format.SelectedIndex);
        _format.SelectedIndex = 0;

        var copy = new Button { Content = T("写す", "Copy") };
        ToolTip.SetTip(copy, T("上の文をクリップボードに写す", "Copy the text above to the clipboard"));
        copy.Click += async (_, _) =>
        {
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(_text.Text ?? "");
                _copied.Text = T("写しました", "Copied");
            }
        };
        var close = new Button { Content = T("閉じる", "Close"), IsCancel = true };
        close.Click += (_, _) => Close();
        var buttons = new DockPanel { Children = { _copied } };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copy, close } };
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Insert(0, right);

        var header = new TextBlock { Text = T("形式", "Format"), VerticalAlignment = VerticalAlignment.Center };
        Content = new StackPanel
        {
            Margin = new(18),
            Spacing = 10,
            Children =
            {
                intro,
                note,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { header, _format } },
                _text,
                buttons,
            },
        };
    }

    /// <summary>The arguments after the command: "mcp --allow folder…".</summary>
    private List<string> Args()
    {
        var args = new List<string> { "mcp" };
        if (_folders.Count > 0) { args.Add("--allow"); args.AddRange(_folders); }
        return args;
    }

    /// <summary>The text for the chosen format (0 mcpServers JSON, 1 VS Code, 2 TOML, 3 command line).</summary>
    internal string Build(int format)
    {
        var args = Args();
        JsonObject Entry(bool typed)
        {
            var e = new JsonObject();
            if (typed) e["type"] = "stdio";
            e["command"] = _command;
            e["args"] = new JsonArray(args.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());
            return e;
        }
        return format switch
        {
            1 => new JsonObject { ["servers"] = new JsonObject { [AiToolSetup.ServerName] = Entry(true) } }.ToJsonString(Indented),
            2 => $"[mcp_servers.{AiToolSetup.ServerName}]\ncommand = {TomlView.Quote(_command)}\nargs = [{string.Join(", ", args.Select(TomlView.Quote))}]",
            3 => string.Join(" ", new[] { _command }.Concat(args).Select(Shell)),
            _ => new JsonObject { ["mcpServers"] = new JsonObject { [AiToolSetup.ServerName] = Entry(false) } }.ToJsonString(Indented),
        };
    }

    /// <summary>Quotes a word for the shell when it has spaces or quotes in it.</summary>
    private static string Shell(string word) =>
        word.Length > 0 && !word.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'') ? word : "\"" + word.Replace("\"", "\\\"") + "\"";
}
