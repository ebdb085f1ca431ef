/*
 * Runs once when the assembly loads and sets up the paid edition's start-up state. On Linux, when
 * this assembly is the entry point and the command line may open a window, a start check can end
 * the process first. Otherwise it installs the core hooks, adds the English and Japanese string
 * tables to the shared localizer, and sets the rule that maps a ".uwvz" path to its original path.
 */
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using SolneRel.Localization;
using SolneRel.Pro.Core;
using SolneRel.Services;

namespace SolneRel.Pro.App;

/// <summary>
/// SolneRel.Pro.App の初期化フック。
///
/// SolneRel.Pro.App.dll が読み込まれた時点で、Pro 固有 UI 資源の登録だけを行います。
/// AppMenu.HelpItems は触りません（標準 6 項目構造を保つ）。
/// </summary>
public static class ProAppHooks
{
    /// <summary>
    /// Set from 0 to 1 by the first call, so later calls do nothing.
    /// </summary>
    private static int _installed;

    /// <summary>
    /// アセンブリ独立リソース（ProStrings*.resx → SolneRel.Pro.App.Localization.ProStrings*）を
    /// Localizer に追加し、SolneRel 共通側の解決委譲を登録します。
    /// </summary>
    [ModuleInitializer]
    public static void Install()
    {
        // Exchange returns the old value, so a second or concurrent call sees 1 and returns.
        if (Interlocked.Exchange(ref _installed, 1) == 1) { return; }

        // Runs before any registration, so a failed check exits before the core hooks are
        // installed.
        ExitIfLinuxCannotShow();

        ProCoreHooks.Install();

        Assembly asm = typeof(ProAppHooks).Assembly;
        Localizer.Instance.AddResources(
            new ResourceManager("SolneRel.Pro.App.Localization.ProStrings", asm),
            new ResourceManager("SolneRel.Pro.App.Localization.ProStringsJa", asm));

        // 元ファイル解決：暗号化ファイルパスから Original プロパティに相当するパスを返す
        const string ext = ".uwvz";
        // Example: "a.txt.uwvz" gives "a.txt", and ".UWVZ" matches too because the comparison
        // ignores case. Any other path gives null.
        FileActions.OriginalOf = path =>
            path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
                ? path[..^ext.Length]
                : null;
    }

    /// <summary>
    /// Linux で画面を表示できない場合に、起動チェックの終了コードでプロセスを終了します。
    /// </summary>
    private static void ExitIfLinuxCannotShow()
    {
        if (!OperatingSystem.IsLinux()) { return; }

        // 自分のアセンブリがエントリポイントのときだけ働く。
        // 他アセンブリ経由でこの初期化が走ったときは何もしない。
        if (ReferenceEquals(Assembly.GetEntryAssembly(), typeof(ProAppHooks).Assembly))
        {
            string[] argv = Environment.GetCommandLineArgs();
            // The first user argument, or null when there are no arguments.
            string? arg1 = argv.Length > 1 ? argv[1] : null;

            // GUI を起動しうるとき限定で判定する
            if (Program.StartsScreen(arg1) && !Program.IsSearch(argv[1..]))
            {
                int? code = SolneRel.Core.Cli.LinuxStartCheck.Run(
                    "UwVGrep",
                    "uvg",
                    Program.Japanese,
                    "SolneRelPro");
                // A null code lets start-up continue, and any integer ends the process with that
                // exit code.
                if (code is int exitCode) { Environment.Exit(exitCode); }
            }
        }
    }
}
