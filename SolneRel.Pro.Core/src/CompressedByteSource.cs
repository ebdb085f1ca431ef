using System.IO;
using System.IO.Hashing;
using Microsoft.Win32.SafeHandles;
using SolneRel.Core;
using SolneRel.Pro.Core.Skeleton;

namespace SolneRel.Pro.Core;

/// <summary>
/// Byte-addressable reads directly over a .uwvz file: blocks are located by the
/// sidecar's block-offset index, decompressed with zstd and cached. Nothing is
/// extracted to disk. Reads are thread-safe: pread has no file-position state and
/// each calling thread owns one decompress context plus a two-block cache (lookups
/// tend to cluster on a block).
/// </summary>
public sealed class CompressedByteSource : IByteSource, IAsyncDisposable
{
    /// <summary>
    /// At most this many blocks are fetched by one read-ahead, and fewer once the window passes
    /// MaxWindowBytes.
    /// </summary>
    private const int AheadBlocks = 16;
    /// <summary>
    /// A soft cap: the window stops growing once it passes 2 MB, so one pread can run just past it
    /// by the last block it took.
    /// </summary>
    private const long MaxWindowBytes = 2 * 1024 * 1024;

    private readonly string _path;
    private readonly SafeFileHandle _handle;
    private readonly long[] _offsets;
    private readonly ulong[] _checksums;
    private readonly int _blockSize;
    private readonly long _sourceLength;
    private readonly ThreadLocal<PerThread> _local;
    private readonly object _extraGate = new();
    private readonly List<ExtraCache> _retired = new();
    private ExtraCache? _extras;
    private long _blocksDecompressed;
    private long _compressedBytesRead;
    private bool _disposed;

    public long CompressedLength { get; }

    public long Length => _sourceLength;

    /// <summary>Blocks decompressed so far, for the progress reporting.</summary>
    public long BlocksDecompressed => Interlocked.Read(ref _blocksDecompressed);

    /// <summary>Compressed bytes read so far, for the progress reporting.</summary>
    public long CompressedBytesRead => Interlocked.Read(ref _compressedBytesRead);

    public int BlockSize => _blockSize;

    public string FilePath => _path;

    /// <summary>The optional skeleton extra, if the sidecar carries one.</summary>
    internal SkeletonIndex Skeleton => Extras().Skeleton.Value;

    /// <summary>The optional block-marks extra, if the sidecar carries one.</summary>
    internal BlockMarks.Index Marks => Extras().Marks.Value;

