/*
 * The result of the first scan over a document (PrescanCollector): the hit line starts and line
 * numbers in step, their texts while the text budget held, whether the scan stopped early, and
 * how long it took.
 */
namespace SolneRel.Pro.Core.Investigation;

/// <summary>First-scan hits: offsets and lines in step; Texts parallel to them, or null when dropped.</summary>
public sealed record Prescan(long[] Hits, long[] Lines, string[]? Texts, bool Truncated, double Seconds);
