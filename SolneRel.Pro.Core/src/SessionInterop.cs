/*
 * The Pro layer's hand on a base DocumentSession: it injects a persisted .uwvz line index, shows
 * the sidecar build's progress, and feeds the parallel search's hits into the session's search
 * state, so the views see Pro work through the same session members and events.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class SessionInterop
{
    /// <summary>
    /// Uses <paramref name="index"/> as the session's line index. False when it does not describe
    /// the session's bytes (other length, BOM or line count).
    /// </summary>
    public static bool TryInjectIndex(DocumentSession session, PersistedLineIndex index)
    {
        if (index.FileLength != session.Source.Length || index.BomLength != session.Document.BomLength) return false;
        return session.TryInjectCheckpoints(index.GetCheckpoint, index.CheckpointCount, index.BlockLines,
            index.TotalLines, index.FileLength);
    }

    public static void SetIndexing(DocumentSession session, bool active, double fraction) => session.SetIndexing(active, fraction);

    public static void RaiseIndexCompleted(DocumentSession session) => session.RaiseIndexCompleted();

    public static bool TryBeginSearch(DocumentSession session, SearchOptions options) => session.TryBeginSearch(options);

    public static void AppendHits(DocumentSession session, IReadOnlyList<long> hits) => session.AppendHits(hits);

    public static void SetSearchProgress(DocumentSession session, double fraction) => session.SetSearchProgress(fraction);

    public static void CompleteSearch(DocumentSession session, bool truncated) => session.CompleteSearch(truncated);
}
