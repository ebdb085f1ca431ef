namespace SolneRel.Pro.Core.Investigation;

/// <summary>An index's own forecast for one merged query: the plan
/// <see cref="Kind"/>, a human-readable <see cref="Text"/> explaining it, and the
/// <see cref="IndexPath"/> of the index it applies to.</summary>
public sealed record IndexForecast(MergedPlanKind Kind, string Text, string IndexPath);
