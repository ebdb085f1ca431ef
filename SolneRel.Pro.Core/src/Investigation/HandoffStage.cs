/*
 * Bundles two long arrays, Hits and Lines, with a Truncated flag into one record.
 */
namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Record equality compares the two arrays by reference, not by their contents.
/// </summary>
public sealed record HandoffStage(
    long[] Hits,
    long[] Lines,
    bool Truncated);
