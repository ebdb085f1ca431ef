/*
 * The program's start. "uvg mcp ..." runs the MCP server over standard input and output,
 * "uvg convert FILE..." builds each file's .uwvz index, "--help" prints the commands; anything
 * else (no argument, files to open, or the --uvp-open / --uvp-pipeline hand-off) opens the window.
 * StartsScreen and Japanese are read by ProAppHooks' module initializer before Main runs, so they
 * depend on nothing that Main sets up.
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

    private static int Help(TextWriter o)
    {
        bool ja = Japanese;
        o.WriteLine(ja ? "使い方:" : "Usage:");
        o.WriteLine(ja ? "  uvg [ファイル...]                 ウィンドウで開く" : "  uvg [FILE...]                    open the files in the window");
        o.WriteLine(ja ? "  uvg convert ファイル...           ファイル.uwvz を作る" : "  uvg convert FILE...              build FILE.uwvz for each file");
        o.WriteLine(ja ? "  uvg mcp --allow フォルダ [...]    AI ツール向け MCP サーバー" : "  uvg mcp --allow DIR [...]        the MCP server for AI tools");
        string rules = CliHelpTopics.FileRulesText(ja);
        if (rules.Length > 0) o.WriteLine(rules);
        return 0;
    }
}
