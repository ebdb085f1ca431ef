/*
 * What the window's parts share: the launch arguments, open requests queued before the main view
 * has loaded, and the hooks through which the menu asks the main view to act (the view sets them
 * when it loads; a hook that is still null does nothing).
 */
namespace SolneRel.Pro.App;

public static partial class ProApp
{
    /// <summary>起動時の引数（ファイル、--uvp-open、--uvp-pipeline）。</summary>
    public static string[]? LaunchFileArgs { get; set; }

    private static readonly List<string> PendingOpen = new();

    public static Func<IEnumerable<string>, Task>? RequestOpenFiles { get; set; }
    public static Action? RequestOpenFile { get; set; }
    public static Action? RequestCommandLine { get; set; }
    public static Func<Task>? RequestSaveAs { get; set; }
    public static Func<Task>? RequestExportText { get; set; }
    public static Func<Task>? RequestUndo { get; set; }
    public static Func<Task>? RequestRedo { get; set; }
    public static Action? RequestCloseTab { get; set; }
    public static Action? RequestCloseAll { get; set; }
    public static Action? RequestSaveSession { get; set; }
    /// <summary>Asks to save or discard every edited tab; false means the user cancelled.</summary>
    public static Func<Task<bool>>? RequestCloseEditors { get; set; }
    public static Func<bool>? CanSave { get; set; }
    public static Func<bool>? CanExportText { get; set; }
    public static Func<bool>? CanUndo { get; set; }
    public static Func<bool>? CanRedo { get; set; }

    /// <summary>Opens the paths now when the main view listens, else queues them for it.</summary>
    public static Task OpenFilesAsync(IEnumerable<string> paths)
    {
        if (RequestOpenFiles is { } open) return open(paths);
        lock (PendingOpen) PendingOpen.AddRange(paths);
        return Task.CompletedTask;
    }

    /// <summary>The paths queued before the main view loaded; the queue is emptied.</summary>
    public static string[] TakePendingOpen()
    {
        lock (PendingOpen)
        {
            var paths = PendingOpen.ToArray();
            PendingOpen.Clear();
            return paths;
        }
    }
}
