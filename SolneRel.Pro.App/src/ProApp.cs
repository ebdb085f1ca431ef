/*
 * What the window's parts share: the launch arguments, the settings loaded once, the licence
 * service, open requests queued before the main view has loaded, the file picker used by Open, and
 * the hooks through which the menu and other windows ask the main view to act (the view sets them
 * when it loads; a hook that is still null does nothing).
 */
using SolneRel.Pro.App.Services;
using SolneRel.Services;

namespace SolneRel.Pro.App;

public static class ProApp
{
    /// <summary>起動時の引数（ファイル、--uvp-open、--uvp-pipeline）。</summary>
    public static string[]? LaunchFileArgs { get; set; }

    /// <summary>読み込んだ設定（保存は <see cref="AppSettings.Save"/>）。</summary>
    public static AppSettings Settings { get; } = AppSettings.Load();

    /// <summary>ライセンス（機能の可否・状態表示・登録と解除）。<see cref="StartLicense"/> が作る。</summary>
    public static LicenseService License { get; private set; } = null!;

    public static DocumentOpener DocumentOpener { get; set; } = new();

    /// <summary>Adds a pattern to the search history (set by the main view).</summary>
    public static Action<string>? PushSearchHistory { get; set; }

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

    /// <summary>
    /// Makes the licence service as the window starts: it reads the stored keys, settles the
    /// first-run record and works out the features; a stored key due for its periodic check is
    /// revalidated in the background (Changed tells the views the outcome).
    /// </summary>
    public static void StartLicense()
    {
        License = new LicenseService(Settings);
        if (License.ShouldRevalidate())
            _ = License.ValidateAsync();
    }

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
