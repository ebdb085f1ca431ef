/*
 * Random-access bytes: a file, a decompressed index, or an edited view. Read fills as much of the
 * buffer as it can from the offset and gives the count, 0 at or past the end.
 */
namespace SolneRel.Core;

public interface IByteSource : IAsyncDisposable
{
    long Length { get; }

    int Read(long offset, Span<byte> buffer);
}
