using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class SidecarBuilder
{
    internal sealed class HeadByteSource : IByteSource
    {
        private readonly byte[] buffer;
        private readonly int length;

        public HeadByteSource(byte[] buffer, int length)
        {
            this.buffer = buffer;
            this.length = length;
        }

        public long Length => length;

        public int Read(long offset, Span<byte> dest)
        {
            // Offsets outside the first length bytes return 0, which callers see as end of data.
            if (offset < 0 || offset >= length)
                return 0;
            // The cast cannot overflow because the result never exceeds dest.Length. Example:
            // length 100, offset 90, dest 64 copies 10 bytes.
            int available = (int)Math.Min(dest.Length, length - offset);
            buffer.AsSpan((int)offset, available).CopyTo(dest);
            return available;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
