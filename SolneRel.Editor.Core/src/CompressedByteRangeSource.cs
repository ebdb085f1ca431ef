using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// Exposes a compressed document's decompressed bytes as an <see cref="IByteRangeSource"/>,
/// counting and locating newlines by scanning the bytes it reads.
/// </summary>
public sealed class CompressedByteRangeSource(CompressedByteSource inner) : IByteRangeSource
{
    /// <inheritdoc/>
    public long Length => inner.Length;

    /// <inheritdoc/>
    public int Read(long offset, Span<byte> buffer) => inner.Read(offset, buffer);

    /// <inheritdoc/>
    public long CountNewlines(long offset, long length) => ByteScan.CountNewlines(this, offset, length);

    /// <inheritdoc/>
    public long OffsetAfterNthNewline(long offset, long length, long n) => ByteScan.OffsetAfterNthNewline(this, offset, length, n);
}
