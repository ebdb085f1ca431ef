namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Replaces text that matches <paramref name="Pattern"/> with
/// <paramref name="Replacement"/>.
/// </summary>
public sealed record MaskStage(
    string Pattern,
    string Replacement) : PipelineStage
{
    /// <inheritdoc/>
    public override string Describe()
        => $"-mask {Pattern} {Replacement}";
}
