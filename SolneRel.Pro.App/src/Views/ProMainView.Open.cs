/*
 * Opening and closing in the main view: the paths from the picker, the menu, drag and drop, the
 * start lists and the command line each open in a tab through ProDocuments.Open (the standard
 * opener for what it refuses) and start indexing; a compressed input opens through its .uwvz.
 * Tabs close through OnCloseTabRequested, which drops the results window and cleans the session
 * up. The open tabs are saved at exit and opened again at the next start.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolneRel.Core;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Services;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    /// <summary>Maps a picked path to the path to open, or null to open nothing (set by <see cref="HookCompressedOpen"/>).</summary>
    private Func<string, Task<string?>>? _openRedirect;

    /// <summary>Opens each path in a tab of its own (a path already open is switched to).</summary>
    private async Task OpenPathsAsync(IReadOnlyList<string> paths)
    {
        if (_vm is null) return;
        DocumentTabViewModel? last = null;
        foreach (var picked in paths)
        {
            var path = _openRedirect is { } redirect ? await redirect(picked) : picked;
            if (path is null) continue;
            var open = _vm.Tabs.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (open is not null) { last = open; continue; }
            var tab = OpenTab(path);
            if (tab is not null) last = tab;
        }
        if (last is not null && _vm.ActiveTab != last) _vm.ActiveTab = last;
        _vm.RefreshStartLists();
        UpdateFavoriteButton();
    }

    /// <summary>Opens one file in a new tab and starts its index; null when it cannot be opened.</summary>
    private DocumentTabViewModel? OpenTab(string path)
    {
        if (_vm is null) return null;
        DocumentSession? session;
        try
        {
            // ProDocuments.Open gives null for what it leaves to the standard opener (UTF-32) and
            // for files it cannot open; the standard opener then tries, and its error is shown.
            session = ProDocuments.Open(path) ?? DocumentSession.Open(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetTransientStatus(EditT($"開けません: {path} ({ex.Message})", $"Cannot open {path} ({ex.Message})"));
            return null;
        }
        var tab = new DocumentTabViewModel(_vm, session, path);
        _openWatches[session] = Stopwatch.StartNew();
        session.IndexProgressChanged += (_, _) => Dispatcher.UIThread.Post(() => OnTabIndexProgress(tab));
        _vm.Tabs.Add(tab);
        _vm.ActiveTab = tab;
        ProApp.Settings.PushRecent(path);
        ProApp.Settings.Save();
        OperationLog.Add("開く: " + Path.GetFileName(path), "Open: " + Path.GetFileName(path));
        _ = IndexAsync(tab);
        return tab;
    }

    /// <summary>Indexes the tab's file; <paramref name="inMemory"/> builds the line index in memory only (after a new decoding, which the file's .uwvz does not describe).</summary>
    private async Task IndexAsync(DocumentTabViewModel tab, bool inMemory = false)
    {
        tab.IsLoading = true;
        try
        {
            await (inMemory ? tab.Session.BuildIndexAsync() : ProDocuments.StartIndexingAsync(tab.Session));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SetTransientStatus(EditT("索引を作れません: " + ex.Message, "Cannot index: " + ex.Message));
        }
        tab.IsLoading = false;
        OnTabIndexProgress(tab);
    }

    /// <summary>Index progress of any tab: its header, and the status bar when it is the active tab.</summary>
    private void OnTabIndexProgress(DocumentTabViewModel tab)
    {
        var s = tab.Session;
        tab.LoadProgress = s.IndexProgress;
        tab.IsLoading = s.IsIndexing;
        if (!s.IsIndexing && _openWatches.Remove(s, out var watch))
            OperationLog.Add($"索引完了: {tab.Title} ({watch.Elapsed.TotalSeconds:0.0} 秒)", $"Indexed: {tab.Title} ({watch.Elapsed.TotalSeconds:0.0} s)");
        if (_vm?.ActiveTab == tab) { TextView.Refresh(); UpdateStatus(); }
    }

    /// <summary>
    /// A bundle (a .uwvz holding several files) picked with other files is offered to open on its own; true
    /// when it did.
    /// </summary>
    private async Task<bool> OfferBundleAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count < 2) return false;
        var bundle = paths.FirstOrDefault(IsBundle);
        if (bundle is null) return false;
        var ask = EditT($"{Path.GetFileName(bundle)} はまとめたファイルです。これだけを開きますか？",
                        $"{Path.GetFileName(bundle)} is a bundle. Open it alone?");
        if (!await ConfirmAsync(ask)) return false;
        await OpenPathsAsync(new[] { bundle });
        return true;
    }

    private static bool IsBundle(string path)
    {
        if (!path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)) return false;
        try { return SidecarMetadata.Read(path)?.Sources is { Count: > 1 }; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Compressed inputs (gz, bz2, xz, zst, ...) are shown through their converted .uwvz: one made before
    /// opens in their place; otherwise, when the user agrees, it is made now (the text decoded to UTF-8
    /// beside the file) and then opened. When it cannot be made there, the user may point at one made
    /// elsewhere. An archive of several files is refused.
    /// </summary>
    private void HookCompressedOpen()
    {
        _openRedirect = async path =>
        {
            var kind = CompressedInput.Probe(path).Kind;
            if (kind == CompressedKind.None || ProDocuments.ConvertedFor(path) is not null) return path;
            if (kind == CompressedKind.Zip)
            {
                SetTransientStatus(EditT($"{Path.GetFileName(path)} は複数のファイルをまとめたアーカイブなので開けません",
                                         $"{Path.GetFileName(path)} is an archive of several files and cannot be opened"));
                return null;
            }
            var ask = EditT($"{Path.GetFileName(path)} は圧縮されています。展開した .uwvz を作って開きますか？",
                            $"{Path.GetFileName(path)} is compressed. Make its .uwvz (the text unpacked) and open it?");
            if (!await ConfirmAsync(ask)) return null;
            var cts = new CancellationTokenSource();
            var uwvz = SidecarFiles.CompressedCachePathFor(path);
            BeginTaskProgress(EditT("展開: ", "Unpacking: ") + Path.GetFileName(path),
                () => (0, File.Exists(uwvz + ".text.tmp") ? SizeText(new FileInfo(uwvz + ".text.tmp").Length) : ""), cts.Cancel);
            try
            {
                await InvestigationIo.CreateTranscodedSidecarAsync(path, cts.Token);
                EndTaskProgress(null, null);
                OperationLog.Add("展開: " + Path.GetFileName(uwvz), "Unpacked: " + Path.GetFileName(uwvz));
                return path;
            }
            catch (OperationCanceledException)
            {
                EndTaskProgress(null, null);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                EndTaskProgress(EditT("展開できません: ", "Cannot unpack: ") + ex.Message, null);
                // The index may have been made elsewhere (a folder that can be written): the user can point at it.
                var picked = AskIndexPathForTests is { } test ? await test(path) : await PickUwvzAsync();
                return picked is not null && File.Exists(picked) ? picked : null;
            }
        };
    }

    private async Task<string?> PickUwvzAsync()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(".uwvz") { Patterns = new[] { "*.uwvz" } } },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>Asks a yes/no question (tests answer through <see cref="ConfirmForTests"/>).</summary>
    private async Task<bool> ConfirmAsync(string question)
    {
        if (ConfirmForTests is { } test) return await test(question);
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        return await AskAsync(owner, question, EditT("はい", "Yes"), null, EditT("いいえ", "No")) == SaveChoice.Save;
    }

    /// <summary>
    /// The launch arguments: files to open, "--uvp-open MODE" from uvg (a path there is opened too), and
    /// "--uvp-pipeline JSON" (a uvg pipeline to show: its first grep runs as the search, the rest go to the
    /// results window; its source is opened when no file is given).
    /// With no file given, the tabs of the last session open again.
    /// </summary>
    private void RunStartup(string[] inbound)
    {
        // Runs once per view: loading the view again does not reopen the launch files.
        if (_startupDone) return;
        _startupDone = true;
        var files = new List<string>();
        string? pipeline = null;
        var open = OpenMode.None;
        for (int i = 0; i < inbound.Length; i++)
        {
            if (inbound[i] == "--uvp-open" && i + 1 < inbound.Length)
            {
                if (!Enum.TryParse(inbound[++i], true, out open)) files.Add(inbound[i]);
            }
            else if (inbound[i] == "--uvp-pipeline" && i + 1 < inbound.Length) pipeline = inbound[++i];
            else if (!inbound[i].StartsWith("--", StringComparison.Ordinal)) files.Add(inbound[i]);
        }
        if (files.Count == 0 && pipeline is null) { RestoreSession(); return; }
        _ = StartupAsync(files, pipeline, open);
    }

    private bool _startupDone;

    private async Task StartupAsync(List<string> files, string? pipeline, OpenMode open)
    {
        if (files.Count == 0 && pipeline is not null && CliSource(pipeline) is { } source) files.Add(source);
        await OpenPathsAsync(files.Where(File.Exists).ToList());
        foreach (var missing in files.Where(f => !File.Exists(f)))
            SetTransientStatus(EditT("見つかりません: " + missing, "Not found: " + missing));
        // Posted behind the view's own start-up work (the search box takes its first text from its
        // template then), so the handed-over pattern is not wiped from the box.
        if (pipeline is not null) Dispatcher.UIThread.Post(() => RunCliPipeline(pipeline, open), DispatcherPriority.Background);
    }

    /// <summary>The file a handed-over pipeline names ("source"), if it can be read.</summary>
    private static string? CliSource(string json)
    {
        try { return PipelineJson.DeserializeRequest(json).Source; }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    private void RestoreSession()
    {
        var saved = ProApp.Settings.SessionTabs.Where(t => File.Exists(t.Path)).ToList();
        if (saved.Count == 0) return;
        _ = RestoreAsync(saved);
    }

    private async Task RestoreAsync(List<SessionTab> saved)
    {
        await OpenPathsAsync(saved.Select(t => t.Path).ToList());
        if (_vm is null) return;
        // The tab active at exit is active again (else the last one opened stays active).
        if (saved.FirstOrDefault(t => t.Active) is { } active && _vm.Tabs.FirstOrDefault(x => x.FilePath == active.Path) is { } shown)
            _vm.ActiveTab = shown;
        foreach (var t in saved)
        {
            var tab = _vm.Tabs.FirstOrDefault(x => x.FilePath == t.Path);
            if (tab is null || t.Line <= 0) continue;
            // The line is shown once the tab is active (now, or when it is shown).
            if (_vm.ActiveTab == tab) TextView.JumpToLine(t.Line);
            else _pendingRestoreLine[tab] = t.Line;
        }
    }

    /// <summary>Records the open tabs, the line each shows and the active one, for the next start.</summary>
    private void SaveSession()
    {
        if (_vm is null) return;
        var tabs = new List<SessionTab>();
        foreach (var t in _vm.Tabs)
        {
            long line = _vm.ActiveTab == t
                ? SolneRel.Controls.LineLocator.For(t.Session).LineOf(TextView.CurrentOffset)
                : _pendingRestoreLine.GetValueOrDefault(t);
            tabs.Add(new SessionTab { Path = t.FilePath, Line = line, Active = _vm.ActiveTab == t });
        }
        ProApp.Settings.SessionTabs = tabs;
        ProApp.Settings.Save();
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths is null || paths.Count == 0) return;
        e.Handled = true;
        if (await OfferBundleAsync(paths)) return;
        await OpenPathsAsync(paths);
    }

    private void OpenStartSelection(ListBox list)
    {
        if (list.SelectedItem is string path) _ = OpenPathsAsync(new[] { path });
    }

    private void CloseActiveTab()
    {
        if (_vm?.ActiveTab is { } tab) _vm.RequestClose(tab);
    }

    /// <summary>
    /// Closes a tab: an edited tab asks to save first; its results window goes, its session is cleaned up,
    /// and the next tab (or the start screen) shows.
    /// </summary>
    private async void OnCloseTabRequested(object? sender, DocumentTabViewModel tab)
    {
        if (_vm is null || !_vm.Tabs.Contains(tab)) return;
        // An edited tab asks about unsaved edits first (Cancel keeps it open); its viewer closes with it.
        if (_editors.ContainsKey(tab) && !await ReleaseEditorAsync(tab, restoreViewer: false, reopen: false)) return;
        int index = _vm.Tabs.IndexOf(tab);
        CloseFilterResults(tab.Session);
        foreach (var g in _mergedGroups.Values) g.Remove(tab);
        _mergedGroups.Remove(tab.Session);
        _mergedPaths.Remove(tab.Session);
        _pendingRestoreLine.Remove(tab);
        _openWatches.Remove(tab.Session);
        _vm.Tabs.Remove(tab);
        if (_vm.ActiveTab == tab || _vm.ActiveTab is null)
            _vm.ActiveTab = _vm.Tabs.Count == 0 ? null : _vm.Tabs[Math.Min(index, _vm.Tabs.Count - 1)];
        await ProDocuments.CleanupAsync(tab.Session);
        await tab.Session.DisposeAsync();
        _fileListWindow?.Refresh();
        _vm.RefreshStartLists();
    }

    /// <summary>Lists the files of a merged tab; picking one opens it in a tab or shows it in the merged tab.</summary>
    private void ShowMergedFileList(Window owner, DocumentSession session)
    {
        if (!_mergedMaps.TryGetValue(session, out var map)) return;
        _fileListWindow?.Close();
        var popup = new FileListPopup(map,
            i => _mergedGroups.TryGetValue(session, out var g) && g.IsOpen(i),
            (i, inTab) => OpenMergedSourceAsync(session, map, i, inTab), Ja);
        popup.Closed += (_, _) => { if (_fileListWindow == popup) _fileListWindow = null; };
        _fileListWindow = popup;
        popup.Show(owner);
    }

    /// <summary>
    /// Opens source file <paramref name="index"/> of a merged tab in a tab of its own when the file is at
    /// hand beside the merged file; otherwise shows its first line in the merged tab.
    /// </summary>
    private async Task OpenSourceInTabAsync(DocumentSession session, MergedSourceMap map, int index,
        DocumentTabViewModel main, FileTabGroup<DocumentTabViewModel> group, Action jumpInMerged)
    {
        var name = map.Names[index];
        var dir = Path.GetDirectoryName(_mergedPaths.GetValueOrDefault(session) ?? main.FilePath) ?? "";
        var path = Path.IsPathRooted(name) ? name : Path.Combine(dir, name);
        if (!File.Exists(path)) { jumpInMerged(); return; }
        await OpenPathsAsync(new[] { path });
        var tab = _vm?.Tabs.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (tab is null) { jumpInMerged(); return; }
        group.Add(index, tab);
    }
}
