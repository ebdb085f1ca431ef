/*
 * Exposes the leading bytes of an in-memory array as an IByteSource: reads stop at the given
 * length, copy straight from the array, and disposal releases nothing.
 */
using System.Buffers;
using System.IO.Hashing;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class SidecarBuilder
{
    internal sealed class HeadByteSource : IByteSource
    {
        private readonly byte[] _buffer;
        private readonly int _length;

        public HeadByteSource(byte[] buffer, int length)
        {
            _buffer = buffer;
            _length = length;
        }

        public long Length => _length;

        public int Read(long offset, Span<byte> dest)
        {
            if (offset < 0 || offset >= _length) return 0;
            // Copies only what remains before the length. For example, length 10, offset 8 and a
            // 4-byte destination give n = 2.
            int n = (int)Math.Min(dest.Length, _length - offset);
            _buffer.AsSpan((int)offset, n).CopyTo(dest);
            return n;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
