/*
 * Reads many lines of a session at once: offsets to line numbers and back, and the text of the
 * lines at given offsets, in batches that come back in input order while the lines inside a batch
 * are read in parallel.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public sealed class BulkLineReader
{
    /// <summary>Lines per batch handed back by <see cref="Map{T}"/> and <see cref="ReadLines"/>.</summary>
    public const int BatchLines = 4096;

    private readonly LineDocument _doc;

    private BulkLineReader(LineDocument doc) => _doc = doc;

    public static BulkLineReader For(DocumentSession session) => new(session.Document);

    /// <summary>The 0-based line of each byte offset, in the same order.</summary>
    public long[] OffsetsToLines(ReadOnlySpan<long> offsets, IProgress<double>? progress, CancellationToken ct)
    {
        var lines = new long[offsets.Length];
        for (int i = 0; i < offsets.Length; i++)
        {
            if ((i & 1023) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report((double)i / offsets.Length); }
            lines[i] = _doc.LineIndexOfOffset(offsets[i]);
        }
        return lines;
    }

    /// <summary>The start offset of each 0-based line, in the same order.</summary>
    public long[] LinesToOffsets(IReadOnlyList<long> lines, Action<double>? progress, CancellationToken ct)
    {
        var offsets = new long[lines.Count];
        Parallel.For(0, lines.Count, new ParallelOptions { CancellationToken = ct }, i => offsets[i] = _doc.LineStartOffset(lines[i]));
        progress?.Invoke(1.0);
        return offsets;
    }

    /// <summary>The text of the line at each offset (line starts), in batches in input order.</summary>
    public IEnumerable<string[]> ReadLines(long[] offsets, Action<double>? progress, CancellationToken ct)
        => Map(offsets, line => line, progress, ct);

    /// <summary><paramref name="f"/> of the text of the line holding each offset, in batches in input order.</summary>
    public IEnumerable<T[]> Map<T>(IReadOnlyList<long> offsets, Func<string, T> f, Action<double>? progress, CancellationToken ct)
    {
        for (int from = 0; from < offsets.Count; from += BatchLines)
        {
            ct.ThrowIfCancellationRequested();
            int count = Math.Min(BatchLines, offsets.Count - from);
            var batch = new T[count];
            int start = from;
            Parallel.For(0, count, new ParallelOptions { CancellationToken = ct },
                i => batch[i] = f(_doc.GetLineAtOffset(offsets[start + i])));
            progress?.Invoke((double)(from + count) / offsets.Count);
            yield return batch;
        }
    }
}
