/*
 * The list of the files inside a merged .uwvz: each with its first line, marked when it is open
 * in a tab of its own. Double-click (or Open in tab) asks to open the file in a tab; Go to shows
 * its first line inside the merged tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Views;

public sealed class FileListPopup : Window
{
    private readonly MergedSourceMap _map;
    private readonly Func<int, bool> _isOpen;
    private readonly ListBox _list = new();
    private readonly bool _ja;

    /// <param name="pick">Called with the file index and whether it opens in a tab (false: go to it in the merged tab).</param>
    public FileListPopup(MergedSourceMap map, Func<int, bool> isOpen, Func<int, bool, Task> pick, bool ja)
    {
        _map = map;
        _isOpen = isOpen;
        _ja = ja;
        Title = ja ? "結合されたファイル" : "Merged files";
        Width = 480;
        Height = 420;
        var openTab = new Button { Content = ja ? "タブで開く" : "Open in tab" };
        var go = new Button { Content = ja ? "この位置へ" : "Go to" };
        openTab.Click += async (_, _) => { if (_list.SelectedIndex >= 0) await pick(_list.SelectedIndex, true); };
        go.Click += async (_, _) => { if (_list.SelectedIndex >= 0) await pick(_list.SelectedIndex, false); };
        _list.DoubleTapped += async (_, _) => { if (_list.SelectedIndex >= 0) await pick(_list.SelectedIndex, true); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0), Children = { openTab, go } };
        DockPanel.SetDock(buttons, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(10), Children = { buttons, _list } };
        Refresh();
    }

    /// <summary>Lists the files again (after a tab opened or closed).</summary>
    public void Refresh()
    {
        int sel = _list.SelectedIndex;
        var rows = new List<string>();
        for (int i = 0; i < _map.Count; i++)
        {
            string mark = _isOpen(i) ? (_ja ? "  [タブ]" : "  [tab]") : "";
            rows.Add($"{i + 1}. {_map.Names[i]}  ({(_ja ? "行" : "line")} {_map.FirstLineOf(i) + 1:N0}){mark}");
        }
        _list.ItemsSource = rows;
        _list.SelectedIndex = Math.Min(sel, rows.Count - 1);
    }
}
