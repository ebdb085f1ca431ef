using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using SolneRel.ViewModels;
using SolneRel.Core;
using SolneRel.Services;
using SolneRel.Localization;
using SolneRel.Pro.Core;
using SolneRel.Pro.App.Services;

namespace SolneRel.Pro.App.Views;

/// <summary>
/// Pro main view: tab switching, search, the Filter Results windows, highlighters, license status and file
/// opening on top of the shared document view.
/// </summary>
public partial class ProMainView : UserControl
{
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null)
        {
            // Detach from the old view model first so it no longer calls into this view once the
            // DataContext changes.
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.CloseTabRequested -= OnCloseTabRequested;
        }
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.CloseTabRequested += OnCloseTabRequested;
            // The predefined filter templates are added once; save only when something was added.
            if (PredefinedTemplates.AddOnce(ProApp.Settings, Ja))
            {
                ProApp.Settings.Save();
            }
            LoadFilterState();
            ProApp.Settings.PruneMissing();
            _vm.RefreshStartLists();
            UpdateFavoriteButton();
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveTab)) SwitchActive(_vm?.ActiveTab);
    }

    /// <summary>Rebind everything that depends on the active tab.</summary>
    private void SwitchActive(DocumentTabViewModel? tab)
    {
        // Un-wire the previous session's events.
        if (_statusSession is not null)
        {
            // Without this, a background tab's index progress, search updates or tail growth would
            // keep driving the view and status of whichever tab is active.
            _statusSession.IndexProgressChanged -= OnActiveIndexProgress;
            _statusSession.SearchUpdated -= OnSearchUpdated;
            _statusSession.TailGrew -= OnTailGrew;
            _statusSession.BookmarksChanged -= OnBookmarksChanged;
            // DataArrived exists only on sources that implement INotifyDataArrived; the same cast
            // on attach keeps attach and detach paired.
            if (_statusSession.Source is INotifyDataArrived na) na.DataArrived -= OnDataArrived;
        }
        // The tab being left comes back at the line it shows now (in this run and after a restart).
        if (_vm?.Tabs.FirstOrDefault(t => t != tab && t.Session == TextView.Session) is { } left)
            _pendingRestoreLine[left] = SolneRel.Controls.LineLocator.For(left.Session).LineOf(TextView.CurrentOffset);
        TextView.Session = tab?.Session;
        TextView.ResetHScroll();
        // A tab shown again (or a restored one shown for the first time) goes to the line it showed last.
        if (tab is not null && _pendingRestoreLine.Remove(tab, out var line)) TextView.JumpToLine(line);
        ApplyMergedNumbering(tab);      // merged multi-file logs number their lines per source file
        Minimap.Session = tab?.Session;
        _statusSession = tab?.Session;
        if (_statusSession is not null)
        {
            _statusSession.IndexProgressChanged += OnActiveIndexProgress;
            _statusSession.SearchUpdated += OnSearchUpdated;
            _statusSession.TailGrew += OnTailGrew;
            _statusSession.BookmarksChanged += OnBookmarksChanged;
            if (_statusSession.Source is INotifyDataArrived na) na.DataArrived += OnDataArrived;
        }
        // The flag marks the encoding change as coming from the tab, not the user, so it is not
        // applied back to the session.
        _suppressEncodingApply = true;
        // EncodingOptions must contain an entry for the session's decoding; First throws when
        // nothing matches. With no tab (the last one closed) the combo shows Auto.
        _vm.SelectedEncoding = _vm.EncodingOptions.First(o => o.Value == (tab?.Session.Decoding ?? TextDecoding.Auto));
        _suppressEncodingApply = false;
        // Same guard for the tail toggle: reflecting the tab's state must not start or stop
        // tailing.
        _suppressToggleApply = true;
        TailToggle.IsChecked = tab?.Session.IsTailing ?? false;
        // Off, not hidden, for sources that cannot grow.
        TailToggle.IsEnabled = tab?.Session.SupportsTail ?? false;
        _suppressToggleApply = false;
        ApplyExternalChange(tab);
        var s = tab?.Session.ActiveSearch;
        _vm.SearchText = s?.Pattern ?? "";
        _vm.SearchIsRegex = s?.UseRegex ?? false;      // rebind the search controls to the new tab's own search
        _vm.SearchIgnoreCase = s?.IgnoreCase ?? false;
        UpdateEncodingInfo();
        UpdateSearchInfo();
        UpdateStatus();
        UpdateFavoriteButton();
        // The highlighter set follows the active tab.
        ApplyHighlighter();
        // The minimap takes the new view's offset after the session swap and the scroll reset
        // above.
        Minimap.ViewOffset = TextView.CurrentOffset;
        if (tab is not null) TextView.Focus();   // opening a file puts the focus in the view
    }

    // ---- search ----

    private void StartSearch() => StartSearch(null);

    /// <summary>
    /// Submits the search box. An <paramref name="injected"/> query is used as given; otherwise a command-shaped
    /// input is parsed as a command query when Command Mode is enabled, and anything else runs as a plain search.
    /// </summary>
    private void StartSearch(CommandQuery? injected)
    {
        var tab = _vm?.ActiveTab;
        if (tab is null) return;
        var pattern = (_vm!.SearchText ?? "").Trim();
        if (pattern.Length == 0) { ClearSearch(); return; }

        // Clear any command left from an earlier submit, so a plain search never opens its results
        // with stale stages.
        _pendingCommand = null;
        var o = new SearchOptions(pattern, _vm!.SearchIsRegex, _vm!.SearchIgnoreCase);
        var invert = false;
        if (injected is not null)
        {
            // An injected query supplies its own options from its first stage; the typed pattern
            // is still recorded in history below.
            o = injected.Stages[0].Options;
            invert = injected.Stages[0].Invert;
            _pendingCommand = injected;
        }
        else if (ProFeatures.CommandMode && ProApp.Settings.CommandModeEnabled
                 && CommandQueryParser.LooksLikeCommand(pattern))
        {
            var parsed = CommandQueryParser.Parse(pattern, 8);
            // On a parse error nothing starts and the previous search stays in place.
            if (!parsed.Ok) { SetTransientStatus(parsed.Error(Ja)); return; }
            var composed = parsed.Query!;
            o = composed.Stages[0].Options;         // the first stage: a plain per-line search
            invert = composed.Stages[0].Invert;
            _pendingCommand = composed;
            SetTransientStatus(CommandQueryParser.Describe(composed, Ja));
        }
        try
        {
            SearchService.BuildRegex(o);            // surface a bad pattern to the user before the async run
        }
        catch (Exception ex) when (ex is System.Text.RegularExpressions.RegexParseException or ArgumentException)
        {
            SetTransientStatus(EditT("正規表現が正しくありません", "Invalid regular expression"));
            return;
        }

        // The results window opens from OnSearchUpdated once this search has finished.
        _autoPopupPending = true;
        // Back to 0 so the status shows the plain count until the user navigates.
        _currentHitOrdinal = 0;
        TextView.ClearEmphasis();
        // History gets only patterns that passed the regex check.
        PushSearchHistory(pattern);

        // The session is captured so progress and cancel stay on this file even if the user
        // switches tabs meanwhile.
        var s = tab.Session;
        BeginTaskProgress(
            EditT("検索: " + pattern, "Search: " + pattern),
            () =>
            {
                var st = ProDocuments.GetState(s);
                // Either count can lead while the scan runs; the larger one is shown.
                var live = Math.Max(s.SearchHits.Count, st.LiveHitCount);
                return (s.SearchProgress, EditT($"{live:N0} 件見つかりました", $"{live:N0} hits so far"));
            },
            () => ProDocuments.CancelSearch(s));   // cancelling stops only this file's search
        ProDocuments.StartSearchAsync(s, o, invert);
        TextView.Refresh();         // previous matches disappear immediately; new ones appear as the search scans
    }

    /// <summary>Shows the summary of the recorded operations, with the details in the tooltip.</summary>
    private void UpdateLastOperation()
    {
        LastOpText.Text = OperationLog.Summary(Ja);
        ToolTip.SetTip(LastOpText, OperationLog.Tip(Ja));
    }

    private void PushSearchHistory(string pattern)
    {
        if (_vm is null) return;
        ProApp.Settings.PushSearchHistory(pattern);
        ProApp.Settings.Save();
        // The view model's list is rebuilt from settings, so order and duplicates follow the
        // settings list.
        _vm.SearchHistory.Clear();
        foreach (var h in ProApp.Settings.SearchHistory) _vm.SearchHistory.Add(h);
    }

    private void LoadFilterState()
    {
        if (_vm is null) return;
        _vm.SearchHistory.Clear();
        foreach (var h in ProApp.Settings.SearchHistory) _vm.SearchHistory.Add(h);
        _vm.PredefinedFilters.Clear();
        foreach (var f in ProApp.Settings.PredefinedFilters) _vm.PredefinedFilters.Add(f);
    }

    private void ApplyPredefinedFilter(PredefinedFilter? f)
    {
        if (f is null || _vm is null) return;
        _vm.SearchText = f.Pattern;
        _vm.SearchIsRegex = f.IsRegex;
        _vm.SearchIgnoreCase = f.IgnoreCase;
        var ph = PredefinedTemplates.FirstPlaceholder(f);
        // Item1 is the start and Item2 the length of the placeholder in the pattern.
        if (ph.HasValue) SelectInSearchBox(ph.Value.Item1, ph.Value.Item2);   // the user types a value, then Enter
        else StartSearch();   // filters without placeholders run immediately
    }

    /// <summary>Focuses the search box and selects a range (the predefined filter's first {name:type} value).</summary>
    private void SelectInSearchBox(int start, int length)
    {
        SearchBox.Focus();
        // The selection lives in the inner TextBox; it is looked up and set after the focus change
        // has been processed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var tb = SearchBox.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (tb is null) return;
            tb.Focus();
            tb.SelectionStart = start;
            tb.SelectionEnd = start + length;
        });
    }

    /// <summary>The delete button on a predefined filter row: removes that filter and saves at once.</summary>
    private void OnPredefinedDeleteClick(object? sender, RoutedEventArgs e)
    {
        // Handled so the click stops at the delete button and does not reach the row that holds
        // it.
        e.Handled = true;
        if ((sender as Control)?.DataContext is not PredefinedFilter f) return;
        PredefinedCombo.IsDropDownOpen = false;
        // Removal is by name, so every filter with that name goes.
        ProApp.Settings.PredefinedFilters.RemoveAll(x => x.Name == f.Name);
        ProApp.Settings.Save();
        LoadFilterState();
    }

    private void SaveCurrentAsFilter()
    {
        if (_vm is null) return;
        var pattern = (_vm.SearchText ?? "").Trim();
        if (pattern.Length == 0) return;
        var f = new PredefinedFilter
        {
            Name = pattern, Pattern = pattern,
            IsRegex = _vm.SearchIsRegex, IgnoreCase = _vm.SearchIgnoreCase,
        };
        // The name is the pattern itself: saving the same pattern again replaces the earlier
        // entry, including a template of that name.
        ProApp.Settings.PredefinedFilters.RemoveAll(x => x.Name == f.Name);
        ProApp.Settings.PredefinedFilters.Add(f);
        ProApp.Settings.Save();
        LoadFilterState();
    }

    // ---- highlighter: rule sets per tab ----

    /// <summary>The highlighter set seen from the active tab: its recorded set (falling back to the config's
    /// ActiveSetId, then the first set), recorded on the tab when it had none.</summary>
    private HlSet ActiveHlSet()
    {
        var cfg = ProApp.Settings.Highlighters;
        var tab = _vm?.ActiveTab;
        // The tab's own set wins; the config's ActiveSetId only applies to a tab that has none.
        var id = tab?.HighlighterSetId ?? cfg.ActiveSetId;
        // An id whose set no longer exists falls back to the first set.
        var set = cfg.Sets.Find(s => s.Id == id) ?? cfg.Sets.FirstOrDefault();
        if (set is null)                       // never leave the app without at least one set
        {
            set = new HlSet(Guid.NewGuid().ToString("N"), L["HlDefaultSetName"], new List<HlRule>());
            cfg.Sets.Add(set);
            cfg.ActiveSetId = set.Id;
        }
        // Recorded on the tab, so later changes to the config's ActiveSetId do not move this tab
        // to another set.
        if (tab is not null && tab.HighlighterSetId is null) tab.HighlighterSetId = set.Id;
        return set;
    }

    private void ApplyHighlighter()
    {
        TextView.Highlighter = CompiledHighlighter.Build(ActiveHlSet());
        TextView.Refresh();
    }

    private static string RectModeTip() =>
        L.Culture.TwoLetterISOLanguageName == "ja" ? "矩形選択" : "Rect select";

    /// <summary>Enables or disables the licensed features according to the current license.</summary>
    private void ApplyLicenseGating()
    {
        var f = ProApp.License.Features;
        RectModeToggle.IsEnabled = f.CanView;
        if (!f.CanView)
        {
            // Without a view license, rectangle selection is switched off so the view matches the disabled toggle.
            if (RectModeToggle.IsChecked == true) { RectModeToggle.IsChecked = false; TextView.RectangleMode = false; }
        }
        ToolTip.SetTip(RectModeToggle, f.CanView ? RectModeTip() : L["ProLocked"]);
        ApplyEditLicenseGating(f);
        ApplyLicenseStatusButton(f);
    }

    /// <summary>The license-status button: shows the trial state or what is missing from the license, and is
    /// hidden for a fully licensed user.</summary>
    private void ApplyLicenseStatusButton(LicenseFeatures can)
    {
        var svc = ProApp.License;
        var ja = Localizer.Instance.Culture.TwoLetterISOLanguageName == "ja";
        string? text = null;
        // The first matching branch wins, so the order matters: the trial count shows only while
        // editing is available.
        if (svc.TrialRemainingDays is { } days && can.CanEdit) text = ja ? $"14日試用: 残り {days} 日" : $"Trial: {days} day(s) left";
        else if (svc.TrialExpired && !can.CanView) text = ja ? "試用期間が終了しました（制限モード）" : "Trial ended — limited mode";
        else if (svc.EditUpgradeWithoutView) text = ja ? "View License が必要です" : "View License required";
        else if (svc.Entries.Count == 0) text = ja ? "14日試用を始める（編集も試せます）" : "Start 14-day free trial (editing included)";
        else if (!can.CanView) text = ja ? "ライセンスが有効ではありません" : "License is not active";
        else if (!can.CanEdit) text = ja ? "編集を追加（Edit Upgrade）" : "Add editing (Edit Upgrade)";
        // No branch matched means fully licensed, and the button is hidden.
        LicenseStatusButton.IsVisible = text is not null;
        LicenseStatusButton.Content = text ?? "";
        ToolTip.SetTip(LicenseStatusButton, ja ? "ライセンスの状態。押すと詳しい案内を開きます" : "License status. Click for details");
    }

    /// <summary>Opens (or focuses) the highlighter management window over the active tab's current set. Applying
    /// assigns the set to the tab and saves; cancelling restores the previous set.</summary>
    private void OpenHighlighter()
    {
        // Only one highlighter window at a time; a second request brings the open one forward.
        if (_highlighterWindow is not null) { _highlighterWindow.Activate(); return; }
        var cfg = ProApp.Settings.Highlighters;
        var tab = _vm?.ActiveTab;
        var active = ActiveHlSet();
        // Point the config at the tab's set so the window opens on it.
        cfg.ActiveSetId = active.Id;
        // Taken after the line above, so this equals the tab's set and Cancel returns to it.
        var origActiveId = cfg.ActiveSetId ?? "";

        var vm = new SolneRel.ViewModels.HighlighterViewModel(cfg);
        vm.Changed += (_, _) => { TextView.Highlighter = vm.Compile(); TextView.Refresh(); };   // live preview

        _highlighterWindow = new SolneRel.Views.HighlighterWindow(vm)
        {
            Applied = () =>
            {
                // Reads ActiveSetId at apply time, which is whichever set was chosen in the
                // window.
                if (tab is not null) tab.HighlighterSetId = cfg.ActiveSetId;   // assign the set to the active tab
                ProApp.Settings.Save();
            },
            Cancelled = () =>
            {
                cfg.ActiveSetId = origActiveId;
                TextView.Highlighter = CompiledHighlighter.Build(ActiveHlSet());
                TextView.Refresh();
            },
        };
        // Clearing the field lets the next request create a new window.
        _highlighterWindow.Closed += (_, _) => _highlighterWindow = null;
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is not null) _highlighterWindow.Show(owner); else _highlighterWindow.Show();
    }

    private void ClearSearch()     // empty submit / ✕ button / Esc
    {
        var tab = _vm?.ActiveTab;
        if (tab is null) return;
        // A cleared search must not open a results window when its last update arrives.
        _autoPopupPending = false;
        _currentHitOrdinal = 0;
        TextView.ClearEmphasis();
        // The running scan is cancelled before the session's search state is dropped.
        ProDocuments.CancelSearch(tab.Session);
        ProDocuments.ForgetScan(tab.Session);
        tab.Session.ClearSearch();
        _vm.SearchText = "";           // submitting an empty box clears the filter
        TextView.Refresh();
        Minimap.InvalidateVisual();
    }

    private FilterResultsViewModel? ActiveFilterVm =>
        _vm?.ActiveTab?.Session is { } s && _filterVms.TryGetValue(s, out var v) ? v : null;

    private void OpenFilterResults() => OpenFilterResults(null);

    /// <summary>
    /// Opens the Filter Results window for the active tab, or activates the one already open. A command query is
    /// applied to the window as well.
    /// </summary>
    private void OpenFilterResults(CommandQuery? command)
    {
        var session = _vm?.ActiveTab?.Session;
        if (session is null) return;
        // One results window per session; a second open reuses it.
        if (_filterWindows.TryGetValue(session, out var existing))
        {
            existing.Activate();
            // A command is applied to an existing window only when it is a DrillDownWindow.
            if (command is not null && existing is DrillDownWindow dw) ApplyStagesThenCliTailAsync(dw, command);
            return;
        }
        // The results model outlives its window: closing the window removes only the window, and
        // the model is disposed in CloseFilterResults.
        if (!_filterVms.TryGetValue(session, out var vm))
        {
            vm = new FilterResultsViewModel(off =>              // double-click / Enter in the list → open that line
            {
                var tab = _vm?.Tabs.FirstOrDefault(t => t.Session == session);   // the tab this list belongs to
                if (tab is null) return;
                // The main view shows only the active tab, so the owning tab is activated before
                // jumping.
                if (_vm!.ActiveTab != tab) _vm.ActiveTab = tab;
                TextView.JumpToOffsetCentered(off);
                SetCurrentHitOrdinal(tab.Session, off);   // the index of the search hit that is open now
                UpdateSearchInfo();
                TextView.Focus();
            }, 64)
            {
                AllowExtractOptions = true,
            };
            _filterVms[session] = vm;
        }
        vm.SetSession(session);                           // reuse the results model also after a re-search
        ApplyMergedNumberingToResults(session);
        var window = new DrillDownWindow(session, vm, ProApp.License.ProUnlocked)
        {
            JumpTo = off => JumpToOffsetFromPopup(session, off),  // double-click / Enter → jump in the main view
        };
        if (_mergedMaps.TryGetValue(session, out var mmForWin))
        {
            window.LineLabel = line => mmForWin.NumberText(line, Localizer.Instance.Culture);
            window.PartOf = mmForWin.IndexOf;
            window.Locate = line => mmForWin.Locate(line);
            window.ShowMergedFiles = () => ShowMergedFileList(window, session);
        }
        _filterWindows[session] = window;
        // Only the window entry goes; the model stays for the next open.
        window.Closed += (_, _) => _filterWindows.Remove(session);
        if (TopLevel.GetTopLevel(this) is Window owner) window.Show(owner);   // separate, movable window
        else window.Show();
        if (command is not null) ApplyStagesThenCliTailAsync(window, command);
    }

    /// <summary>
    /// Jumps from a result window to an offset in the tab that owns the session, activating that tab first.
    /// </summary>
    private void JumpToOffsetFromPopup(DocumentSession session, long offset)
    {
        var tab = _vm?.Tabs.FirstOrDefault(t => t.Session == session);
        if (tab is null) return;
        if (_vm!.ActiveTab != tab) _vm.ActiveTab = tab;
        TextView.JumpToOffsetCentered(offset);
        SetCurrentHitOrdinal(tab.Session, offset);
        UpdateSearchInfo();
        TextView.Focus();
    }

    private void CloseFilterResults(DocumentSession session)
    {
        if (_filterWindows.TryGetValue(session, out var w)) w.Close();
        // The model is disposed only here, when the session's results are closed.
        if (_filterVms.Remove(session, out var vm)) vm.Dispose();
        _mergedMaps.Remove(session);
    }

    /// <summary>Tracks which hit is open, for the "current/total" display; 0 when there are no hits.</summary>
    private void SetCurrentHitOrdinal(DocumentSession s, long offset) =>
        _currentHitOrdinal = s.SearchHits.Count == 0 ? 0 : s.HitIndexOfOffset(offset) + 1;

    private void GoToHit(bool next)
    {
        var tab = _vm?.ActiveTab;
        if (tab is null) return;
        // Starting from the emphasized hit when it is visible makes repeated Next step from hit to
        // hit, not from the top of the view.
        var from = TextView.EmphasizedOffsetIfVisible ?? TextView.CurrentOffset;
        var hit = next ? tab.Session.NextHit(from) : tab.Session.PrevHit(from);
        if (hit is { } off)
        {
            TextView.JumpToOffsetCentered(off);
            SetCurrentHitOrdinal(tab.Session, off);
            // Keeps the results list's current row in step with the main view.
            ActiveFilterVm?.SetCurrentOffset(off);
            UpdateSearchInfo();
            TextView.Focus();
        }
    }

    /// <summary>
    /// Moves to the next or previous bookmark from the current position.
    /// </summary>
    private void GoToBookmark(bool next)
    {
        var tab = _vm?.ActiveTab;
        if (tab is null) return;
        var from = TextView.CurrentOffset;
        var bookmark = next ? tab.Session.NextBookmark(from) : tab.Session.PrevBookmark(from);
        if (bookmark is { } off)
        {
            // Bookmarks jump without centering, unlike hits.
            TextView.JumpToOffset(off);
            TextView.Focus();
        }
    }

    private void OnTailGrew(object? sender, EventArgs e)
    {
        TextView.GoToEnd();
        Minimap.InvalidateVisual();
        UpdateStatus();
    }

    private void OnSearchUpdated(object? sender, EventArgs e)
    {
        UpdateSearchInfo();
        Minimap.InvalidateVisual();
        if (_autoPopupPending)
        {
            var tab = _vm?.ActiveTab;
            // This event fires throughout the scan; the results step runs only once the search has
            // finished.
            if (tab?.Session is { IsSearching: false } s && s.ActiveSearch is not null)
            {
                // Reset before anything else so later updates for the same search do not repeat
                // this step.
                _autoPopupPending = false;
                if (_replaceAfterSearch) { EndTaskProgress(null, null); return; }   // a replace search opens no results window
                var has = s.SearchHits.Count > 0;
                var command = _pendingCommand;
                // The pending command is consumed here and goes only to this search's results
                // window.
                _pendingCommand = null;
                var cli = _cliAutoClose;
                EndTaskProgress(EditT($"{s.SearchHits.Count:N0} 件見つかりました", $"Found {s.SearchHits.Count:N0} matches"),
                    has ? () => OpenFilterResults(command) : null);
                if (cli) EndCliAutoClose();
            }
        }
    }

    /// <summary>Updates the search status text: live progress while searching, then the hit count (with the
    /// current hit while navigating).</summary>
    private void UpdateSearchInfo()
    {
        if (_vm is null) return;
        var s = _vm.ActiveTab?.Session;
        if (s?.ActiveSearch is null) { _vm.SearchInfo = ""; return; }
        if (s.IsSearching)
        {
            // While searching, count the live matches found so far.
            var liveCount = Math.Max(s.SearchHits.Count, ProDocuments.GetState(s).LiveHitCount);
            _vm.SearchInfo = L.Format("SearchProgress", s.SearchProgress.ToString("P0", L.Culture), N(liveCount));
            return;
        }
        // "current/total" while navigating; a fresh search shows the plain count.
        var text = _currentHitOrdinal > 0
            ? L.Format("SearchHitsCurrent", N(_currentHitOrdinal), N(s.SearchHits.Count))
            : L.Format("SearchHits", N(s.SearchHits.Count));
        // The truncation note is appended to whichever count is shown.
        _vm.SearchInfo = text + (s.SearchTruncated ? L["SearchTruncated"] : "");
    }

    /// <summary>Merged multi-file logs: when the tab has a sidecar map, lines are numbered per source file.</summary>
    private void ApplyMergedNumbering(DocumentTabViewModel? tab)
    {
        // Reset first, so every early return below leaves plain numbering.
        _mergedMap = null;                    // no map is carried over from the previous tab
        TextView.LineLabel = null;
        MergedFilesButton.IsVisible = false;
        var s = tab?.Session;
        if (s is null) return;
        // A bundle file is its own map; otherwise look for the sidecar next to the file.
        var sidecarPath = tab!.FilePath.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)
            ? tab.FilePath : SidecarFiles.CompressedCachePathFor(tab.FilePath);
        if (!File.Exists(sidecarPath)) return;
        _mergedMap = MergedSourceMap.For(s, sidecarPath);
        MergedFilesButton.IsVisible = _mergedMap is not null;
        // A stale map for this session is dropped when the sidecar no longer yields one.
        if (_mergedMap is null) { _mergedMaps.Remove(s); return; }
        // The lambda captures this local, so it keeps this map even after _mergedMap changes on a
        // tab switch.
        var map = _mergedMap;
        _mergedMaps[s] = map;
        _mergedPaths[s] = sidecarPath;
        tab.IsResultMain = true;
        // The view's line number is shifted down by one before lookup; the results list passes its
        // numbers unchanged.
        TextView.LineLabel = line => map.NumberText(line - 1);
        ApplyMergedNumberingToResults(s);     // results already open for this session follow too
    }

    /// <summary>
    /// Gives a session's results model the merged file/line numbering, or plain numbering when there is no map.
    /// </summary>
    private void ApplyMergedNumberingToResults(DocumentSession session)
    {
        if (!_filterVms.TryGetValue(session, out var vm)) return;
        vm.LineLabel = _mergedMaps.TryGetValue(session, out var map)
            ? line => map.NumberText(line, Localizer.Instance.Culture) : null;
    }

    private void OpenMergedFiles()
    {
        if (_mergedMap is null
            || _vm?.ActiveTab?.Session is not { } s
            || TopLevel.GetTopLevel(this) is not Window owner) return;
        ShowMergedFileList(owner, s);
    }

    private void OnActiveIndexProgress(object? sender, EventArgs e) => UpdateStatus();

    private void OnDataArrived(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            TextView.Refresh();             // pick up the appended bytes
            ActiveFilterVm?.Rebuild();      // Filter Results follows growth
        });

    // ---- file opening ----

    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var paths = await ProApp.DocumentOpener.PickPathsAsync(top);
        if (await OfferBundleAsync(paths)) return;   // a bundle file is always opened alone
        // An empty selection, such as a cancelled picker, opens nothing.
        if (paths.Count > 0) await OpenPathsAsync(paths);
    }
}
