/*
 * Builds the whole settings page in the constructor and then drives it through three flows.
 * RefreshAsync reads each AI tool's state and updates the check boxes. RunAsync sets up or removes
 * the checked tools one at a time, off the UI thread. The folder buttons rewrite the stored
 * allowed-folder list and reload it. The _running flag, set through SetBusy, is shared by these
 * flows: it blocks a second refresh, and UpdateEnabled uses it to grey out the buttons while work
 * is in flight. Append posts log lines to the UI thread, so background work can report safely.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SolneRel.Pro.App.Services;
using SolneRel.Services;

namespace SolneRel.Pro.App.Views;

// Registers the MCP server and its skill with AI tools, and keeps the list of folders the server may read.
// UI on this page is text-only: never icons or symbols.
public sealed class McpSetupPanel : UserControl
{
    /// <summary>
    /// Only Header uses this font, so section titles can differ from the body font.
    /// </summary>
    private static readonly FontFamily HeaderFont = AppFonts.Ja;

    private readonly AiToolSetup _setup;
    /// <summary>
    /// Every string is passed in both languages, Japanese first. RunAsync also uses it to learn the
    /// current language, by seeing whether T("ja", "en") returns "en".
    /// </summary>
    private readonly Func<string, string, string> T; // (Japanese, English) → current language

    // Note appended to the allowed-folder tooltips.
    private readonly string _noFolderNote;

    /// <summary>
    /// Both maps are filled once in the constructor for every tool in AllTools. RefreshAsync and
    /// RunAsync index them directly, so StatusAsync must only report tools from that list.
    /// </summary>
    internal readonly Dictionary<AiTool, CheckBox> _checks = new();
    internal readonly Dictionary<AiTool, TextBlock> _states = new();

    /// <summary>
    /// Multiple selection lets DropFolders remove several folders at once. LoadFolders replaces
    /// ItemsSource whenever the stored list changes.
    /// </summary>
    internal readonly ListBox _folders = new() { SelectionMode = SelectionMode.Multiple, MinHeight = 76, MaxHeight = 110 };
    internal readonly Button _install = new(), _remove = new(), _refresh = new(), _add = new(), _drop = new(), _manual = new();
    /// <summary>
    /// Append only ever adds lines to the log, and RunAsync clears it at the start of each run.
    /// </summary>
    internal readonly TextBox _log = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 140, FontFamily = Mono, FontSize = 12 };
    private readonly TextBlock _busy = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };
    internal readonly TextBlock _desktopNote = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 };

    /// <summary>
    /// This is true while RefreshAsync or RunAsync is working, through SetBusy. UpdateEnabled reads
    /// it to disable the buttons, and RefreshAsync reads it to skip a refresh that would overlap.
    /// </summary>
    private bool _running;

    public McpSetupPanel(AiToolSetup setup, Func<string, string, string> t, string appName, string noFolderNote)
    {
        _setup = setup;
        T = t;
        _noFolderNote = noFolderNote;

        // The command name is shown in the intro, its tooltip and the folder tooltip.
        var commandName = setup.CommandName;

        FontSize = 14;
        var textBrush = TextBrush;
        // The foreground is overridden only when the theme supplies a text brush, so the inherited
        // colour stays otherwise.
        if (textBrush != null) Foreground = textBrush;
        // Buttons, list rows and check boxes all use the one UI size, so the page reads as a single dialog rather than a stack of controls.
        Styles.Add(UniformStyles());

        var intro = Body(T($"AI ツールに {appName} の MCP サーバー（{commandName}）とスキルを設定します。", $"Set up {appName}'s MCP server ({commandName}) and skill in your AI tools."));
        ToolTip.SetTip(intro, T($"「{commandName} を使う」スキルも入ります。どのフォルダで AI ツールを開いても使えるようになります（AI ツールを起動し直すと効きます）。", $"A skill telling the AI to use {commandName} is added too. It works in any folder you open in the AI tool (restart the AI tool to apply)."));

        // The middle column and the 6-high rows are spacers. Tools go into columns 0 and 2 and
        // rows 0, 2 and 4, which gives room for six tools in two columns.
        var grid = new Grid
        {
            ColumnDefinitions = new("*,12,*"),
            RowDefinitions = new("Auto,6,Auto,6,Auto"),
        };
        var i = 0;
        foreach (var tool in AiToolSetup.AllTools)
        {
            var check = new CheckBox { Content = Label(tool) };
            var state = new TextBlock { FontSize = 12, Opacity = 0.75, Margin = new(28, -4, 0, 0) };
            // Any box change re-runs UpdateEnabled, so Set up and Remove follow the current
            // selection.
            check.IsCheckedChanged += OnCheckChanged;
            // The arms are tried in order: the two named tools get their own text first, and only
            // then are tools without a skill caught by the HasSkill arm.
            var toolTip = tool switch
            {
                AiTool.VsCode => T($"{AiToolSetup.DisplayName(tool)} に設定する・解除する（チェックしたものに［設定］［解除］が効く）。mcp.json にコメントがあると、書き換えたときに消えて書式も整え直されます（元の物は控え mcp.json.bak-… に残ります）", $"Set up or remove for {AiToolSetup.DisplayName(tool)} (Set up / Remove act on the checked tools). Comments in mcp.json are lost and the file is reformatted when it is rewritten (the original is kept as mcp.json.bak-…)"),
                // Claude covers Claude Code and the desktop app's Code tab. Claude Desktop is the chat and has no skill.
                AiTool.Claude => T("Claude Code と、Claude デスクトップアプリの Code タブに設定する・解除する（どちらも ~/.claude.json を読む）。claude コマンドがあればプラグイン（MCP ＋スキル）で入れ、無ければ ~/.claude.json に MCP を直接書いてスキルを ~/.claude/skills に置きます（元の物は控え .claude.json.bak-… に残ります）", "Set up or remove for Claude Code and the Code tab of the Claude desktop app (both read ~/.claude.json). With the claude command it installs the plugin (MCP + skill); without it, it writes the MCP server into ~/.claude.json and puts the skill in ~/.claude/skills (the original is kept as .claude.json.bak-…)"),
                _ when !AiToolSetup.HasSkill(tool) => T("Claude デスクトップアプリのチャット用の設定ファイル claude_desktop_config.json に MCP サーバーを書く・外す（スキルは入りません。Code タブはこちらではなく「Claude Code」の方で設定します。アプリを終了して起動し直すと効きます）", "Add or remove the MCP server in the Claude desktop app's chat config claude_desktop_config.json (no skill is added; the Code tab is set up with \"Claude Code\" instead; quit and restart the app to apply)"),
                _ => T($"{AiToolSetup.DisplayName(tool)} に設定する・解除する（チェックしたものに［設定］［解除］が効く）", $"Set up or remove for {AiToolSetup.DisplayName(tool)} (Set up / Remove act on the checked tools)"),
            };
            ToolTip.SetTip(check, toolTip);
            var cell = new StackPanel { Children = { check, state } };
            // i % 2 * 2 picks column 0 or 2 and i / 2 * 2 picks row 0, 2 or 4. For example, i = 3
            // lands in column 2, row 2.
            Grid.SetColumn(cell, i % 2 * 2);
            Grid.SetRow(cell, i / 2 * 2);
            grid.Children.Add(cell);
            _checks[tool] = check;
            _states[tool] = state;
            i++;
        }

        _install.Content = T("設定", "Set up");
        _remove.Content = T("解除", "Remove");
        _refresh.Content = T("状態を確かめる", "Check status");
        ToolTip.SetTip(_install, T("チェックした AI ツールに MCP サーバーとスキルを設定する（AI ツールを起動し直すと効きます）", "Set up the MCP server and skill in the checked AI tools (restart them to apply)"));
        ToolTip.SetTip(_remove, T("チェックした AI ツールから外す（AI ツールを起動し直すと外れます）", "Remove from the checked AI tools (restart them to finish)"));
        ToolTip.SetTip(_refresh, T("各 AI ツールに設定してあるかを確かめ直す", "Check again whether each AI tool is set up"));
        // These handlers are async void lambdas. RunAsync and RefreshAsync catch their own
        // failures, so errors end up in the log rather than escaping the event.
        _install.Click += async (_, _) => await RunAsync(install: true);
        _remove.Click += async (_, _) => await RunAsync(install: false);
        _refresh.Click += async (_, _) => await RefreshAsync();

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _install, _remove, _refresh, _busy } };

        _desktopNote.Text = T("Claude デスクトップの Code タブは「Claude Code」、チャットは「Claude Desktop（チャット）」で設定します（チャットにはスキルは入りません）。先に許可フォルダを足してください。どの AI ツールも、起動し直すと効きます。", "The Code tab of the Claude desktop app is set up with \"Claude Code\"; its chat with \"Claude Desktop (Chat)\" (no skill for the chat). Add allowed folders first. Restart each AI tool to apply.");

        _add.Content = T("追加…", "Add…");
        _drop.Content = T("外す", "Remove");
        // The header and the list share one tooltip, and the caller's note is appended after the
        // translated sentence.
        var foldersToolTip = $"{T($"{commandName} が読んでよいフォルダ（全ツール共通・複数可）。この外のファイルは扱いません。", $"Folders {commandName} may read (shared by all tools; several allowed). Files outside them are not used.")} {_noFolderNote}";
        ToolTip.SetTip(_add, T("読んでよいフォルダを足す（AI ツールで MCP を起動し直すと効きます）", "Add folders it may read (restart MCP in the AI tool to apply)"));
        ToolTip.SetTip(_drop, T("一覧で選んだフォルダを外す", "Remove the selected folders"));
        ToolTip.SetTip(_folders, foldersToolTip);
        _add.Click += async (_, _) => await AddFoldersAsync();
        _drop.Click += (_, _) => DropFolders();
        // Remove follows the selection through UpdateEnabled, which also keeps it off while work is
        // running.
        _folders.SelectionChanged += (_, _) => UpdateEnabled();
        var addRow = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, Children = { _add, _drop } };
        // DockPanel fills the remaining space with its last child, so the list takes the width
        // left beside the right-docked buttons.
        var foldersRow = new DockPanel { Children = { addRow, _folders } };
        DockPanel.SetDock(addRow, Dock.Right);
        addRow.Margin = new(8, 0, 0, 0);
        var foldersHeader = Header(T("許可フォルダ", "Allowed folders"));
        ToolTip.SetTip(foldersHeader, foldersToolTip);

        _manual.Content = T("手で設定する（設定を写す）…", "Set Up by Hand (Copy Config)…");
        ToolTip.SetTip(_manual, T("上に無い AI ツール（Cursor など）では、設定ファイルに貼る文をここで作って写せます（スキルは入りません）。", "For AI tools not listed above (such as Cursor), make the text to paste into the tool's config file here (no skill is added)."));
        _manual.Click += (_, _) => OpenManual(appName);

        var panel = new StackPanel
        {
            Margin = new(4, 8, 10, 4),
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                intro,
                Header(T("設定先", "AI tools")),
                grid,
                _desktopNote,
                actions,
                foldersHeader,
                foldersRow,
                _manual,
                Header(T("結果", "Output")),
            },
        };
        // This runs before _log is added, so the last child is the Output header, which receives
        // the tooltip naming where files and the folder list are stored.
        ToolTip.SetTip(panel.Children[panel.Children.Count - 1], T($"入れる物は {_setup.DataDir} に置き、許可フォルダは {_setup.AllowFile} に書きます。", $"Files go to {_setup.DataDir}; allowed folders are saved in {_setup.AllowFile}."));
        panel.Children.Add(_log);
        Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = panel };

        // The folder list is loaded before the first UpdateEnabled so the Remove button starts in
        // the right state, and the tool states load later, on attach.
        LoadFolders();
        UpdateEnabled();
        // Runs when the page is shown, and again whenever Check status is pressed.
        AttachedToVisualTree += async (_, _) => await RefreshAsync();
    }

    // Buttons, tabs and check boxes use one size, so the page reads as one dialog rather than a stack of different controls.
    internal static Styles UniformStyles()
    {
        // Both this page and the dialog windows from ShowErrorAsync add these styles, so the
        // pop-ups match the page.
        var styles = new Styles();
        // The minimum width and height keep short labels such as OK the same size as longer ones.
        styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(Layoutable.MinHeightProperty, 32.0),
                new Setter(Layoutable.MinWidthProperty, 64.0),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            },
        });
        styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            },
        });
        return styles;
    }

    /// <summary>
    /// Section titles get extra top space to separate the groups in the stacked panel.
    /// </summary>
    private static TextBlock Header(string text) => new() { Text = text, FontWeight = FontWeight.Bold, FontSize = 14, FontFamily = HeaderFont, Margin = new(0, 6, 0, 0) };
    private static TextBlock Body(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 };

    /// <summary>
    /// Paths and command text in the log use this monospaced family.
    /// </summary>
    internal static FontFamily Mono => AppFonts.Mono; // mono UI for command / path strings

    internal static IBrush TextBrush => ThemeColors.Text;

    internal static void Warn(TextBlock t) =>
        t.Foreground = ThemeColors.Get("Uv_9A6B18", new SolidColorBrush(Color.Parse("#9A6B18"), 1));

    // Claude also covers the desktop app's Code tab; Claude Desktop is the desktop app's chat.
    internal string Label(AiTool tool) => tool switch
    {
        AiTool.Claude => T("Claude Code（Code タブも）", "Claude Code (incl. Code tab)"),
        AiTool.ClaudeDesktop => T("Claude Desktop（チャット）", "Claude Desktop (Chat)"),
        _ => AiToolSetup.DisplayName(tool),
    };

    // Status as text, to match this page's text-only style.
    private string StateText(AiToolState s) => s switch
    {
        AiToolState.Installed => T("設定済み", "Set up"),
        AiToolState.HandRegistered => T("手で登録した物があります（書き換えません）", "Registered by hand (left as is)"),
        AiToolState.Unreadable => T("設定ファイルが読めません（書き換えません）", "Config file cannot be read (left as is)"),
        AiToolState.Available => T("未設定", "Not set up"),
        AiToolState.Missing => T("この PC に見つかりません", "Not found on this PC"),
        _ => "",
    };

    /// <summary>
    /// The state of every action button is decided here from the support flag, _running, the check
    /// boxes and the folder selection. It is called after every change to any of them.
    /// </summary>
    private void UpdateEnabled()
    {
        // The folder buttons below ignore IsSupported, because the allowed-folder list can be
        // edited even where tool setup is not supported.
        var any = AiToolSetup.IsSupported && !_running;
        // Setting up or removing acts only on the apps the user asked for, so both stay off until at least one box is checked.
        var anySelected = _checks.Values.Any(c => c.IsChecked == true && c.IsEnabled);
        // A box that is checked but disabled, as for a missing tool, does not count. For example,
        // if only a missing tool is checked, Set up stays off.
        _install.IsEnabled = any && anySelected;
        _remove.IsEnabled = any && anySelected;
        _refresh.IsEnabled = any;
        _add.IsEnabled = !_running;
        _drop.IsEnabled = !_running && _folders.SelectedItems?.Count > 0;
    }

    private void OnCheckChanged(object? sender, RoutedEventArgs e) => UpdateEnabled();

    /// <summary>
    /// The call returns at once while _running is true, so RunAsync must call it only after
    /// SetBusy(false) has cleared the flag.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!AiToolSetup.IsSupported || _running) return;
        SetBusy(true, T("確かめています…", "Checking…"));
        try
        {
            // StatusAsync runs on the thread pool, and the await resumes on the UI thread, which
            // is why the loop can touch controls directly.
            var states = await Task.Run(() => _setup.StatusAsync());
            foreach (var (tool, s) in states)
            {
                _states[tool].Text = StateText(s);
                // A missing app cannot be chosen; any other app is checked the first time only.
                var check = _checks[tool];
                // A missing tool is disabled and unchecked every time, so it can never become a
                // target.
                check.IsEnabled = s != AiToolState.Missing;
                if (s == AiToolState.Missing) check.IsChecked = false;
                else if (check.Tag == null) { check.IsChecked = true; check.Tag = "init"; } // default to everything once, without revisiting the user's later choice
            }
        }
        catch (Exception e) { Append(T("状態を確かめられませんでした: ", "Could not check status: ") + e.Message); }
        finally { SetBusy(false, ""); }
    }

    /// <summary>
    /// Setup refuses to start without an allowed folder. Otherwise it runs each target in turn,
    /// logs each result, shows one dialog that lists the failures, and then rechecks the status.
    /// </summary>
    private async Task RunAsync(bool install)
    {
        // Targets need to be both checked and enabled, which matches the rule UpdateEnabled uses
        // for the buttons.
        var targets = AiToolSetup.AllTools.Where(t => _checks[t].IsChecked == true && _checks[t].IsEnabled).ToList();
        if (targets.Count == 0) return;
        _log.Text = "";

        // Setting up needs at least one allowed folder, so nothing is written until the list has one.
        if (install && _setup.AllowedMissing())
        {
            // The Japanese text comes from AllowedMissingMessage, and the English text is built
            // here with the allow-file path.
            var message = T(_setup.AllowedMissingMessage, "An allowed-folder list is required. Add MCP allowed folders first (no folder in " + _setup.AllowFile + "). Nothing was written to any AI tool.");
            Append(T("設定できません: ", "Not set up: ") + message);
            var makeList = await ShowErrorAsync(T("設定できません", "Cannot Set Up"), message, T("許可フォルダを足す…", "Add Folders…"));
            // The list is brought into view whichever button closed the dialog, and the folder
            // picker opens only when the extra action was chosen.
            GoToFolders();
            if (makeList) await AddFoldersAsync();
            return;
        }

        SetBusy(true, install ? T("設定しています…", "Setting up…") : T("解除しています…", "Removing…"));
        // Each failure keeps only one short line for the closing dialog, and the full detail goes
        // to the log.
        var failed = new List<string>();
        try
        {
            foreach (var tool in targets)
            {
                // The language flag is set before each call, so the tool's detail text comes back
                // in the language currently shown.
                _setup.English = T("ja", "en") == "en";
                // Tools run strictly one after another. An exception skips the remaining tools and
                // goes to the catch below, while an ok of false only records the failure and goes
                // on.
                var (ok, detail) = await Task.Run(() => install ? _setup.InstallAsync(tool) : _setup.RemoveAsync(tool));
                Append($"[{Label(tool)}] " + (ok ? "OK" : T("失敗", "Failed")));
                if (detail.Length > 0) Append(detail);
                // The first line with non-blank text is kept untrimmed. For example, detail "\n
                // error: x\nmore" gives "・Label:   error: x", and a blank detail falls back to the
                // "Failed" text.
                if (!ok) failed.Add("・" + Label(tool) + ": " + (detail.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? T("失敗", "Failed")));
            }
            Append(install ? T("AI ツールを起動し直すと効きます。", "Restart the AI tool to apply.") : T("AI ツールを起動し直すと外れます。", "Restart the AI tool to finish removing."));
            // The desktop app on Windows keeps running in the notification area when its window is closed,
            // so closing the window is not enough: the app has to be quit from there and started again.
            if (OperatingSystem.IsWindows() && targets.Any(t => t is AiTool.Claude or AiTool.ClaudeDesktop))
                Append(T("Claude デスクトップは、窓を閉じても通知領域（画面右下）に残って動き続けます。通知領域の Claude のアイコンを右クリックして［終了］を選び、スタートから起動し直してください。Code タブは新しいセッションを始めると読みます。", "The Claude desktop app keeps running in the notification area after you close its window. Right-click the Claude icon in the notification area, choose Quit, and start it again. In the Code tab, start a new session."));
        }
        catch (Exception e) { Append(T("失敗しました: ", "Failed: ") + e.Message); failed.Add("・" + e.Message); }
        finally { SetBusy(false, ""); }

        // Say what happened as well as writing it to the log, because nothing tells the user anything went wrong otherwise.
        if (failed.Count > 0)
            await ShowErrorAsync(install ? T("設定できませんでした", "Could Not Set Up") : T("解除できませんでした", "Could Not Remove"), (install ? T("次の AI ツールに設定できませんでした。", "These AI tools could not be set up.") : T("次の AI ツールから解除できませんでした。", "These AI tools could not be removed from.")) + "\n\n" + string.Join("\n", failed) + "\n\n" + T("詳しくは「結果」の欄を見てください。", "See Output for details."), null);
        // This runs after the finally has cleared _running, so the refresh is not skipped and the
        // states show the result of the run.
        await RefreshAsync();
    }

    // Brings the allowed-folder list into view and focuses it, so the user is taken to the right place after being told to add folders.
    private void GoToFolders()
    {
        // The list is scrolled into view first, so the focus lands on a visible control.
        _folders.BringIntoView();
        _folders.Focus();
    }

    // A window with a button in place of a message box, because Avalonia has no message box.
    // Returns true when the extra action was chosen. The window closes with OK, too, so a user who just reads it carries on untouched.
    private async Task<bool> ShowErrorAsync(string title, string message, string? action)
    {
        // Without an owning window no dialog is shown and false is returned, so callers only have
        // the log to report through.
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;

        // The click handler sets this before closing, and it is read after the awaited ShowDialog
        // returns.
        var acted = false;
        var win = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // OK always answers Escape. It answers Enter only when there is no extra action, which
        // otherwise takes Enter itself.
        var ok = new Button { Content = "OK", IsCancel = true, IsDefault = action == null, MinWidth = 80 };
        ok.Click += (_, _) => win.Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok } };
        if (action != null)
        {
            var primary = new Button { Content = action, IsDefault = true };
            primary.Click += (_, _) => { acted = true; win.Close(); };
            // Inserting at index 0 puts the action to the left of OK in the right-aligned row.
            buttons.Children.Insert(0, primary);
        }

        // A selectable block lets the user copy the error text.
        var text = new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        var textBrush = TextBrush;
        if (textBrush != null) text.Foreground = textBrush;

        win.Content = new StackPanel { Margin = new(18), Spacing = 16, Children = { text, buttons } };
        win.Styles.Add(UniformStyles());
        // ShowDialog completes when the window closes, so acted holds the final choice.
        await win.ShowDialog(owner);
        return acted;
    }

    private void SetBusy(bool busy, string text)
    {
        // The flag and the label change together, and UpdateEnabled runs at once, so the buttons
        // always match the busy state.
        _running = busy;
        _busy.Text = text;
        UpdateEnabled();
    }

    /// <summary>
    /// Posting keeps log updates on the UI thread from any caller. Posted lines are queued, so they
    /// appear in the order Append was called.
    /// </summary>
    private void Append(string line) => Dispatcher.UIThread.Post(() =>
    {
        // Lines are joined with a newline, and the empty first line is not added.
        _log.Text = string.IsNullOrEmpty(_log.Text) ? line : _log.Text + "\n" + line;
    });

    private void LoadFolders()
    {
        // A read failure leaves the previous items in place and only writes to the log.
        try { _folders.ItemsSource = _setup.LoadAllowed(); }
        catch (Exception e) { Append(T("許可フォルダを読めませんでした: ", "Could not read allowed folders: ") + e.Message); }
    }

    // Adds folders to the saved list. Nothing happens instantly, so each AI app must restart its MCP for the change to take effect.
    private async Task AddFoldersAsync()
    {
        // The folder picker needs a top-level with a storage provider, so a detached panel does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = true, Title = T("読んでよいフォルダを選ぶ", "Choose folders it may read") });
        // Picks without a local path are dropped, and trailing separators are trimmed except on a
        // root: "C:\" and "/" stay as they are ("C:" alone would mean the current folder on C:).
        var paths = picked.Select(p => p.TryGetLocalPath()).OfType<string>()
                          .Select(p => Path.TrimEndingDirectorySeparator(p)).Where(p => p.Length > 0).ToList();
        if (paths.Count == 0) return;
        // The new paths are added to the list read again from storage rather than to the list on
        // screen, so the saved state is what gets extended. A list that can't be read is logged.
        try { SaveFolders(_setup.LoadAllowed().Concat(paths)); }
        catch (Exception e) { Append(T("許可フォルダを読めませんでした: ", "Could not read allowed folders: ") + e.Message); return; }
        Append(T("許可フォルダを足しました（AI ツールで MCP を起動し直すと効きます）: ", "Added allowed folders (restart MCP in the AI tool to apply): ") + string.Join(", ", paths));
    }

    private void DropFolders()
    {
        // Matching is by exact string against the stored entries, and a null selection gives an
        // empty set, which makes the method return early.
        var drop = _folders.SelectedItems?.OfType<string>().ToHashSet() ?? new HashSet<string>();
        if (drop.Count == 0) return;
        // Every stored entry equal to a selected path is removed from the freshly loaded list
        // before it is saved. A list that can't be read is logged.
        try { SaveFolders(_setup.LoadAllowed().Where(f => !drop.Contains(f))); }
        catch (Exception e) { Append(T("許可フォルダを読めませんでした: ", "Could not read allowed folders: ") + e.Message); return; }
        Append(T("許可フォルダを外しました: ", "Removed allowed folders: ") + string.Join(", ", drop));
    }

    private void SaveFolders(IEnumerable<string> folders)
    {
        // The list reloads only after a successful save. If the save fails, the screen keeps its
        // old items and the log shows the error.
        try { _setup.SaveAllowed(folders); LoadFolders(); }
        catch (Exception e) { Append(T("許可フォルダを書けませんでした: ", "Could not save allowed folders: ") + e.Message); }
    }

    // The same steps again, for tools this panel does not list (Cursor and the like).
    private void OpenManual(string appName)
    {
        // The manual window gets a snapshot of the folders taken when it opens, and later edits on
        // this page do not reach it.
        List<string> folders;
        try { folders = _setup.LoadAllowed(); }
        catch { folders = new(); } // folders could not be read: start with none

        var win = new McpManualWindow(_setup.CommandName, appName, folders, T);
        // ShowDialog is not awaited, so this method returns at once. Without an owner window the
        // manual window opens modeless.
        if (TopLevel.GetTopLevel(this) is Window owner) win.ShowDialog(owner);
        else win.Show();
    }
}
