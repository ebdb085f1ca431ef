/*
 * The settings window, opened from the main window's Settings menu item and from the licence status
 * button. It has the two tabs the program's texts send users to: "License" (LicensePage: state,
 * activation, removal, purchase links) and "MCP" (McpSetupPanel: registering `uvg mcp` with AI tools
 * and the allowed-folder list). One window is kept: opening it again brings it to the front on the
 * asked tab.
 */
using Avalonia.Controls;
using SolneRel.Pro.App.Services;

namespace SolneRel.Pro.App.Views;

/// <summary>設定（ライセンス・MCP）。</summary>
public sealed class SettingsWindow : Window
{
    public const int LicenseTab = 0;
    public const int McpTab = 1;

    private static SettingsWindow? s_open;

    internal readonly TabControl _tabs = new();

    public SettingsWindow(LicenseService license, AiToolSetup setup, Func<string, string, string> t)
    {
        Title = t("設定", "Settings");
        Width = 780;
        Height = 680;
        MinWidth = 520;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var noFolderNote = t("1 つも無いと、同梱のサンプルだけを調べられます。", "With none, only the bundled samples can be searched.");
        _tabs.Margin = new(8);
        _tabs.Items.Add(new TabItem { Header = t("ライセンス", "License"), Content = new LicensePage(license, t) });
        _tabs.Items.Add(new TabItem { Header = "MCP", Content = new McpSetupPanel(setup, t, "UwVGrep", noFolderNote) });
        Content = _tabs;
    }

    /// <summary>設定を開く（開いていれば前に出す）。tab は LicenseTab か McpTab。</summary>
    public static SettingsWindow Open(Window? owner, int tab)
    {
        if (s_open == null)
        {
            var ja = Program.Japanese;
            s_open = new SettingsWindow(ProApp.License, new AiToolSetup(CommandPath()) { English = !ja }, (jaText, en) => ja ? jaText : en);
            s_open.Closed += (_, _) => s_open = null;
            if (owner != null) s_open.Show(owner);
            else s_open.Show();
        }
        s_open._tabs.SelectedIndex = tab;
        s_open.Activate();
        return s_open;
    }

    /// <summary>
    /// The program file AI tools should start: this process, or, when it runs under the dotnet host,
    /// the program's own launcher beside its assembly.
    /// </summary>
    private static string CommandPath()
    {
        var process = Environment.ProcessPath ?? "";
        if (!string.Equals(Path.GetFileNameWithoutExtension(process), "dotnet", StringComparison.OrdinalIgnoreCase)) return process;
        var launcher = Path.Combine(AppContext.BaseDirectory, typeof(Program).Assembly.GetName().Name + (OperatingSystem.IsWindows() ? ".exe" : ""));
        return File.Exists(launcher) ? launcher : process;
    }
}
