/*
 * The program's start. "uvg mcp ..." runs the MCP server over standard input and output,
 * "uvg convert FILE..." builds each file's .uwvz index, "--help" prints the commands, and
 * "uvg PATTERN [STAGE...] FILE..." (a first argument that is no file, command or option, then at
 * least one more) searches the files; anything else (no argument, files to open, or the
 * --uvp-open / --uvp-pipeline hand-off) opens the window. StartsScreen, IsSearch and Japanese are
 * read by ProAppHooks' module initializer before Main runs, so they depend on nothing that Main
 * sets up.
 */
using System.Globalization;
using Avalonia;
using SolneRel.Core.Cli;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Pro.Core.Mcp;

namespace SolneRel.Pro.App;

public static class Program
{
    /// <summary>日本語 UI のとき true（UI カルチャで判定）。</summary>
    public static bool Japanese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";

    /// <summary>
    /// True when this command line may open a window: no argument, a file to open, or a GUI
    /// hand-off option. False for the commands that run in the terminal.
    /// </summary>
    public static bool StartsScreen(string? arg1) =>
        arg1 is not ("mcp" or "convert" or "--help" or "-h" or "help");

    /// <summary>
    /// True when this command line is a search: its first argument is no command, no option and no
    /// file to open, and at least one argument (a file) follows it.
    /// </summary>
    public static bool IsSearch(IReadOnlyList<string> args) =>
        args.Count >= 2 && StartsScreen(args[0]) && !args[0].StartsWith("--", StringComparison.Ordinal) && !File.Exists(args[0]);

    [STAThread]
    public static int Main(string[] args)
    {
        string? arg1 = args.Length > 0 ? args[0] : null;
        SolneRel.Pro.Core.LicenseText.English = !Japanese;
        if (!StartsScreen(arg1))
        {
            return arg1 switch
            {
                "mcp" => RunMcp(args),
                "convert" => RunConvert(args[1..]),
                _ => Help(Console.Out),
            };
        }
        if (IsSearch(args)) return RunSearch(args);
        ProApp.LaunchFileArgs = args;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>The program's version, as "uvg mcp" reports it.</summary>
    public static string Version =>
        typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>"uvg mcp ...": the MCP server over standard input and output until stdin ends.</summary>
    private static int RunMcp(string[] args)
    {
        UvgMcpServer.PrepareProcess();
        return UvgMcpServer.Run(args[1..], Console.OpenStandardInput(), Console.OpenStandardOutput(), Console.Error,
            CliEnvironment.DefaultLicense, Version);
    }

    private static int RunConvert(string[] files) => ConvertCommand.Run(files, Console.Out, Console.Error);

    /// <summary>"uvg PATTERN [STAGE...] FILE...": the search, with the licence and hit ceiling of <see cref="CliEnvironment"/>.</summary>
    private static int RunSearch(string[] args) =>
        SearchCommand.Run(args, new CliEnvironment { StdOut = Console.OpenStandardOutput(), StdErr = Console.Error });

    private static int Help(TextWriter o)
    {
        bool ja = Japanese;
        o.WriteLine(ja ? "使い方:" : "Usage:");
        o.WriteLine(ja ? "  uvg [ファイル...]                 ウィンドウで開く" : "  uvg [FILE...]                    open the files in the window");
        o.WriteLine(ja ? "  uvg convert ファイル...           ファイル.uwvz を作る" : "  uvg convert FILE...              build FILE.uwvz for each file");
        o.WriteLine(ja ? "  uvg 検索語 [-i -E -w -v] [段...] ファイル...  ファイルを検索する（段: -grep 語 [-i -E -w -v], -head N, -tail N, -uniq キー, -sort キー, -seq A,B, -range [--range-max N], -format 雛形, -mask 式 文字列）"
            : "  uvg PATTERN [-i -E -w -v] [STAGE...] FILE...  search the files (STAGE: -grep P [-i -E -w -v], -head N, -tail N, -uniq KEY, -sort KEY, -seq A,B, -range [--range-max N], -format TEMPLATE, -mask RX TEXT)");
        o.WriteLine(ja ? "  uvg mcp --allow フォルダ [...]    AI ツール向け MCP サーバー" : "  uvg mcp --allow DIR [...]        the MCP server for AI tools");
        string rules = CliHelpTopics.FileRulesText(ja);
        if (rules.Length > 0) o.WriteLine(rules);
        return 0;
    }
}
