/*
 * The file picker used by Open (ProApp.DocumentOpener); tests put their own in its place.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SolneRel.Pro.App;

/// <summary>Asks the user for files to open.</summary>
public class DocumentOpener
{
    /// <summary>The chosen paths; empty when the picker was cancelled.</summary>
    public virtual async Task<IReadOnlyList<string>> PickPathsAsync(TopLevel top)
    {
        bool ja = Program.Japanese;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = ja ? "ファイルを開く" : "Open files",
            AllowMultiple = true,
        });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }
}
