/*
 * Newline ('\n') counting over the editor's byte-range sources: how many lie in a range, and
 * where the Nth one ends. Reads in 1 MiB chunks and counts with the vectorised span search.
 */
namespace SolneRel.Editor.Core;

/// <summary>LF counting over an <see cref="IByteRangeSource"/> or a span.</summary>
public static class ByteScan
{
    private const int ChunkSize = 1 << 20;

    /// <summary>Count of '\n' bytes in <paramref name="bytes"/>.</summary>
    public static long CountNewlines(ReadOnlySpan<byte> bytes) => bytes.Count((byte)'\n');

    /// <summary>Count of '\n' bytes in [<paramref name="offset"/>, <paramref name="offset"/> + <paramref name="length"/>) of <paramref name="src"/>.</summary>
    public static long CountNewlines(IByteRangeSource src, long offset, long length)
    {
        long end = Math.Min(offset + length, src.Length);
        if (end <= offset) return 0;
        var buf = new byte[(int)Math.Min(ChunkSize, end - offset)];
        long count = 0;
        for (long pos = offset; pos < end;)
        {
            int got = src.Read(pos, buf.AsSpan(0, (int)Math.Min(buf.Length, end - pos)));
            if (got <= 0) break;
            count += CountNewlines(buf.AsSpan(0, got));
            pos += got;
        }
        return count;
    }

    /// <summary>
    /// Absolute offset just past the <paramref name="n"/>th (1-based) '\n' at or after
    /// <paramref name="offset"/>; <paramref name="offset"/> + <paramref name="length"/> when fewer remain.
    /// </summary>
    public static long OffsetAfterNthNewline(IByteRangeSource src, long offset, long length, long n)
    {
        long end = offset + length;
        if (n <= 0 || length <= 0) return offset;
        long stop = Math.Min(end, src.Length);
        var buf = new byte[(int)Math.Max(1, Math.Min(ChunkSize, stop - offset))];
        for (long pos = offset; pos < stop;)
        {
            int got = src.Read(pos, buf.AsSpan(0, (int)Math.Min(buf.Length, stop - pos)));
            if (got <= 0) break;
            var span = buf.AsSpan(0, got);
            long here = CountNewlines(span);
            if (here >= n)
            {
                // The Nth newline is in this chunk: walk to it.
                int at = -1;
                for (long k = 0; k < n; k++)
                    at += 1 + span[(at + 1)..].IndexOf((byte)'\n');
                return pos + at + 1;
            }
            n -= here;
            pos += got;
        }
        return end;
    }
}
