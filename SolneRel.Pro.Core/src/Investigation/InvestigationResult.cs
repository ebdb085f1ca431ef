/*
 * What InvestigationEngine.RunAsync gives back. Lines, Hits and Texts are parallel: the kept
 * lines (0-based numbers), their line-start byte offsets, and their texts when the engine still
 * holds them. Sequences and Blocks are filled for the seq and seq+range shapes, Ranking for a
 * trailing uniq. Count is the number of the shape's units. Instances are never changed after the
 * engine makes them, so callers may keep and share them.
 */
namespace SolneRel.Pro.Core.Investigation;

public sealed class InvestigationResult
{
    /// <summary>The output shape (PipelineRules.Validate).</summary>
    public required PipelineShape Shape { get; init; }

    /// <summary>Kept lines, ascending except for SortedLines.</summary>
    public IReadOnlyList<long> Lines { get; init; } = [];

    /// <summary>Line-start byte offsets, parallel to <see cref="Lines"/>.</summary>
    public IReadOnlyList<long> Hits { get; init; } = [];

    /// <summary>Line texts parallel to <see cref="Lines"/>, or null when they were not kept.</summary>
    public IReadOnlyList<string>? Texts { get; init; }

    /// <summary>One entry per found sequence: the line of each word.</summary>
    public IReadOnlyList<long[]> Sequences { get; init; } = [];

    /// <summary>Inclusive 0-based line ranges, one per block.</summary>
    public IReadOnlyList<(long First, long Last)> Blocks { get; init; } = [];

    /// <summary>The values a trailing uniq ranked, or null without one.</summary>
    public TallyResult? Ranking { get; init; }

    /// <summary>Units of the shape: lines, sequences, blocks, or distinct values for a ranking.</summary>
    public long Count { get; init; }

    /// <summary>The scan stopped before the end (the hit limit), so counts are not the whole.</summary>
    public bool Truncated { get; init; }

    /// <summary>The first scan reached maxHits.</summary>
    public bool HitLimitReached { get; init; }

    /// <summary>The ranking reached its distinct-value limit.</summary>
    public bool TallyLimitReached { get; init; }

    /// <summary>Things the caller must tell the user (Japanese, English).</summary>
    public IReadOnlyList<(string Ja, string En)> Notices { get; init; } = [];

    /// <summary>Seconds the run took.</summary>
    public double Seconds { get; init; }
}
