/*
 * Newline counting over raw bytes, vectorised by the runtime's span search.
 */
namespace SolneRel.Core;

public static class ByteScan
{
    /// <summary>Number of LF (0x0A) bytes in <paramref name="bytes"/>.</summary>
    public static long CountNewlines(ReadOnlySpan<byte> bytes) => bytes.Count((byte)'\n');
}

/// <summary>LF counter used by the text sources (same count as <see cref="ByteScan.CountNewlines"/>).</summary>
public static class NewlineCounter
{
    public static long Count(ReadOnlySpan<byte> bytes) => ByteScan.CountNewlines(bytes);
}
