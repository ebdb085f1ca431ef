/*
 * The main view's edit mode (the Edit Upgrade). InitEditUi builds the edit bar (the edit toggle,
 * Save, Delete lines, Replace with its box) and wires typing in the text view. Entering edit mode
 * on the active tab needs ProApp.License.Features.CanEdit; without it the edit controls stay
 * disabled and say why. An edited tab is a tab of its own over the editor's display
 * (EditModeController.Display), standing in the viewer tab's place until edit mode ends
 * (_editors: editor of each edited tab; _viewerOf: the viewer tab it stands for).
 * Editing works on the file's .uwvz: a .uwvz tab edits itself, a text file edits its sidecar
 * .uwvz (made first when there is none; a text that needs transcoding is edited as its UTF-8
 * conversion and written back in its own encoding). Typing goes through TypingSession (a burst is
 * one undo step until the idle break _typingIdle); cut/copy/paste stay within ClipboardMaxChars;
 * rectangle mode cuts and pastes column blocks; Replace searches first and then replaces the hits;
 * Undo/Redo show a progress window over UndoProgressThreshold steps. Save writes the tab's own
 * file, Save As writes a .uwvz or a text, Export text writes a .uwvz's text; a failed save shows in
 * the banner. Closing an edited tab or the window asks Save / Discard / Cancel. After edits the
 * line index is counted again in the background (_indexRebuildTimer).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolneRel.Controls;
using SolneRel.Core;
using SolneRel.Editor.Core;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Services;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    /// <summary>Keystrokes closer together than this are one undo step.</summary>
    private static readonly TimeSpan TypingIdle = TimeSpan.FromSeconds(1);

    internal ToggleButton EditToggle { get; } = new() { Margin = new Thickness(8, 0, 4, 0) };
    internal Button SaveButton { get; } = new() { Margin = new Thickness(0, 0, 4, 0) };
    internal Button DeleteLinesButton { get; } = new() { Margin = new Thickness(0, 0, 4, 0) };
    internal Button ReplaceButton { get; } = new() { Margin = new Thickness(4, 0, 4, 0) };
    /// <summary>Says why the edit controls are disabled (no editing licence).</summary>
    internal TextBlock EditLockNote { get; } = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), FontSize = 11 };

    /// <summary>The editor the typing session types into.</summary>
    private EditModeController? _typingOwner;
    /// <summary>Editors whose document was saved during this edit (their viewer is opened again when edit mode ends).</summary>
    private readonly HashSet<EditModeController> _savedEditors = new();
    /// <summary>Editors working on a UTF-8 conversion of a text in another encoding.</summary>
    private readonly HashSet<EditModeController> _transcodedEditors = new();
    /// <summary>An edit operation (save, replace, undo...) is running: input waits for it.</summary>
    private bool _editBusy;
    private MainViewModel? _editVm;

    private void InitEditUi()
    {
        TabStripControl.ItemsPanel = TabItemsPanelTemplate;
        TabStripControl.ItemTemplate = TabHeaderTemplate;
        PredefinedCombo.ItemTemplate = new FuncDataTemplate<PredefinedFilter>((_, _) => BuildPredefinedRowTemplate());
        PredefinedCombo.SelectionBoxItemTemplate = new FuncDataTemplate<PredefinedFilter>((_, _) => BuildPredefinedSelectionTemplate());
        ReplaceBox.ItemsSource = _replaceHistory;
        ReplaceBox.IsVisible = true;

        // The edit bar stands where the replace box is, as one group; disabled controls still show why in their tips.
        if (ReplaceBox.Parent is Panel bar)
        {
            int at = bar.Children.IndexOf(ReplaceBox);
            bar.Children.RemoveAt(at);
            bar.Children.Insert(at, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { EditToggle, SaveButton, DeleteLinesButton, ReplaceBox, ReplaceButton, EditLockNote },
            });
        }
        foreach (var c in new Control[] { EditToggle, SaveButton, DeleteLinesButton, ReplaceButton, ReplaceBox })
            ToolTip.SetShowOnDisabled(c, true);
        EditLockNote.Foreground = Brushes.Gray;

        EditToggle.IsCheckedChanged += async (_, _) =>
        {
            if (_suppressEditToggle || _vm?.ActiveTab is not { } tab) return;
            if (EditToggle.IsChecked == true) await EnterEditModeAsync(tab);
            else await LeaveEditModeAsync(tab);
            UpdateEditUi();
        };
        SaveButton.Click += async (_, _) => await SaveActiveAsync();
        DeleteLinesButton.Click += (_, _) => DeleteSelectedLines();
        ReplaceButton.Click += (_, _) => StartReplace();
        ReplaceBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            StartReplace();
            e.Handled = true;
        };

        TextView.TextInput += (_, e) =>
        {
            if (ActiveEditor is null || string.IsNullOrEmpty(e.Text)) return;
            TypeText(e.Text);
            e.Handled = true;
        };
        TextView.KeyDown += OnEditKeyDown;

        _typingIdle = new DispatcherTimer { Interval = TypingIdle };
        _typingIdle.Tick += (_, _) =>
        {
            // The idle break: the burst typed so far becomes one undo step.
            _typingIdle.Stop();
            _typing?.End();
            UpdateEditUi();
        };

        DataContextChanged += (_, _) =>
        {
            if (_editVm is not null) _editVm.PropertyChanged -= OnEditVmChanged;
            _editVm = DataContext as MainViewModel;
            if (_editVm is not null) _editVm.PropertyChanged += OnEditVmChanged;
        };
        UpdateEditUi();
    }

    private void OnEditVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.ActiveTab)) return;
        // Switching tabs is a non-typing action: the burst so far is one step.
        EndTyping();
        UpdateEditUi();
    }

    // ---- licence and the state of the edit controls ----

    /// <summary>Edit controls work only with an editing licence; losing it ends edit mode (asking to save).</summary>
    private void ApplyEditLicenseGating(LicenseFeatures f)
    {
        if (!f.CanEdit && _editors.Count > 0) _ = CloseAllEditors();
        UpdateEditUi();
    }

    /// <summary>Why editing is not available, or null when it is.</summary>
    private static string? EditLockedReason(LicenseFeatures f) =>
        f.CanEdit ? null
        : f.CanView ? EditT("編集には Edit Upgrade が必要です", "Editing needs the Edit Upgrade")
        : L["ProLocked"];

    /// <summary>Enables the edit controls for the licence and the active tab; the edited tab's title marks unsaved edits.</summary>
    private void UpdateEditUi()
    {
        var f = ProApp.License?.Features ?? LicenseFeatures.Locked;
        var editor = ActiveEditor;
        var why = EditLockedReason(f);
        bool editing = editor is not null && f.CanEdit && !_editBusy;

        _suppressEditToggle = true;
        EditToggle.IsChecked = editor is not null;
        _suppressEditToggle = false;
        EditToggle.Content = EditT("編集", "Edit");
        SaveButton.Content = EditT("保存", "Save");
        DeleteLinesButton.Content = EditT("行削除", "Delete lines");
        ReplaceButton.Content = EditT("置換", "Replace");
        EditToggle.IsEnabled = f.CanEdit && _vm?.ActiveTab is not null && !_editBusy;
        SaveButton.IsEnabled = DeleteLinesButton.IsEnabled = ReplaceButton.IsEnabled = ReplaceBox.IsEnabled = editing;
        EditLockNote.Text = why ?? "";
        EditLockNote.IsVisible = why is not null;
        string notEditing = EditT("編集モードで使えます", "Available in edit mode");
        ToolTip.SetTip(EditToggle, why ?? EditT(
            "編集モード（Ctrl+Z 元に戻す / Ctrl+Y やり直す / Ctrl+X 切り取り / Ctrl+V 貼り付け / Ctrl+S 保存 / Ctrl+Shift+K 行削除）",
            "Edit mode (Ctrl+Z undo / Ctrl+Y redo / Ctrl+X cut / Ctrl+V paste / Ctrl+S save / Ctrl+Shift+K delete lines)"));
        ToolTip.SetTip(SaveButton, why ?? (editor is null ? notEditing
            : _transcodedEditors.Contains(editor) ? EditT("元の文字コードに戻して保存します", "Saves in the file's own encoding")
            : EditT("このファイルに保存 (Ctrl+S)", "Save to this file (Ctrl+S)")));
        ToolTip.SetTip(DeleteLinesButton, why ?? (editor is null ? notEditing : EditT("選択した行を削除 (Ctrl+Shift+K)", "Delete the selected lines (Ctrl+Shift+K)")));
        ToolTip.SetTip(ReplaceButton, why ?? (editor is null ? notEditing : EditT("検索語に合う箇所をすべて置き換えます", "Replaces every match of the search")));
        ToolTip.SetTip(ReplaceBox, why ?? (editor is null ? notEditing : EditT("置き換える文字列", "Replace with")));
        _editTranscoded = editor is not null && _transcodedEditors.Contains(editor);

        foreach (var (tab, e) in _editors)
            if (_viewerOf.TryGetValue(tab, out var viewer))
                tab.Title = viewer.Title + (e.HasUnsavedEdits || _typing?.IsActive == true && _typingOwner == e ? " *" : "") + EditT(" [編集]", " [edit]");
    }

    // ---- entering and leaving edit mode ----

    /// <summary>Edit mode on <paramref name="tab"/>: only with the editing licence.</summary>
    private async Task EnterEditModeAsync(DocumentTabViewModel tab)
    {
        if (EditLockedReason(ProApp.License.Features) is { } why) { SetTransientStatus(why); return; }
        if (_editors.ContainsKey(tab) || _editBusy) return;
        if (tab.IsLoading || tab.Session.IsIndexing)
        {
            SetTransientStatus(EditT("索引ができてから編集できます", "Editing can start once the index is complete"));
            return;
        }
        var uwvz = await PrepareEditUwvzAsync(tab);
        if (uwvz is null) return;
        var cts = _editOpCts = new CancellationTokenSource();
        string phase = "";
        BeginTaskProgress(EditT("編集の準備: ", "Preparing to edit: ") + tab.Title, () => (0, phase), cts.Cancel);
        EditModeController editor;
        try
        {
            var index = PersistedLineIndex.TryLoad(uwvz, null)
                ?? throw new InvalidDataException(EditT("行の索引を読めません", "The line index cannot be read"));
            editor = await EditModeController.StartAsync(uwvz, tab.Title, new PersistedLineIndexCheckpoints(index),
                tab.Session.NewlineStyle, discardExistingEdits: false, cts.Token,
                new ThreadSafeDetailPhase(p => phase = p switch
                {
                    EditModeController.StartPhase.Edits => EditT("編集記録を読んでいます", "Reading the edits"),
                    EditModeController.StartPhase.View => EditT("表示を準備しています", "Preparing the view"),
                    _ => EditT("行を数えています", "Counting lines"),
                }));
            EndTaskProgress(null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(ex is OperationCanceledException ? null : EditT("編集を始められません: ", "Cannot start editing: ") + ex.Message, null);
            return;
        }
        if (_transcodedPending) _transcodedEditors.Add(editor);
        _transcodedPending = false;
        AttachEditor(tab, editor);
        if (editor.Session.Recovered)
            SetTransientStatus(EditT("前回の編集を記録から戻しました", "The previous edits were restored from their record"));
    }

    private bool _transcodedPending;

    /// <summary>
    /// The .uwvz that edit mode works on for <paramref name="tab"/>: the tab's own .uwvz, the UTF-8 conversion of a
    /// text in another encoding, or the text's sidecar (made now when there is none). Null when none can be had.
    /// </summary>
    internal async Task<string?> PrepareEditUwvzAsync(DocumentTabViewModel tab)
    {
        var path = tab.FilePath;
        _transcodedPending = false;
        if (path.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)) return path;
        if (ProDocuments.ConvertedFor(path) is { } converted) { _transcodedPending = true; return converted; }
        var sidecar = SidecarFiles.CompressedCachePathFor(path);
        if (PersistedLineIndex.TryLoad(sidecar, path) is not null) return sidecar;

        bool transcode = SidecarEncoding.FileNeedsTranscoding(path);
        // A record of edits made on an older sidecar cannot apply to the one made now.
        DeleteEditCopy(File.Exists(sidecar) ? sidecar : null);
        var cts = _editOpCts = new CancellationTokenSource();
        double fraction = 0;
        var s = tab.Session;
        BeginTaskProgress(EditT("編集用の .uwvz を作っています: ", "Making the .uwvz to edit: ") + tab.Title, () => (fraction, ""), cts.Cancel);
        try
        {
            if (transcode) await InvestigationIo.CreateTranscodedSidecarAsync(path, cts.Token);
            else await SidecarBuilder.BuildAsync(path, s.Document.BomLength, s.Newline, s.Document.BlockLines,
                new ThreadSafeProgress(v => fraction = v), cts.Token, encoding: s.Document.Encoding);
            EndTaskProgress(null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(ex is OperationCanceledException ? null : EditT("編集用の .uwvz を作れません: ", "Cannot make the .uwvz to edit: ") + ex.Message, null);
            return null;
        }
        _transcodedPending = transcode;
        return File.Exists(sidecar) ? sidecar : null;
    }

    /// <summary>Shows <paramref name="editor"/> in a tab of its own in place of <paramref name="viewer"/>; returns that tab.</summary>
    internal DocumentTabViewModel AttachEditor(DocumentTabViewModel viewer, EditModeController editor)
    {
        var vm = _vm!;
        long line = vm.ActiveTab == viewer ? LineLocator.For(viewer.Session).LineOf(TextView.CurrentOffset) : 0;
        var tab = new DocumentTabViewModel(vm, editor.Display, viewer.FilePath) { HighlighterSetId = viewer.HighlighterSetId };
        _editors[tab] = editor;
        _viewerOf[tab] = viewer;
        editor.ViewInvalidated += () => OnEditorViewInvalidated(editor);
        int i = vm.Tabs.IndexOf(viewer);
        if (i >= 0) vm.Tabs[i] = tab; else vm.Tabs.Add(tab);
        vm.ActiveTab = tab;
        TextView.JumpToLine(line);
        OperationLog.Add("編集開始: " + viewer.Title, "Edit: " + viewer.Title);
        UpdateEditUi();
        EnsureIndexRebuild();
        return tab;
    }

    /// <summary>Ends edit mode on <paramref name="tab"/>, asking to save unsaved edits; false when the user cancelled.</summary>
    private Task<bool> LeaveEditModeAsync(DocumentTabViewModel tab) => ReleaseEditorAsync(tab, restoreViewer: true, reopen: true);

    /// <summary>
    /// Lets go of the editor of <paramref name="tab"/>: unsaved edits are saved or discarded as the user answers
    /// (false when cancelled). With <paramref name="restoreViewer"/> the viewer tab comes back in its place (opened
    /// again from disk when the edits were saved and <paramref name="reopen"/>); otherwise the viewer closes too.
    /// </summary>
    private async Task<bool> ReleaseEditorAsync(DocumentTabViewModel tab, bool restoreViewer, bool reopen)
    {
        if (!_editors.TryGetValue(tab, out var editor) || !_viewerOf.TryGetValue(tab, out var viewer)) return true;
        EndTyping();
        bool discard = false;
        if (editor.HasUnsavedEdits)
        {
            switch (await AskSaveAsync(tab))
            {
                case SaveChoice.Cancel: return false;
                case SaveChoice.Save:
                    if (!await SaveEditorAsync(tab, editor)) return false;
                    break;
                default: discard = true; break;
            }
        }
        _editors.Remove(tab);
        _viewerOf.Remove(tab);
        _transcodedEditors.Remove(editor);
        bool saved = _savedEditors.Remove(editor);
        // A text saved from its sidecar leaves that sidecar keyed to the text as it was: it goes, with its record.
        var stale = saved && !viewer.FilePath.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase) ? editor.Session.UwvzPath : null;
        if (_typingOwner == editor) { _typing = null; _typingOwner = null; }
        if (_vm is { } vm && restoreViewer && vm.Tabs.IndexOf(tab) is var i and >= 0)
        {
            if (saved && reopen)
            {
                // The viewer still reads the file as it was before the save: it opens again from disk.
                vm.Tabs.RemoveAt(i);
                await DropViewerAsync(viewer);
                await DisposeEditorAsync(editor, discard);
                DeleteEditCopy(stale);
                if (OpenTab(viewer.FilePath) is { } fresh) vm.Tabs.Move(vm.Tabs.IndexOf(fresh), Math.Min(i, vm.Tabs.Count - 1));
                OperationLog.Add("編集終了: " + viewer.Title, "Edit ended: " + viewer.Title);
                UpdateEditUi();
                return true;
            }
            vm.Tabs[i] = viewer;
            vm.ActiveTab = viewer;
        }
        else await DropViewerAsync(viewer);
        await DisposeEditorAsync(editor, discard);
        DeleteEditCopy(stale);
        OperationLog.Add("編集終了: " + viewer.Title, "Edit ended: " + viewer.Title);
        UpdateEditUi();
        return true;
    }

    private static async Task DisposeEditorAsync(EditModeController editor, bool discard)
    {
        if (!discard) { await editor.DisposeAsync(); return; }
        // Discarding deletes the record of the edits; the display goes with it.
        await editor.DiscardAsync();
        await editor.Display.DisposeAsync();
    }

    /// <summary>Deletes a .uwvz made for editing and the record of its edits (null: nothing).</summary>
    private static void DeleteEditCopy(string? uwvz)
    {
        if (uwvz is null) return;
        foreach (var file in new[] { EwvzFile.PathFor(uwvz), uwvz })
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task DropViewerAsync(DocumentTabViewModel viewer)
    {
        CloseFilterResults(viewer.Session);
        await ProDocuments.CleanupAsync(viewer.Session);
        await viewer.Session.DisposeAsync();
    }

    private void OnEditorViewInvalidated(EditModeController editor)
    {
        if (ActiveEditor != editor) return;
        TextView.Refresh();
        Minimap.InvalidateVisual();
    }

    // ---- typing, deleting, clipboard ----

    private void EnsureTyping(EditModeController editor)
    {
        if (_typingOwner == editor && _typing is not null) return;
        _typing?.End();
        _typing = new TypingSession(editor, TypingIdle);
        _typingOwner = editor;
    }

    private void EndTyping()
    {
        _typingIdle?.Stop();
        _typing?.End();
    }

    /// <summary>The newline style the edited text keeps (its viewer's).</summary>
    private NewlineStyle EditNewline(DocumentTabViewModel tab) =>
        (_viewerOf.TryGetValue(tab, out var v) ? v.Session : tab.Session).NewlineStyle;

    /// <summary>Types <paramref name="text"/> at the caret (over the selection) in the active edited tab.</summary>
    internal void TypeText(string text)
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab) return;
        EnsureTyping(editor);
        long at = DeleteSelection(editor) ?? TextView.CaretOffset;
        long next = _typing!.Insert(at, text, EditNewline(tab), DateTimeOffset.UtcNow);
        TextView.PlaceCaret(next);
        _typingIdle?.Stop();
        _typingIdle?.Start();
        AfterEdit();
    }

    /// <summary>Deletes the selection (its own undo step); its start, or null when nothing is selected.</summary>
    private long? DeleteSelection(EditModeController editor)
    {
        var (a, b) = TextView.Selection;
        if (a == b) return null;
        EndTyping();
        editor.Delete(a, b - a);
        TextView.PlaceCaret(a);
        return a;
    }

    private void Backspace()
    {
        if (ActiveEditor is not { } editor || _editBusy) return;
        if (DeleteSelection(editor) is null)
        {
            EnsureTyping(editor);
            TextView.PlaceCaret(_typing!.Backspace(TextView.CaretOffset, DateTimeOffset.UtcNow));
            _typingIdle?.Stop();
            _typingIdle?.Start();
        }
        AfterEdit();
    }

    /// <summary>Delete key: the character after the caret, or the line break at a line's end.</summary>
    private void DeleteForward()
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab) return;
        if (DeleteSelection(editor) is null)
        {
            EndTyping();
            var loc = LineLocator.For(tab.Session);
            long caret = TextView.CaretOffset;
            var read = loc.Read(loc.LineStartAt(caret), 1);
            if (read.Count == 0) return;
            var line = read[0];
            int ch = loc.CharAt(line, caret);
            long length = ch < line.Text.Length
                ? loc.BytesOf(line.Text, ch + (char.IsHighSurrogate(line.Text[ch]) ? 2 : 1)) - loc.BytesOf(line.Text, ch)
                : editor.Document.LineStartOffset(editor.Document.OffsetToLineIndex(caret) + 1) - caret;
            if (length <= 0) return;
            editor.Delete(caret, length);
            TextView.PlaceCaret(caret);
        }
        AfterEdit();
    }

    /// <summary>Deletes the lines the selection (or the caret) touches.</summary>
    private void DeleteSelectedLines()
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab) return;
        EndTyping();
        var loc = LineLocator.For(tab.Session);
        var (a, b) = TextView.Selection;
        long from = loc.LineOf(a), to = loc.LineOf(b);
        // A selection ending at a line's start does not take that line.
        if (b > a && to > from && loc.StartOfLine(to) == b) to--;
        editor.DeleteLines(from, to);
        TextView.PlaceCaret(loc.StartOfLine(from));
        AfterEdit();
    }

    /// <summary>The column block between the anchor and the caret, in display cells.</summary>
    private RectSelection CurrentRect(LineLocator loc)
    {
        int Cell(long offset)
        {
            var read = loc.Read(loc.LineStartAt(offset), 1);
            if (read.Count == 0) return 0;
            return DisplayCells.TotalCells(read[0].Text.AsSpan(0, loc.CharAt(read[0], offset)));
        }
        long anchor = TextView.AnchorOffset, caret = TextView.CaretOffset;
        long la = loc.LineOf(anchor), lc = loc.LineOf(caret);
        int ca = Cell(anchor), cc = Cell(caret);
        return new RectSelection(Math.Min(la, lc), Math.Max(la, lc), Math.Min(ca, cc), Math.Max(ca, cc));
    }

    private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    private string ClipboardTooLarge() =>
        EditT($"クリップボードに扱えるのは {N(ClipboardMaxChars)} 文字までです", $"The clipboard takes at most {N(ClipboardMaxChars)} characters");

    /// <summary>Cut: the selection (or the column block in rectangle mode) goes to the clipboard and out of the text.</summary>
    private async Task CutAsync()
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab) return;
        var (a, b) = TextView.Selection;
        if (a == b) return;
        EndTyping();
        string text;
        if (TextView.RectangleMode)
        {
            text = TextView.SelectedText();
            if (text.Length >= ClipboardMaxChars) { SetTransientStatus(ClipboardTooLarge()); return; }
            if (Clipboard is { } cb) await cb.SetTextAsync(text);
            var rect = CurrentRect(LineLocator.For(tab.Session));
            await RunEditAsync(EditT("矩形切り取り", "Rectangle cut"), (p, ct) => RectangleEdit.CutAsync(editor, rect, p, ct));
            TextView.PlaceCaret(LineLocator.For(tab.Session).StartOfLine(rect.TopLine));
        }
        else
        {
            if (b - a > ClipboardMaxChars) { SetTransientStatus(ClipboardTooLarge()); return; }
            text = ClipboardText.Read(editor.Document, a, b - a, tab.Session.Document.Encoding);
            if (Clipboard is { } cb) await cb.SetTextAsync(text);
            editor.Delete(a, b - a);
            TextView.PlaceCaret(a);
        }
        AfterEdit();
    }

    /// <summary>Paste: the clipboard's text at the caret (over the selection), or as a column block in rectangle mode.</summary>
    private async Task PasteAsync()
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab || Clipboard is not { } cb) return;
        var text = await cb.GetTextAsync();
        if (string.IsNullOrEmpty(text)) return;
        if (text.Length > ClipboardMaxChars) { SetTransientStatus(ClipboardTooLarge()); return; }
        EndTyping();
        var newline = EditNewline(tab);
        var loc = LineLocator.For(tab.Session);
        if (TextView.RectangleMode)
        {
            var rows = ClipboardText.Normalize(text).Split('\n').ToList();
            if (rows.Count > 1 && rows[^1].Length == 0) rows.RemoveAt(rows.Count - 1);
            var rect = CurrentRect(loc);
            await RunEditAsync(EditT("矩形貼り付け", "Rectangle paste"), (p, ct) => RectangleEdit.PasteAsync(editor, rect.TopLine, rect.LeftCol, rows, newline, p, ct));
            TextView.PlaceCaret(loc.StartOfLine(rect.TopLine));
        }
        else
        {
            var bytes = tab.Session.Document.Encoding.GetBytes(ClipboardText.ToDocumentNewlines(text, newline));
            var (a, b) = TextView.Selection;
            // Replacing the selection and inserting the text undo as one step.
            editor.Session.BeginBatch();
            try
            {
                if (b > a) editor.Delete(a, b - a);
                editor.Insert(a, bytes);
            }
            finally { editor.Session.EndBatch(); }
            TextView.PlaceCaret(a + bytes.Length);
        }
        AfterEdit();
    }

    private void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (ActiveEditor is null) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            case Key.Back: Backspace(); break;
            case Key.Delete: DeleteForward(); break;
            case Key.Enter: TypeText("\n"); break;
            case Key.X when ctrl: _ = CutAsync(); break;
            case Key.V when ctrl: _ = PasteAsync(); break;
            case Key.Z when ctrl: _ = UndoRedoAsync(redo: shift); break;
            case Key.Y when ctrl: _ = UndoRedoAsync(redo: true); break;
            case Key.S when ctrl: _ = SaveActiveAsync(); break;
            case Key.K when ctrl && shift: DeleteSelectedLines(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>After an edit: the view, the minimap, the title's unsaved mark and the background index count.</summary>
    private void AfterEdit()
    {
        TextView.Refresh();
        Minimap.InvalidateVisual();
        UpdateEditUi();
        EnsureIndexRebuild();
        UpdateStatus();
    }

    /// <summary>Runs a long edit with the progress window (after the pre-roll); Cancel stops it and undoes what it did.</summary>
    private async Task RunEditAsync(string label, Func<IProgress<double>, CancellationToken, Task<int>> run)
    {
        var cts = _editOpCts = new CancellationTokenSource();
        double fraction = 0;
        _editBusy = true;
        UpdateEditUi();
        BeginTaskProgress(label, () => (fraction, ""), cts.Cancel);
        try
        {
            int n = await run(new ThreadSafeProgress(v => fraction = v), cts.Token);
            EndTaskProgress(EditT($"{label}: {N(n)} 件", $"{label}: {N(n)}"), null);
            OperationLog.Add($"{label}: {n:N0} 件", $"{label}: {n:N0}");
        }
        catch (OperationCanceledException)
        {
            EndTaskProgress(EditT("中止しました", "Cancelled"), null);
        }
        finally
        {
            _editBusy = false;
            UpdateEditUi();
        }
    }

    // ---- replace ----

    /// <summary>Replace: searches the search box's text in the edited tab, then replaces every hit with the replace box's text.</summary>
    internal void StartReplace()
    {
        if (ActiveEditor is not { } editor || _editBusy || _vm?.ActiveTab is not { } tab) return;
        var pattern = (_vm.SearchText ?? "").Trim();
        if (pattern.Length == 0)
        {
            SetTransientStatus(EditT("置き換える文字列を検索欄に入れてください", "Type what to replace in the search box"));
            return;
        }
        var replacement = ReplaceBox.Text ?? "";
        PushReplaceHistory(replacement);
        EndTyping();
        var display = tab.Session;
        EventHandler? onDone = null;
        onDone = (_, _) =>
        {
            if (display.IsSearching || display.ActiveSearch is null) return;
            display.SearchUpdated -= onDone;
            _replaceAfterSearch = false;
            _ = ReplaceHitsAsync(editor, tab, display.ActiveSearch, replacement);
        };
        display.SearchUpdated += onDone;
        _replaceAfterSearch = true;
        StartSearch();
        // A search that did not start (a bad pattern) leaves nothing to replace.
        if (!_autoPopupPending)
        {
            display.SearchUpdated -= onDone;
            _replaceAfterSearch = false;
        }
    }

    private void PushReplaceHistory(string text)
    {
        if (text.Length == 0) return;
        _replaceHistory.Remove(text);
        _replaceHistory.Insert(0, text);
        while (_replaceHistory.Count > 20) _replaceHistory.RemoveAt(_replaceHistory.Count - 1);
    }

    /// <summary>Replaces the matches on the hit lines of the finished search (one undo step).</summary>
    private async Task ReplaceHitsAsync(EditModeController editor, DocumentTabViewModel tab, SearchOptions search, string replacement)
    {
        var display = tab.Session;
        var regex = SearchService.BuildRegex(search);
        var enc = display.Document.Encoding;
        var ranges = new List<(long Pos, long Length)>();
        foreach (long hit in display.SearchHits.ToList())
        {
            // A hit is the start of its line's text.
            string text = display.Document.GetLine(editor.Document.OffsetToLineIndex(hit));
            foreach (System.Text.RegularExpressions.Match m in regex.Matches(text))
                if (m.Length > 0)
                    ranges.Add((hit + enc.GetByteCount(text.AsSpan(0, m.Index)), enc.GetByteCount(m.Value)));
        }
        if (ranges.Count == 0) { SetTransientStatus(EditT("置き換える箇所はありません", "Nothing to replace")); return; }
        var bytes = enc.GetBytes(ClipboardText.ToDocumentNewlines(replacement, EditNewline(tab)));
        await RunEditAsync(EditT("置換", "Replace"), (p, ct) => editor.ReplaceAllAsync(ranges, bytes, p, ct));
        // The hits stood for the text before the replace.
        ProDocuments.ForgetScan(display);
        display.ClearSearch();
        AfterEdit();
    }

    // ---- undo / redo ----

    /// <summary>Undo or redo one step; a step of more than UndoProgressThreshold edits shows its progress.</summary>
    internal async Task UndoRedoAsync(bool redo)
    {
        if (ActiveEditor is not { } editor || _editBusy) return;
        EndTyping();
        int steps = redo ? editor.RedoCount : editor.UndoCount;
        if (steps == 0) return;
        _editBusy = true;
        if (steps > UndoProgressThreshold && TopLevel.GetTopLevel(this) is Window owner)
        {
            _progressFinished = false;
            _progressWindow = new EditProgressWindow(redo ? EditT("やり直し", "Redo") : EditT("元に戻す", "Undo"), null, Ja);
            _progressWindow.Show(owner);
        }
        try
        {
            await editor.UndoRedoAsync(redo, new ThreadSafeDetail(p =>
                (_progressFinished ? null : _progressWindow)?.Report(p.Total > 0 ? (double)p.Done / p.Total : 0, $"{N(p.Done)} / {N(p.Total)}")));
        }
        finally
        {
            _progressFinished = true;
            _progressWindow?.Finish(null, Ja);
            _progressWindow = null;
            _editBusy = false;
        }
        AfterEdit();
    }

    // ---- save, save as, export ----

    /// <summary>Save (button, Ctrl+S): the active edited tab to its own file.</summary>
    internal async Task<bool> SaveActiveAsync()
    {
        if (_vm?.ActiveTab is not { } tab || ActiveEditor is not { } editor || _editBusy) return false;
        return await SaveEditorAsync(tab, editor);
    }

    /// <summary>
    /// Writes an edited tab to its own file: a .uwvz is rebuilt in place; a text is written in its own encoding and
    /// its .uwvz rebuilt to match, so the edits go on from the saved text. False when it did not save.
    /// </summary>
    private async Task<bool> SaveEditorAsync(DocumentTabViewModel tab, EditModeController editor)
    {
        if (!_viewerOf.TryGetValue(tab, out var viewer) || editor.Session.UwvzPath is not { } uwvz) return false;
        EndTyping();
        var home = viewer.FilePath;
        bool text = !home.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase);
        var cts = _editOpCts = new CancellationTokenSource();
        double fraction = 0;
        _editBusy = true;
        BeginTaskProgress(EditT("保存: ", "Save: ") + Path.GetFileName(home), () => (fraction, ""), cts.Cancel);
        try
        {
            if (text)
                await EditorIo.ExportTextAsync(editor.Session, home, new ThreadSafeProgress(v => fraction = v / 2), cts.Token, ConfirmUnrepresentableAsync);
            await editor.SaveAsync(uwvz, new ThreadSafeProgress(v => fraction = text ? 0.5 + v / 2 : v), cts.Token);
            _savedEditors.Add(editor);
            EndTaskProgress(EditT("保存しました", "Saved"), null);
            HideBanner();
            OperationLog.Add("保存: " + Path.GetFileName(home), "Saved: " + Path.GetFileName(home));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(null, null);
            if (ex is OperationCanceledException) SetTransientStatus(EditT("保存を中止しました", "Save cancelled"));
            else ShowSaveFailure(EditT("保存できませんでした: ", "Could not save: ") + ex.Message);
            return false;
        }
        finally
        {
            _editBusy = false;
            AfterEdit();
        }
    }

    /// <summary>Save As: the edited text to a .uwvz (with its index) or, for any other name, as plain text.</summary>
    internal async Task SaveAsAsync()
    {
        if (_vm?.ActiveTab is not { } tab || ActiveEditor is not { } editor || _editBusy) return;
        EndTyping();
        var home = _viewerOf.TryGetValue(tab, out var viewer) ? viewer.FilePath : tab.FilePath;
        if (await PickSavePathAsync(home, home.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase) ? "uwvz" : Path.GetExtension(home).TrimStart('.')) is not { } target) return;
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(home), StringComparison.Ordinal)) { await SaveEditorAsync(tab, editor); return; }
        bool uwvz = target.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase);
        var cts = _editOpCts = new CancellationTokenSource();
        double fraction = 0;
        _editBusy = true;
        BeginTaskProgress(EditT("保存: ", "Save: ") + Path.GetFileName(target), () => (fraction, ""), cts.Cancel);
        try
        {
            var progress = new ThreadSafeProgress(v => fraction = v);
            if (uwvz) await editor.SaveAsync(target, progress, cts.Token);
            else await EditorIo.ExportTextAsync(editor.Session, target, progress, cts.Token, ConfirmUnrepresentableAsync);
            EndTaskProgress(EditT("保存しました: ", "Saved: ") + Path.GetFileName(target), null);
            OperationLog.Add("別名で保存: " + Path.GetFileName(target), "Saved as: " + Path.GetFileName(target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(null, null);
            if (ex is OperationCanceledException) SetTransientStatus(EditT("保存を中止しました", "Save cancelled"));
            else ShowSaveFailure(EditT("保存できませんでした: ", "Could not save: ") + ex.Message);
        }
        finally
        {
            _editBusy = false;
            AfterEdit();
        }
    }

    /// <summary>Export text: the active tab's .uwvz (with the edits when it is being edited) as plain text in its own encoding.</summary>
    private async Task ExportTextAsync()
    {
        if (ActiveTabUwvzPath() is not { } uwvz || _editBusy) return;
        var editor = ActiveEditor;
        var suggested = FileActions.OriginalOf(uwvz) ?? uwvz[..^".uwvz".Length];
        if (await PickSavePathAsync(suggested, Path.GetExtension(suggested).TrimStart('.')) is not { } target) return;
        EndTyping();
        var cts = _editOpCts = new CancellationTokenSource();
        double fraction = 0;
        _editBusy = true;
        BeginTaskProgress(EditT("書き出し: ", "Export: ") + Path.GetFileName(target), () => (fraction, ""), cts.Cancel);
        try
        {
            var progress = new ThreadSafeProgress(v => fraction = v);
            if (editor is not null) await EditorIo.ExportTextAsync(editor.Session, target, progress, cts.Token, ConfirmUnrepresentableAsync);
            else await EditorIo.ExportTextAsync(uwvz, target, applyEdits: false, progress, cts.Token, ConfirmUnrepresentableAsync);
            EndTaskProgress(EditT("書き出しました: ", "Exported: ") + Path.GetFileName(target), null);
            OperationLog.Add("書き出し: " + Path.GetFileName(target), "Exported: " + Path.GetFileName(target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(null, null);
            if (ex is OperationCanceledException) SetTransientStatus(EditT("書き出しを中止しました", "Export cancelled"));
            else ShowSaveFailure(EditT("書き出せませんでした: ", "Could not export: ") + ex.Message);
        }
        finally
        {
            _editBusy = false;
            UpdateEditUi();
        }
    }

    /// <summary>Characters the file's own encoding cannot hold: ask before writing them as substitutes.</summary>
    private Task<bool> ConfirmUnrepresentableAsync(long count) =>
        ConfirmAsync(EditT($"{N(count)} 文字は元の文字コードで表せず、置き換えられます。書き出しますか？",
                           $"{N(count)} characters cannot be written in the file's encoding and will be substituted. Write anyway?"));

    /// <summary>The active tab's .uwvz: the one being edited, the file itself, or the index beside it; null when there is none.</summary>
    private string? ActiveTabUwvzPath()
    {
        if (ActiveEditor is { Session.UwvzPath: { } edited }) return edited;
        if (_vm?.ActiveTab is not { } tab) return null;
        if (tab.FilePath.EndsWith(".uwvz", StringComparison.OrdinalIgnoreCase)) return tab.FilePath;
        var sidecar = SidecarFiles.CompressedCachePathFor(tab.FilePath);
        return File.Exists(sidecar) ? sidecar : null;
    }

    private async Task<string?> PickSavePathAsync(string suggested, string extension)
    {
        if (SavePathPicker is { } test) return await test(suggested);
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = Path.GetFileName(suggested),
            DefaultExtension = extension.Length > 0 ? extension : null,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(EditT("テキスト", "Text")) { Patterns = new[] { "*.*" } },
                new FilePickerFileType(".uwvz") { Patterns = new[] { "*.uwvz" } },
            },
        });
        return file?.TryGetLocalPath();
    }

    // ---- the background line count ----

    /// <summary>Counts the lines of edited text again in small steps while the UI is idle; the tab header shows how far.</summary>
    private void EnsureIndexRebuild()
    {
        if (!_editors.Values.Any(e => e.IndexRebuilding)) return;
        if (_indexRebuildTimer is null)
        {
            _indexRebuildTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
            _indexRebuildTimer.Tick += (_, _) =>
            {
                bool more = false;
                foreach (var (tab, editor) in _editors.ToList())
                {
                    if (!editor.IndexRebuilding) { if (tab.IsLoading && _rebuildShown) tab.IsLoading = false; continue; }
                    more |= editor.StepIndexRebuild();
                    tab.IsLoading = editor.IndexRebuilding;
                    tab.LoadProgress = editor.IndexProgress;
                    _rebuildShown = true;
                }
                if (!more && !_editors.Values.Any(e => e.IndexRebuilding))
                {
                    _indexRebuildTimer?.Stop();
                    foreach (var tab in _editors.Keys) tab.IsLoading = false;
                    _rebuildShown = false;
                    UpdateStatus();
                }
            };
        }
        _indexRebuildTimer.Start();
    }

    // ---- close prompts ----

    private async Task<SaveChoice> AskSaveAsync(DocumentTabViewModel tab)
    {
        if (ConfirmForTests is { } test) return await test(tab.Title) ? SaveChoice.Save : SaveChoice.Discard;
        if (TopLevel.GetTopLevel(this) is not Window owner) return SaveChoice.Cancel;
        var name = _viewerOf.TryGetValue(tab, out var viewer) ? viewer.Title : tab.Title;
        return await AskAsync(owner, EditT($"{name} の編集を保存しますか？", $"Save the edits to {name}?"),
            EditT("保存", "Save"), EditT("保存しない", "Don't save"), EditT("キャンセル", "Cancel"));
    }

    /// <summary>Ends edit mode on every edited tab before exit (asking about unsaved edits); false when the user cancelled.</summary>
    private async Task<bool> CloseAllEditors()
    {
        foreach (var tab in _editors.Keys.ToList())
        {
            if (_editors[tab].HasUnsavedEdits && _vm is not null) _vm.ActiveTab = tab;
            if (!await ReleaseEditorAsync(tab, restoreViewer: true, reopen: false)) return false;
        }
        return true;
    }

    /// <summary>Start-up phases of the editor, reported as they come.</summary>
    private sealed class ThreadSafeDetailPhase(Action<EditModeController.StartPhase> onReport) : IProgress<EditModeController.StartPhase>
    {
        public void Report(EditModeController.StartPhase value) => onReport(value);
    }
}
