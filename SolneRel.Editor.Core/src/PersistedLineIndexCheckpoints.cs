using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// Adapts SolneRel's on-disk line index to the <see cref="ILineCheckpoints"/> seek-table shape:
/// an ascending view of absolute byte offsets at fixed newline intervals, read from the
/// persisted index rather than held in memory.
/// </summary>
public sealed class PersistedLineIndexCheckpoints(PersistedLineIndex index) : ILineCheckpoints
{
    /// <summary>Newlines per checkpointed block -- <see cref="PersistedLineIndex.BlockLines"/>.</summary>
    public int BlockLines => index.BlockLines;

    /// <summary>Number of entries -- <see cref="PersistedLineIndex.CheckpointCount"/>.</summary>
    public int CheckpointCount => index.CheckpointCount;

    /// <summary>Entry k's byte offset -- <see cref="PersistedLineIndex.GetCheckpoint"/>.</summary>
    public long GetCheckpoint(int k) => index.GetCheckpoint(k);
}
