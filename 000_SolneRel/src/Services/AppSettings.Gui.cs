/*
 * The viewer's part of the saved settings: recent and favourite files, search history, predefined
 * filters, highlighter sets, Command Mode, and the tabs open at the last exit (restored at start).
 */
namespace SolneRel.Services;

public partial class AppSettings
{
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

/// <summary>One tab of the saved session: its file, the 0-based line it showed, and whether it was the active tab.</summary>
public sealed class SessionTab
{
    public string Path { get; set; } = "";
    public long Line { get; set; }
    public bool Active { get; set; }
}
