/*
 * The main view's edit-side setup and the File/Edit menu actions that act on an edited tab: the
 * tab strip's and predefined combo's templates, the replace box's history, licence gating of the
 * edit controls, Save As, Export text, Undo/Redo (with a progress window for long runs), and the
 * save-or-discard question for edited tabs at close and at exit. Editors (EditModeController) are
 * registered per tab in _editors.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolneRel.Editor.Core;
using SolneRel.Pro.Core;
using SolneRel.Services;
using SolneRel.ViewModels;

namespace SolneRel.Pro.App.Views;

public partial class ProMainView
{
    private void InitEditUi()
    {
        TabStripControl.ItemsPanel = TabItemsPanelTemplate;
        TabStripControl.ItemTemplate = TabHeaderTemplate;
        PredefinedCombo.ItemTemplate = new FuncDataTemplate<PredefinedFilter>((_, _) => BuildPredefinedRowTemplate());
        PredefinedCombo.SelectionBoxItemTemplate = new FuncDataTemplate<PredefinedFilter>((_, _) => BuildPredefinedSelectionTemplate());
        ReplaceBox.ItemsSource = _replaceHistory;
    }

    /// <summary>Edit controls show only with an editing licence and an edited tab.</summary>
    private void ApplyEditLicenseGating(LicenseFeatures f)
    {
        ReplaceBox.IsVisible = f.CanEdit && ActiveEditor is not null;
    }

    /// <summary>The active tab's .uwvz: the file itself, or the index beside it; null when there is none.</summary>
    private string? ActiveTabUwvzPath()
    {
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
            DefaultExtension = extension,
        });
        return file?.TryGetLocalPath();
    }

    private async Task SaveAsAsync()
    {
        if (_vm?.ActiveTab is not { } tab || ActiveEditor is not { } editor) return;
        await SaveEditorAsync(tab, editor, ask: true);
    }

    /// <summary>Writes an edited tab to a .uwvz (asking where when <paramref name="ask"/>); false when it did not.</summary>
    private async Task<bool> SaveEditorAsync(DocumentTabViewModel tab, EditModeController editor, bool ask = false)
    {
        var target = ActiveTabUwvzPath() ?? SidecarFiles.CompressedCachePathFor(tab.FilePath);
        if (ask)
        {
            if (await PickSavePathAsync(target, "uwvz") is not { } picked) return false;
            target = picked;
        }
        double fraction = 0;
        _editOpCts = new CancellationTokenSource();
        BeginTaskProgress(EditT("保存: ", "Save: ") + Path.GetFileName(target), () => (fraction, ""), _editOpCts.Cancel);
        try
        {
            await editor.SaveAsync(target, new ThreadSafeProgress(v => fraction = v), _editOpCts.Token);
            EndTaskProgress(EditT("保存しました", "Saved"), null);
            OperationLog.Add("保存: " + Path.GetFileName(target), "Saved: " + Path.GetFileName(target));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            EndTaskProgress(null, null);
            ShowSaveFailure(EditT("保存できませんでした: ", "Could not save: ") + ex.Message);
            return false;
        }
    }

    private async Task ExportTextAsync()
    {
        if (ActiveTabUwvzPath() is not { } uwvz) return;
        var original = FileActions.OriginalOf(uwvz) ?? uwvz + ".txt";
        if (await PickSavePathAsync(original, "txt") is not { } target) return;
        double fraction = 0;
        _editOpCts = new CancellationTokenSource();
        BeginTaskProgress(EditT("書き出し: ", "Export: ") + Path.GetFileName(target), () => (fraction, ""), _editOpCts.Cancel);
        try
        {
            await EditorIo.ExportTextAsync(uwvz, target, applyEdits: ActiveEditor is not null,
                new ThreadSafeProgress(v => fraction = v), _editOpCts.Token);
            EndTaskProgress(EditT("書き出しました", "Exported"), null);
            OperationLog.Add("書き出し: " + Path.GetFileName(target), "Exported: " + Path.GetFileName(target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            EndTaskProgress(null, null);
            ShowSaveFailure(EditT("書き出せませんでした: ", "Could not export: ") + ex.Message);
        }
    }

    private async Task UndoRedoAsync(bool redo)
    {
        if (ActiveEditor is not { } editor) return;
        int steps = redo ? editor.RedoCount : editor.UndoCount;
        EditProgress progress = default;
        if (steps > UndoProgressThreshold)
            BeginTaskProgress(redo ? EditT("やり直し", "Redo") : EditT("元に戻す", "Undo"),
                () => (progress.Total > 0 ? (double)progress.Done / progress.Total : 0, $"{N(progress.Done)} / {N(progress.Total)}"), null);
        await editor.UndoRedoAsync(redo, new ThreadSafeDetail(p => progress = p));
        if (steps > UndoProgressThreshold) EndTaskProgress(null, null);
        TextView.Refresh();
        UpdateStatus();
    }

    private async Task<SaveChoice> AskSaveAsync(DocumentTabViewModel tab)
    {
        if (ConfirmForTests is { } test) return await test(tab.Title) ? SaveChoice.Save : SaveChoice.Discard;
        if (TopLevel.GetTopLevel(this) is not Window owner) return SaveChoice.Cancel;
        return await AskAsync(owner, EditT($"{tab.Title} の編集を保存しますか？", $"Save the edits to {tab.Title}?"),
            EditT("保存", "Save"), EditT("保存しない", "Don't save"), EditT("キャンセル", "Cancel"));
    }

    /// <summary>Asks about every edited tab before exit; false when the user cancelled.</summary>
    private async Task<bool> CloseAllEditors()
    {
        foreach (var (tab, editor) in _editors.ToList())
        {
            if (!editor.HasUnsavedEdits) continue;
            if (_vm is not null) _vm.ActiveTab = tab;
            var choice = await AskSaveAsync(tab);
            if (choice == SaveChoice.Cancel) return false;
            if (choice == SaveChoice.Save && !await SaveEditorAsync(tab, editor)) return false;
        }
        foreach (var editor in _editors.Values) await editor.DisposeAsync();
        _editors.Clear();
        return true;
    }
}
