/*
 * The program's settings, kept as one JSON file (ui_state.json) in the per-user application-data
 * folder named after the product, the same folder that holds the licence records. Load gives the
 * stored settings, or defaults when the file is missing or unreadable; Save writes them back.
 * It holds the licence records, and the viewer's part: recent and favourite files, search history,
 * predefined filters, highlighter sets, Command Mode, and the tabs open at the last exit (restored
 * at start).
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolneRel.Core;

namespace SolneRel.Services;

public class AppSettings
{
    /// <summary>設定フォルダ名（製品 id）。ライセンスの保存先も同じフォルダ。</summary>
    public const string AppFolder = "SolneRelPro";

    public const string FileName = "ui_state.json";

    private const int MaxBytes = 16 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>設定ファイルの場所（読むたびに環境から求める）。</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        AppFolder, FileName);

    /// <summary>旧形式の単一キーと、初回起動（試用開始）の記録。</summary>
    public LicenseData License { get; set; } = new();

    /// <summary>保存済みの設定。ファイルがない・読めない・壊れているときは既定値。</summary>
    public static AppSettings Load()
    {
        try
        {
            var path = FilePath;
            if (SmallFile.CanRead(path, MaxBytes)
                && JsonSerializer.Deserialize<AppSettings>(SmallFile.ReadText(path, MaxBytes), Options) is { } s)
                return s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    /// <summary>ファイルへ書く。書けないときは黙って諦める（設定は次の保存で再挑戦）。</summary>
    public void Save()
    {
        try
        {
            SmallFile.WriteText(FilePath, JsonSerializer.Serialize(this, Options), MaxBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private const int MaxRecent = 20;
    private const int MaxHistory = 50;

    public List<string> RecentFiles { get; set; } = new();
    public List<string> FavoriteFiles { get; set; } = new();
    public List<string> SearchHistory { get; set; } = new();
    public List<PredefinedFilter> PredefinedFilters { get; set; } = new();
    /// <summary>Names of the predefined templates already added once (a deleted template stays deleted).</summary>
    public List<string> TemplatesAdded { get; set; } = new();
    public HighlighterConfig Highlighters { get; set; } = new();
    public bool CommandModeEnabled { get; set; } = true;
    /// <summary>The tabs open when the program last closed, with the line each showed.</summary>
    public List<SessionTab> SessionTabs { get; set; } = new();

    /// <summary>Puts <paramref name="pattern"/> first in the history, once.</summary>
    public void PushSearchHistory(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return;
        SearchHistory.Remove(pattern);
        SearchHistory.Insert(0, pattern);
        if (SearchHistory.Count > MaxHistory) SearchHistory.RemoveRange(MaxHistory, SearchHistory.Count - MaxHistory);
    }

    /// <summary>Puts <paramref name="path"/> first among the recent files, once.</summary>
    public void PushRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecent) RecentFiles.RemoveRange(MaxRecent, RecentFiles.Count - MaxRecent);
    }

    /// <summary>Whether <paramref name="path"/> is a favourite.</summary>
    public bool IsFavorite(string path) =>
        FavoriteFiles.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops recent and favourite files that no longer exist.</summary>
    public void PruneMissing()
    {
        RecentFiles.RemoveAll(p => !File.Exists(p));
        FavoriteFiles.RemoveAll(p => !File.Exists(p));
    }
}

/// <summary>設定に残る旧形式の単一ライセンスと、初回起動の時刻とその封印。</summary>
public sealed class LicenseData
{
    public string? Key { get; set; }
    public string? ActivationId { get; set; }
    public string? LastStatus { get; set; }
    public long FirstRunUtcTicks { get; set; }
    public string? FirstRunSeal { get; set; }
}

/// <summary>One tab of the saved session: its file, the 0-based line it showed, and whether it was the active tab.</summary>
public sealed class SessionTab
{
    public string Path { get; set; } = "";
    public long Line { get; set; }
    public bool Active { get; set; }
}
