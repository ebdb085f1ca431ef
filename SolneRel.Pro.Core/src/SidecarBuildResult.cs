namespace SolneRel.Pro.Core;

/// <summary>The outcome of building a sidecar: what the created file covers.</summary>
/// <param name="SourceLength">The length of the source file at the time.</param>
/// <param name="TotalLines">How many lines the source file has.</param>
/// <param name="CheckpointCount">How many line checkpoints were stored.</param>
/// <param name="BlockCount">How many blocks the source file was cut into.</param>
/// <param name="CompressedLength">The length of the created file.</param>
public sealed record SidecarBuildResult(long SourceLength, long TotalLines, int CheckpointCount,
    int BlockCount, long CompressedLength);
