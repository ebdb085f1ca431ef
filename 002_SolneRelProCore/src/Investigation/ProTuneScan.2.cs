using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

public static class ProTuneScan
{
    private sealed class PrefixByteSource : IByteSource
    {
        private readonly IByteSource inner;
        private readonly long length;

        public PrefixByteSource(IByteSource inner, long length) { this.inner = inner; this.length = length; }

        public long Length => length;

        public int Read(long offset, Span<byte> buffer)
        {
            if (offset < 0 || offset >= length || buffer.IsEmpty)
                return 0;
            // Trims the request so that a longer inner source never returns bytes past the prefix
            // length.
            int available = (int)Math.Min(buffer.Length, length - offset);
            // Returns the inner count, which may be below available.
            return inner.Read(offset, buffer[..available]);
        }

        /// <summary>
        /// Disposing this wrapper leaves inner open, so whoever created inner still disposes it.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
