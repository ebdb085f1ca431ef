namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Marks a section boundary in the pipeline, with a cap on its line count.
/// </summary>
/// <param name="MaxLines">Per-section cumulative cap.</param>
public sealed record RangeStage(int MaxLines = RangeStage.DefaultMaxLines) : PipelineStage
{
    /// <summary>Default per-section cumulative cap.</summary>
    public const int DefaultMaxLines = 100000;

    /// <inheritdoc/>
    public override string Describe()
        => MaxLines == DefaultMaxLines
            ? "-range"
            : $"-range --range-max {MaxLines}";
}