    /// <summary>
    /// Both extra sections, read together the first time any view asks for either.
    /// <para>The sidecar is found by its own stamp (size and modification time), never
    /// assumed: it can be replaced while this source is open, and sections read under an
    /// older stamp would map the wrong file.</para>
    /// </summary>
    private ExtraCache Extras()
    {
        UwvzExtras.Key key;
        (long Length, DateTime Stamp) stamp;

        // The stamp pairs the .uwvz length with the sidecar's write time; if either can't be read,
        // the fallback (0, MinValue) still acts as a stamp, so the cache simply keys on it.
        try { stamp = (RandomAccess.GetLength(_handle), File.GetLastWriteTimeUtc(ExtraSections.PathFor(_path))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
        { stamp = (0, DateTime.MinValue); }

        // Lock-free fast path: ExtraCache is immutable, so a racing reader sees either the old
        // record or the new one, never half of each.
        var cached = _extras;
        if (cached is not null && cached.Stamp == stamp) return cached;

        lock (_extraGate)
        {
            // Checked again under the lock, because another thread may already have installed a
            // record for this stamp.
            var current = _extras;
            if (current is not null && current.Stamp == stamp) return current;

            // The key comes from the block layout, so an extra section built for a different
            // layout is expected to fail TryOpen rather than map the wrong bytes.
            key = UwvzExtras.Key.Of(_sourceLength, _blockSize, _offsets);
            var extras = new ExtraCache(stamp,
                new Lazy<SkeletonIndex>(() => SkeletonIndex.TryOpen(_path, key)!),
                new Lazy<BlockMarks.Index>(() => BlockMarks.Index.TryOpen(_path, key)!));

            // A view may hold a section handed out from the old sidecar. Retired, not
            // forgotten: whatever was handed out is reclaimed at Dispose, when the last
            // view has gone.
            if (_extras is not null) _retired.Add(_extras);
            _extras = extras;
            return extras;
        }
    }

    private CompressedByteSource(string path, SafeFileHandle handle, long[] offsets, ulong[] checksums,
        int blockSize, long sourceLength)
    {
        _path = path;
        _handle = handle;
        _offsets = offsets;
        _checksums = checksums;
        _blockSize = blockSize;
        _sourceLength = sourceLength;
        // The last offset is where the directory starts (TryOpen checks this), so it equals the
        // total size of the compressed data.
        CompressedLength = offsets[^1];
        // trackAllValues lets DisposeAsync reach every thread's decompressor; without it they
        // would leak.
        _local = new ThreadLocal<PerThread>(() => new PerThread(), trackAllValues: true);
    }

    /// <summary>
    /// Opens <paramref name="uwvzPath"/> if it exists and has a valid .uwvz sidecar
    /// (with a matching source stamp when <paramref name="sourcePath"/> is given);
    /// null otherwise - missing or stale sidecars are the caller's signal to extract.
    /// </summary>
    public static CompressedByteSource? TryOpen(string uwvzPath, string? sourcePath)
    {
        SafeFileHandle? handle = null;
        try
        {
            if (!File.Exists(uwvzPath)) return null;
            // Delete sharing lets a rebuilt sidecar replace this one while it is open (see Extras).
            handle = File.OpenHandle(uwvzPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                FileOptions.RandomAccess);

            // The fixed 72-byte header; TryOpen checks below that the header length field equals
            // this.
            Span<byte> head = stackalloc byte[UwvzLayout.HeaderLength];
            if (RandomAccess.Read(handle, head, 0) != head.Length) { handle.Dispose(); return null; }
            if (!head[..4].SequenceEqual(SidecarBuilder.Magic)) { handle.Dispose(); return null; }
            // Anything but the current layout is a sign to rebuild, never to try to read
            // on faith.
            if (BitConverter.ToInt32(head[4..]) != UwvzLayout.Version) { handle.Dispose(); return null; }
            long sourceLen = BitConverter.ToInt64(head[8..]);
            long sourceTicks = BitConverter.ToInt64(head[16..]);
            int blockSize = BitConverter.ToInt32(head[24..]);
            int blockCount = BitConverter.ToInt32(head[28..]);
            long dirOffset = BitConverter.ToInt64(head[40..]);
            long hashOffset = BitConverter.ToInt64(head[48..]);
            long dirEnd = BitConverter.ToInt64(head[56..]);
            long headerLen = BitConverter.ToInt64(head[64..]);
            // Negative sizes or counts would go on to make a negative array length or wrong
            // offsets, so they are rejected early.
            if (blockSize <= 0 || blockCount < 0 || sourceLen < 0)
                { handle.Dispose(); return null; }

            if (sourcePath is not null)
            {
                var (srcLen, srcTicks) = SidecarFiles.SourceKey(sourcePath);
                if (sourceLen != srcLen || sourceTicks != srcTicks) { handle.Dispose(); return null; }
            }

            long fileLen = RandomAccess.GetLength(handle);
            // Layout: a directory of blockCount+1 offsets follows the header, then blockCount
            // checksums. For 10 blocks and dirOffset 1000, hashOffset must be 1088 and dirEnd
            // 1168.
            if (headerLen != UwvzLayout.HeaderLength || dirOffset < headerLen || dirOffset > fileLen ||
                hashOffset != dirOffset + (blockCount + 1) * 8L ||
                dirEnd != hashOffset + blockCount * 8L ||
                dirEnd > fileLen) { handle.Dispose(); return null; }

            // Sized in ints, so a huge blockCount would overflow here; the dirEnd <= fileLen check
            // above keeps it within the file length.
            var dirBytes = new byte[(blockCount + 1) * 8 + blockCount * 8];
            if (RandomAccess.Read(handle, dirBytes, dirOffset) != dirBytes.Length)
                { handle.Dispose(); return null; }
            var offsets = new long[blockCount + 1];
            for (var i = 0; i <= blockCount; i++) offsets[i] = BitConverter.ToInt64(dirBytes, i * 8);
            var checksums = new ulong[blockCount];
            for (var i = 0; i < blockCount; i++)
                checksums[i] = BitConverter.ToUInt64(dirBytes, (blockCount + 1 + i) * 8);

            // A sidecar that lies about its offsets would otherwise read data as
            // blocks and fail obscurely later; reject it here so it gets rebuilt.
            if (offsets[0] != headerLen) { handle.Dispose(); return null; }
            // Offsets must never decrease, or a block's compressed length would be negative.
            for (var i = 0; i < blockCount; i++)
                if (offsets[i + 1] < offsets[i]) { handle.Dispose(); return null; }
            if (offsets[blockCount] != dirOffset) { handle.Dispose(); return null; }

            return new CompressedByteSource(uwvzPath, handle, offsets, checksums, blockSize, sourceLen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            handle?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The two extra sections over whatever stamp they were found under. A record rather
    /// than a pair of fields because they are only ever good together - under one stamp
    /// they describe one sidecar - and replacing them together is what keeps them that way.
    /// </summary>
    private sealed record ExtraCache((long Length, DateTime Stamp) Stamp,
        Lazy<SkeletonIndex> Skeleton, Lazy<BlockMarks.Index> Marks);

    public int Read(long offset, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= _sourceLength || buffer.Length == 0) return 0;

        var local = _local.Value!;
        var total = 0;
        while (total < buffer.Length && offset < _sourceLength)
        {
            // A cast to int is enough because the block index is bounded by blockCount, which is
            // an int.
            var bi = (int)(offset / _blockSize);
            if (local.BlockIndex != bi)
            {
                // The previous block is tried first because it is cheap: a jump back to it
                // is common, and would otherwise pay a whole zstd decompression.
                local.SwapWithPrev();
                // Still a miss after the swap: decompress into the buffer that now holds the older
                // block, so the block just left becomes the new previous one.
                if (local.BlockIndex != bi) DecompressBlock(local, bi);
            }

            var blockStart = (long)bi * _blockSize;
            var inBlock = (int)(offset - blockStart);
            var n = Math.Min(buffer.Length - total, local.PlainLen - inBlock);
            if (n <= 0) break; // zero-length cached block: never spin
            local.Plain.AsSpan(inBlock, n).CopyTo(buffer.Slice(total));
            total += n;
            offset += n;
        }
        return total;
    }

    private void DecompressBlock(PerThread local, int bi)
    {
        var compLen = (int)(_offsets[bi + 1] - _offsets[bi]);
        // Every block holds _blockSize bytes except the last, which holds the remainder; for a
        // source of 10 MB with 4 MB blocks, block 2 holds 2 MB.
        var blockPlainLen = (int)Math.Min(_blockSize, _sourceLength - (long)bi * _blockSize);

        // The buffer is sized for a full block once and reused, so a short last block never
        // shrinks it.
        if (local.Plain.Length < _blockSize) local.Plain = new byte[_blockSize];
        var compressed = ReadCompressed(local, bi, compLen);

        // xxHash3 over the compressed bytes catches a corrupted sidecar data region
        // before the decompressor sees it (it can misbehave on garbage input);
        // cost is noise against the read it guards.
        if (XxHash3.HashToUInt64(compressed, 0) != _checksums[bi])
            throw new InvalidDataException($"uwvz block {bi}: checksum mismatch (file corrupted)");

        // The buffer no longer holds the block it is labelled with once Unwrap writes into it.
        local.BlockIndex = -1;
        // A length that does not match means the sidecar and the source disagree, so it is
        // rejected rather than returned as short data.
        var written = local.Decompressor.Unwrap(compressed, local.Plain);
        if (written != blockPlainLen)
            throw new InvalidDataException($"uwvz block {bi}: decompressed {written}, expected {blockPlainLen}");

        local.BlockIndex = bi;
        local.PlainLen = blockPlainLen;
        Interlocked.Increment(ref _blocksDecompressed);
        Interlocked.Add(ref _compressedBytesRead, compLen);
    }

    /// <summary>
    /// One pread services a window of several blocks on a sequential run, instead of
    /// one pread per block: on a multi-GB file each syscall is a fresh contested page
    /// cache lookup, and a skeleton pass over everything that is most of the reading.
    /// </summary>
    private ReadOnlySpan<byte> ReadCompressed(PerThread local, int bi, int compLen)
    {
        // A hit in the current read-ahead window costs no syscall. Offsets relative to the
        // window's first block give the slice.
        if (local.AheadFirst >= 0 && bi >= local.AheadFirst && bi < local.AheadFirst + local.AheadCount)
        {
            local.LastRead = bi;
            return local.Ahead.AsSpan((int)(_offsets[bi] - _offsets[local.AheadFirst]), compLen);
        }

        // A restart is also a strided rescan (a search returning to its start); fanning
        // out over a window that is then discarded by the next stride is all cost.
        var sequential = bi == local.LastRead + 1;
        local.LastRead = bi;

        var n = 1;
        long span = compLen;
        if (sequential)
            for (var last = _offsets.Length - 1; n < AheadBlocks && bi + n < last && span < MaxWindowBytes; n++)
                span = _offsets[bi + n + 1] - _offsets[bi];

        // Buffers are at least 64 KB and only ever grow, so small windows reuse one allocation.
        if (local.Ahead.Length < span) local.Ahead = new byte[Math.Max(span, 64 * 1024)];
        var window = local.Ahead.AsSpan(0, (int)span);
        var read = RandomAccess.Read(_handle, window, _offsets[bi]);
        if (read != span) throw new IOException($"uwvz truncated: block {bi} expected {span} got {read}");

        local.AheadFirst = bi;
        local.AheadCount = n;
        return local.Ahead.AsSpan(0, compLen);
    }

    private sealed class PerThread : IDisposable
    {
        public ZstdBlockDecompressor Decompressor { get; } = new();
        public byte[] Plain = Array.Empty<byte>();
        public int BlockIndex = -1;
        public int PlainLen;
        public byte[] PrevPlain = Array.Empty<byte>();
        public int PrevIndex = -1;
        public int PrevLen;
        public byte[] Ahead = Array.Empty<byte>();
        public int AheadFirst = -1;
        public int AheadCount;
        /// <summary>
        /// Starts at -2 so block 0 is not taken as sequential after the initial -1 and does not
        /// trigger read-ahead on the first read.
        /// </summary>
        public int LastRead = -2;

        public void SwapWithPrev()
        {
            (Plain, PrevPlain) = (PrevPlain, Plain);
            (BlockIndex, PrevIndex) = (PrevIndex, BlockIndex);
            (PlainLen, PrevLen) = (PrevLen, PlainLen);
        }

        public void Dispose() => Decompressor.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        // A second call is a no-op; this check does not stop two threads from racing each other.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Under the gate, because the only other party to the slot - the same mapping
        // being measured under a new stamp - takes it there; nothing may dispose a map
        // that is mid-replacement, and after this none is left for it to find.
        lock (_extraGate)
        {
            // The current record is included alongside the retired ones; only Lazy values that
            // were actually created are disposed, so opening a section is never forced just to
            // close it.
            foreach (var extras in _retired.Append(_extras))
                if (extras is not null)
                {
                    if (extras.Skeleton.IsValueCreated) extras.Skeleton.Value?.Dispose();
                    if (extras.Marks.IsValueCreated) extras.Marks.Value?.Dispose();
                }
            _retired.Clear();
            _extras = null;
        }
        // Per-thread state goes after the extras; the file handle goes last, because the extras
        // are opened from the path and not from this handle.
        foreach (var pt in _local.Values) pt.Dispose();
        _local.Dispose();
        _handle.Dispose();
        return ValueTask.CompletedTask;
    }
}
