/*
 * What the Pro layer keeps per open session (ProDocuments.GetState): the source path, the .uwvz
 * used as search source, the background sidecar build, the running search and its last full scan.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class ProSessionState
{
    /// <summary>The file on disk the session shows (null for a .uwvz opened on its own).</summary>
    public string? SourcePath { get; set; }
    /// <summary>The .uwvz read by searches while it still matches the source.</summary>
    public CompressedByteSource? SearchSource { get; set; }
    /// <summary>Source length and write time when <see cref="SearchSource"/> was attached.</summary>
    public (long Length, long Ticks) SearchSourceKey { get; set; }
    /// <summary>A half-made sidecar (or only a legacy .uwvidx) lies beside the source.</summary>
    public bool HasStaleSidecars { get; set; }
    /// <summary>Shards a search of this session is split into.</summary>
    public int SearchShardCount { get; set; } = 1;
    /// <summary>The session shows a .uwvz without its source.</summary>
    public bool IsStandalone { get; set; }
    /// <summary>The user declined rebuilding the sidecar: index in memory only.</summary>
    public bool RebuildDeclined { get; set; }

    public Task? BuildTask { get; set; }
    public CancellationTokenSource? BuildCts { get; set; }
    /// <summary>How far the running (or stopped) sidecar build got.</summary>
    public PartialSidecar? BuildPartial { get; set; }

    public CancellationTokenSource? ConvertCts { get; set; }
    public Task? ConvertTask { get; set; }

    public CancellationTokenSource? SearchCts { get; set; }
    public Task? SearchTask { get; set; }
    /// <summary>The hits of the last complete scan, kept for reuse with <see cref="LastScanOptions"/>.</summary>
    public ParallelSearchService.ScanHits? LastScan { get; set; }
    public SearchOptions? LastScanOptions { get; set; }
    /// <summary>Hits counted so far by the running search (shown before they are all delivered).</summary>
    public long LiveHitCount { get; set; }
    /// <summary>The tab is closing: a stopped build is discarded, not resumed.</summary>
    public bool Closing { get; set; }
}
