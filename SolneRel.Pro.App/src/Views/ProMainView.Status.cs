/*
 * The main view's status and small tools: the language helpers, the status bar (lines, position,
 * index progress, size), the encoding of the active tab, favourites, transient messages, bookmarks,
 * the jump dialog, keyboard shortcuts, the banner for a file changed on disk, the watch of a .uwvz's
 * original file, and the trace of edit operations to stderr.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Core;
using SolneRel.Editor.Core;
using SolneRel.Localization;
using SolneRel.Services;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private static Localizer L => Localizer.Instance;

    private static bool Ja => L.IsJapanese;

    private static string EditT(string ja, string en) => Ja ? ja : en;

    private static string N(long value) => value.ToString("N0", L.Culture);

    private Border? _banner;
    private TextBlock? _bannerText;
    private string? _transient;

    /// <summary>The status bar: lines, the caret's line, index progress, size; a transient message wins for a while.</summary>
    private void UpdateStatus()
    {
        if (_vm is null) return;
        var tab = _vm.ActiveTab;
        if (tab is null)
        {
            _vm.StatusText = _transient ?? "";
            _vm.IsIndexing = false;
            return;
        }
        var s = tab.Session;
        var loc = LineLocator.For(s);
        long? lines = s.Document.TotalLines ?? loc.KnownLineCount;
        long line = loc.LineOf(TextView.CaretOffset) + 1;
        var parts = new List<string>
        {
            lines is { } n ? EditT($"{N(n)} 行", $"{N(n)} lines") : EditT("行数を数えています", "counting lines"),
            EditT($"{N(line)} 行目", $"line {N(line)}"),
            SizeText(s.Source.Length),
        };
        _vm.IsIndexing = s.IsIndexing;
        if (s.IsIndexing) parts.Add(EditT($"索引 {s.IndexProgress:P0}", $"indexing {s.IndexProgress:P0}"));
        if (s.IsTailing) parts.Add(EditT("追従中", "following"));
        _vm.StatusText = _transient ?? string.Join("  |  ", parts);
    }

    private static string SizeText(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes:N0} B" : $"{v.ToString("0.0", L.Culture)} {units[u]}";
    }

    /// <summary>Shows a message in the status bar for five seconds.</summary>
    private void SetTransientStatus(string text)
    {
        _transient = text;
        _noticeTimer?.Stop();
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _noticeTimer.Tick += (_, _) => { _noticeTimer?.Stop(); _transient = null; UpdateStatus(); };
        _noticeTimer.Start();
        UpdateStatus();
    }

    /// <summary>The encoding the active tab is shown in, beside the status.</summary>
    private void UpdateEncodingInfo()
    {
        if (_vm is null) return;
        var s = _vm.ActiveTab?.Session;
        _vm.EncodingInfo = s is null ? "" : s.Document.Encoding.WebName.ToUpperInvariant() + (s.Decoding == TextDecoding.Auto ? EditT("（自動）", " (auto)") : "");
    }

    /// <summary>The user picked an encoding: the active tab is decoded again in it.</summary>
    private void OnEncodingChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressEncodingApply || _vm?.ActiveTab is not { } tab || _vm.SelectedEncoding is not { } option) return;
        // The session decodes again and starts its line index over, so the index is built anew.
        tab.Session.Decoding = option.Value;
        _ = IndexAsync(tab, inMemory: true);
        TextView.Refresh();
        ActiveFilterVm?.Rebuild();
        UpdateEncodingInfo();
        UpdateStatus();
    }

    private void UpdateFavoriteButton()
    {
        _suppressFavApply = true;
        var path = _vm?.ActiveTab?.FilePath;
        FavoriteToggle.IsEnabled = path is not null;
        FavoriteToggle.IsChecked = path is not null && ProApp.Settings.IsFavorite(path);
        _suppressFavApply = false;
    }

    private void ToggleFavorite()
    {
        if (_vm?.ActiveTab?.FilePath is not { } path) return;
        if (FavoriteToggle.IsChecked == true)
        {
            if (!ProApp.Settings.IsFavorite(path)) ProApp.Settings.FavoriteFiles.Add(path);
        }
        else ProApp.Settings.FavoriteFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        ProApp.Settings.Save();
        _vm.RefreshStartLists();
    }

    private void OnBookmarksChanged(object? sender, EventArgs e)
    {
        TextView.InvalidateVisual();
        Minimap.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>Adds a bookmark on the current line, or removes the one there.</summary>
    private void ToggleBookmarkHere()
    {
        if (_vm?.ActiveTab is not { } tab) return;
        if (tab.Session.Bookmarks.Count >= MaxRangeBookmarks && !tab.Session.Bookmarks.Contains(TextView.CurrentOffset))
        {
            SetTransientStatus(EditT($"しおりは {N(MaxRangeBookmarks)} 個までです", $"At most {N(MaxRangeBookmarks)} bookmarks"));
            return;
        }
        tab.Session.ToggleBookmark(TextView.CurrentOffset);
        TextView.Focus();
    }

    /// <summary>The jump dialog: a line number, or a position as "N%".</summary>
    private async void OnJumpClick(object? sender, RoutedEventArgs e)
    {
        if (_vm?.ActiveTab is not { } tab || TopLevel.GetTopLevel(this) is not Window owner) return;
        var loc = LineLocator.For(tab.Session);
        long? total = tab.Session.Document.TotalLines ?? loc.KnownLineCount;
        var box = new TextBox { Watermark = EditT("行番号 または 50%", "Line number or 50%"), MinWidth = 220 };
        var ok = new Button { Content = "OK", IsDefault = true };
        var cancel = new Button { Content = EditT("キャンセル", "Cancel"), IsCancel = true };
        var dialog = new Window
        {
            Title = EditT("移動", "Go to"),
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = total is { } t ? EditT($"1 - {N(t)} 行", $"Lines 1 - {N(t)}") : EditT("行番号", "Line number") },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        string? answer = null;
        ok.Click += (_, _) => { answer = box.Text; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Opened += (_, _) => box.Focus();
        await dialog.ShowDialog(owner);
        if (!JumpTo(answer)) { if (!string.IsNullOrWhiteSpace(answer)) SetTransientStatus(EditT("行番号を読めません", "Not a line number")); }
    }

    /// <summary>Goes to "N" (a 1-based line) or "N%"; false when the text is neither.</summary>
    internal bool JumpTo(string? text)
    {
        text = text?.Trim().Replace(",", "");
        if (string.IsNullOrEmpty(text)) return false;
        if (text.EndsWith('%') && double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
            TextView.JumpToPercent(pct);
        else if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var line) && line > 0)
            TextView.JumpToLine(line - 1);
        else return false;
        TextView.Focus();
        return true;
    }

    private void OnLanguageChanged()
    {
        ApplyLicenseGating();
        UpdateSearchInfo();
        UpdateStatus();
        UpdateEncodingInfo();
        UpdateLastOperation();
    }

    /// <summary>Ctrl+F search box, F3 / Shift+F3 next and previous hit, Esc clears, Ctrl+G jump, Ctrl+W close, F2 bookmarks.</summary>
    private void AttachShortcuts()
    {
        AddHandler(KeyDownEvent, (_, e) =>
        {
            bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                case Key.F when ctrl: SearchBox.Focus(); break;
                case Key.F3: GoToHit(!shift); break;
                case Key.Escape when SearchBox.IsKeyboardFocusWithin: ClearSearch(); TextView.Focus(); break;
                case Key.G when ctrl: OnJumpClick(this, new RoutedEventArgs()); break;
                case Key.W when ctrl: CloseActiveTab(); break;
                case Key.F2 when ctrl: ToggleBookmarkHere(); break;
                case Key.F2: GoToBookmark(!shift); break;
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>The banner above the text for a file changed on disk (or a failed save), with a reload button.</summary>
    private void AttachChangeBanner()
    {
        _bannerText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var reload = new Button { Padding = new Thickness(8, 2) };
        reload.Click += (_, _) => ReloadActive();
        var hide = new Button { Content = "×", Padding = new Thickness(6, 0) };
        hide.Click += (_, _) => HideBanner();
        var row = new DockPanel { Children = { hide, reload, _bannerText } };
        DockPanel.SetDock(hide, Dock.Right);
        DockPanel.SetDock(reload, Dock.Right);
        _banner = new Border { Background = new SolidColorBrush(Color.Parse("#FFF4D6")), Padding = new Thickness(8, 4), IsVisible = false, Child = row, Tag = reload };
        DockPanel.SetDock(_banner, Dock.Top);
        if (Content is DockPanel root) root.Children.Insert(2, _banner);
        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _bannerTimer.Tick += (_, _) =>
        {
            // The session notices a change on disk only when asked (or while tailing).
            _vm?.ActiveTab?.Session.CheckExternalChange();
            ApplyExternalChange(_vm?.ActiveTab);
        };
        _bannerTimer.Start();
    }

    /// <summary>Shows the banner when the tab's file changed on disk since it was opened.</summary>
    private void ApplyExternalChange(DocumentTabViewModel? tab)
    {
        if (_banner is null || _bannerText is null || _bannerIsSaveFailure) return;
        var change = tab?.Session.ExternalChange ?? FileChange.None;
        if (change == FileChange.None) { _banner.IsVisible = false; return; }
        _bannerText.Text = EditT($"{tab!.Title} はディスク上で変更されました（{change}）。", $"{tab!.Title} changed on disk ({change}).");
        if (_banner.Tag is Button reload) { reload.Content = EditT("開き直す", "Reload"); reload.IsVisible = true; }
        _banner.IsVisible = true;
    }

    /// <summary>Shows a save failure in the banner until it is closed.</summary>
    private void ShowSaveFailure(string message)
    {
        if (_banner is null || _bannerText is null) { SetTransientStatus(message); return; }
        _bannerIsSaveFailure = true;
        _bannerText.Text = message;
        if (_banner.Tag is Button reload) reload.IsVisible = false;
        _banner.IsVisible = true;
    }

    private void HideBanner()
    {
        _bannerIsSaveFailure = false;
        if (_banner is not null) _banner.IsVisible = false;
    }

    /// <summary>Closes the active tab's file and opens it again in the same place.</summary>
    private async void ReloadActive()
    {
        if (_vm?.ActiveTab is not { } tab) return;
        var path = tab.FilePath;
        long line = LineLocator.For(tab.Session).LineOf(TextView.CurrentOffset);
        HideBanner();
        _vm.RequestClose(tab);
        // The close runs its own awaits; the reopen waits until the tab has gone.
        while (_vm.Tabs.Contains(tab)) await Task.Delay(50);
        await OpenPathsAsync(new[] { path });
        TextView.JumpToLine(line);
    }

    /// <summary>
    /// For a .uwvz shown on its own, watches whether its original file appears or changes beside it, and
    /// says so once per tab.
    /// </summary>
    private void StartOriginalWatch()
    {
        _originalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _originalTimer.Tick += (_, _) =>
        {
            var tab = _vm?.ActiveTab;
            if (tab is null) return;
            if (!ReferenceEquals(_originalSeen, tab.Session)) { _originalSeen = tab.Session; _originalShown = false; }
            if (_originalShown || FileActions.OriginalOf(tab.FilePath) is not { } original) return;
            if (!File.Exists(original) || File.GetLastWriteTimeUtc(original) <= File.GetLastWriteTimeUtc(tab.FilePath)) return;
            _originalShown = true;
            SetTransientStatus(EditT($"元のファイル {Path.GetFileName(original)} が .uwvz より新しくなっています",
                                     $"The original {Path.GetFileName(original)} is newer than the .uwvz"));
        };
        _originalTimer.Start();
    }

    /// <summary>With UVP_LOG_PROGRESS=1, edit operations trace their steps to stderr.</summary>
    private void WireCoreTrace()
    {
        if (!_logProgress) return;
        EditModeController.StartPhaseLog = true;
        EditModeController.Trace = line => Console.Error.WriteLine("[edit] " + line);
    }

    /// <summary>A small question window: the first button answers Save, the second Discard, the last Cancel.</summary>
    private static async Task<SaveChoice> AskAsync(Window owner, string text, string yes, string? no, string cancel)
    {
        var result = SaveChoice.Cancel;
        var dialog = new Window
        {
            Title = "UwVGrep",
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 560,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        void Add(string label, SaveChoice c, bool isDefault = false)
        {
            var b = new Button { Content = label, IsDefault = isDefault, IsCancel = c == SaveChoice.Cancel };
            b.Click += (_, _) => { result = c; dialog.Close(); };
            buttons.Children.Add(b);
        }
        Add(yes, SaveChoice.Save, true);
        if (no is not null) Add(no, SaveChoice.Discard);
        Add(cancel, SaveChoice.Cancel);
        dialog.Content = new StackPanel { Margin = new Thickness(16), Spacing = 12, Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, buttons } };
        await dialog.ShowDialog(owner);
        return result;
    }
}
