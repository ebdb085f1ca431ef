/*
 * The main window: a menu whose items call the ProApp hooks that the main view sets (Settings opens
 * the settings window; Ctrl+O opens as File > Open does), and the main view (ProMainView over a
 * MainViewModel) below it. Closing asks the view to settle edited tabs first and saves the session.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public sealed class MainWindow : Window
{
    private bool _closeConfirmed;

    public MainWindow()
    {
        Title = "UwVGrep";
        Width = 1200;
        Height = 800;
        bool ja = Program.Japanese;
        string T(string jaText, string en) => ja ? jaText : en;

        var menu = new Menu();
        menu.Items.Add(Top(T("ファイル", "_File"),
            Item(T("開く...", "_Open..."), () => ProApp.RequestOpenFile?.Invoke(), new KeyGesture(Key.O, KeyModifiers.Control)),
            Item(T("名前を付けて保存...", "Save _As..."), () => ProApp.RequestSaveAs?.Invoke(), null, () => ProApp.CanSave?.Invoke() ?? false),
            Item(T("テキストに書き出す...", "_Export text..."), () => ProApp.RequestExportText?.Invoke(), null, () => ProApp.CanExportText?.Invoke() ?? false),
            Item(T("閉じる", "_Close"), () => ProApp.RequestCloseTab?.Invoke()),
            Item(T("すべて閉じる", "Close a_ll"), () => ProApp.RequestCloseAll?.Invoke())));
        menu.Items.Add(Top(T("編集", "_Edit"),
            Item(T("元に戻す", "_Undo"), () => ProApp.RequestUndo?.Invoke(), null, () => ProApp.CanUndo?.Invoke() ?? false),
            Item(T("やり直す", "_Redo"), () => ProApp.RequestRedo?.Invoke(), null, () => ProApp.CanRedo?.Invoke() ?? false)));
        menu.Items.Add(Top(T("ツール", "_Tools"),
            Item(T("コマンドライン", "_Command line"), () => ProApp.RequestCommandLine?.Invoke()),
            Item(T("設定...", "_Settings..."), () => SettingsWindow.Open(this, SettingsWindow.LicenseTab))));

        var root = new DockPanel();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);
        root.Children.Add(new ProMainView { DataContext = new MainViewModel(ProApp.Settings) });
        Content = root;
        Closing += OnClosing;
        // A menu item only shows its gesture: the key is bound here, seen before any control (as the view binds its keys).
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.O || !(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))) return;
            ProApp.RequestOpenFile?.Invoke();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    private static MenuItem Top(string header, params MenuItem[] items)
    {
        var top = new MenuItem { Header = header };
        foreach (var i in items) top.Items.Add(i);
        // Items whose action may not apply now are enabled as the menu opens.
        top.SubmenuOpened += (_, _) =>
        {
            foreach (var i in items) if (i.Tag is Func<bool> can) i.IsEnabled = can();
        };
        return top;
    }

    private static MenuItem Item(string header, Action run, KeyGesture? gesture = null, Func<bool>? can = null)
    {
        var item = new MenuItem { Header = header, InputGesture = gesture, Tag = can };
        item.Click += (_, _) => run();
        return item;
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeConfirmed || ProApp.RequestCloseEditors is not { } ask)
        {
            ProApp.RequestSaveSession?.Invoke();
            return;
        }
        e.Cancel = true;
        if (!await ask()) return;
        _closeConfirmed = true;
        Close();
    }
}
