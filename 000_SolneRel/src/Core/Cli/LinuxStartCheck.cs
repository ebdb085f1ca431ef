/*
 * Before a window is opened on Linux: with no X11 or Wayland display there is nothing to show the
 * window on, so the check prints why (and what to run instead) and gives the exit code to end with.
 * With a display it gives null and start-up goes on.
 */
namespace SolneRel.Core.Cli;

public static class LinuxStartCheck
{
    /// <summary>Exit code when no display can be found.</summary>
    public const int NoDisplayExit = 3;

    public static int? Run(string appName, string cliName, bool japanese, string productId)
    {
        if (!OperatingSystem.IsLinux()) return null;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
            return null;
        Console.Error.WriteLine(japanese
            ? $"{appName}: 画面（DISPLAY / WAYLAND_DISPLAY）が見つからないため、ウィンドウを開けません。\n" +
              $"  画面のない環境では xvfb-run -a {cliName} で起動するか、{cliName} --help のコマンドを使ってください。"
            : $"{appName}: no display (DISPLAY / WAYLAND_DISPLAY) was found, so no window can open.\n" +
              $"  On a machine with no display, start it with xvfb-run -a {cliName}, or use the commands of {cliName} --help.");
        return NoDisplayExit;
    }
}
