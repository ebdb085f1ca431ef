/*
 * Settings the command line reads from the window's settings file (ui_state.json in the per-user
 * application-data folder named by the app): the search hit ceiling the user set in the window.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneRel.Core.Cli;

public static class CliSettings
{
    /// <summary>ウィンドウで設定した検索の最大ヒット数。未設定・読めないときは 0。</summary>
    public static int ReadSearchMaxHits(string appFolder)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            appFolder, "ui_state.json");
        try
        {
            if (!SmallFile.CanRead(path, 16 * 1024 * 1024))
                return 0;
            return JsonNode.Parse(SmallFile.ReadText(path, 16 * 1024 * 1024)) is JsonObject o
                   && o["search_max_hits"] is JsonValue v && v.TryGetValue<int>(out var hits)
                ? hits
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return 0;
        }
    }
}
