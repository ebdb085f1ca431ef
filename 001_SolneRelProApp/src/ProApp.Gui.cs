/*
 * The main view's share of ProApp: the file picker used by Open, and the hook through which other
 * windows add to the search history (the main view sets it). The settings are ProApp.Settings.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SolneRel.Pro.App;

public static partial class ProApp
{
    public static DocumentOpener DocumentOpener { get; set; } = new();

    /// <summary>Adds a pattern to the search history (set by the main view).</summary>
    public static Action<string>? PushSearchHistory { get; set; }
}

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
