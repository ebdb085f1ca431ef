/*
 * Limits another IByteSource to its first bytes. In-range reads pass through, cut at the limit,
 * and disposal leaves the inner source undisposed.
 */
using System.Buffers.Binary;
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

public static class ProTuneScan
{
    private sealed class PrefixByteSource : IByteSource
    {
        private readonly IByteSource _inner;
        private readonly long _length;
        public PrefixByteSource(IByteSource inner, long length) { _inner = inner; _length = length; }
        public long Length => _length;
        public int Read(long offset, Span<byte> buffer)
        {
            if (offset < 0 || offset >= _length || buffer.IsEmpty) return 0;
            // With length 100, offset 96 and a 16-byte buffer, n = 4, so the inner source is never
            // asked for bytes past the limit.
            int n = (int)Math.Min(buffer.Length, _length - offset);
            return _inner.Read(offset, buffer[..n]);
        }
        /// <summary>
        /// Disposing this wrapper leaves inner open, so whoever created inner still disposes it.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
