/*
 * The -seq stage's search: given, for each word w1..wn, the ascending line numbers holding it, it
 * finds the occurrences w1 < w2 < ... < wn in order. After a sequence ends the search resumes on
 * the next line, so sequences never overlap. When a first word appears again before the second,
 * the later one starts the sequence (a restarted job starts at its last "start"). With a partOf
 * delegate, a sequence stays inside one inner file of a merged .uwvz.
 */
namespace SolneRel.Pro.Core.Investigation;

/// <summary>One found sequence: the line of each word, in word order.</summary>
public sealed record SequenceMatch(long[] Positions);

public static class SequenceSearch
{
    /// <summary>
    /// The sequences in <paramref name="presence"/> (one ascending line list per word).
    /// <paramref name="maxSpan"/> caps the lines from the first word to the last; 0 means no cap.
    /// </summary>
    public static List<SequenceMatch> Run(IReadOnlyList<IReadOnlyList<long>> presence, int maxSpan,
        Func<long, int>? partOf = null)
    {
        var found = new List<SequenceMatch>();
        int n = presence.Count;
        if (n == 0 || presence.Any(p => p.Count == 0))
            return found;
        var at = new int[n];
        long after = -1;
        while (true)
        {
            // The first word: its first line after the last sequence.
            int i0 = Next(presence[0], ref at[0], after);
            if (i0 < 0) break;
            long first = presence[0][i0];
            // The second word's line fixes the end of the first step; the last first-word line
            // before it is where the sequence starts.
            var positions = new long[n];
            long previous = first;
            bool complete = true;
            for (int w = 1; w < n; w++)
            {
                int iw = Next(presence[w], ref at[w], previous);
                if (iw < 0) { complete = false; break; }
                long line = presence[w][iw];
                if (w == 1)
                {
                    while (at[0] + 1 < presence[0].Count && presence[0][at[0] + 1] < line) at[0]++;
                    first = presence[0][at[0]];
                }
                positions[w] = line;
                previous = line;
            }
            if (!complete) break;
            positions[0] = first;
            bool sameFile = partOf == null || partOf(first) == partOf(positions[n - 1]);
            bool inSpan = maxSpan <= 0 || positions[n - 1] - first < maxSpan;
            if (sameFile && inSpan)
            {
                found.Add(new SequenceMatch(positions));
                after = positions[n - 1];
            }
            else
            {
                // Not a sequence from this start: try again from the next first-word line.
                after = first;
            }
        }
        return found;
    }

    /// <summary>Index of the first value above <paramref name="after"/>, from <paramref name="index"/> on; -1 when none.</summary>
    static int Next(IReadOnlyList<long> lines, ref int index, long after)
    {
        while (index < lines.Count && lines[index] <= after) index++;
        return index < lines.Count ? index : -1;
    }
}
