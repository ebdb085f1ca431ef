/*
 * What Tally gives back: the ranked values with their counts, the number of (line, value) pairs
 * counted, the lines looked at, how many distinct values were kept, the count of the values below
 * the top, and whether the distinct-value limit cut new values off (and how many such pairs).
 */
namespace SolneRel.Pro.Core;

/// <summary>One ranked value and how many lines held it.</summary>
public sealed record TallyEntry(string Value, long Count);

/// <summary>A tally: <paramref name="Top"/> in rank order, totals over every value.</summary>
public sealed record TallyResult(IReadOnlyList<TallyEntry> Top, long TotalMatches, long Scanned, int Distinct,
    long OtherCount, bool Truncated, long Dropped);
