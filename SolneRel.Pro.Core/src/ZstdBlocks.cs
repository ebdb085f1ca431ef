/*
 * The zstd codec of the .uwvz blocks: each block is one plain zstd frame, written by
 * ZstdBlockCompressor and read back by ZstdBlockDecompressor (both over ZstdSharp.Port). One
 * instance per thread; neither is thread-safe.
 */
using ZstdSharp;

namespace SolneRel.Pro.Core;

/// <summary>Compresses one block into one zstd frame at a fixed level.</summary>
public sealed class ZstdBlockCompressor(int level) : IDisposable
{
    private readonly Compressor _zstd = new(level);

    /// <summary>Compresses <paramref name="src"/> into <paramref name="dest"/>; returns the frame's length.</summary>
    public int Wrap(ReadOnlySpan<byte> src, Span<byte> dest) => _zstd.Wrap(src, dest);

    public void Dispose() => _zstd.Dispose();
}

/// <summary>Decompresses one zstd frame written by <see cref="ZstdBlockCompressor"/>.</summary>
public sealed class ZstdBlockDecompressor : IDisposable
{
    private readonly Decompressor _zstd = new();

    /// <summary>Decompresses <paramref name="src"/> into <paramref name="dest"/>; returns the plain length.</summary>
    public int Unwrap(ReadOnlySpan<byte> src, Span<byte> dest) => _zstd.Unwrap(src, dest);

    public void Dispose() => _zstd.Dispose();
}
