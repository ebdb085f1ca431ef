/*
 * Writes a .uwvz: the source's bytes cut into zstd blocks, their directory, the line index and the
 * metadata (the layout is described on the class). BuildAsync runs the block pipeline of
 * SidecarAppender over a source file or over an IBlockSource; WriteTailFor finishes the file.
 * HeadByteSource exposes the leading bytes of an in-memory array as an IByteSource: reads stop at
 * the given length, copy straight from the array, and disposal releases nothing.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text.Json;
using System.Text;
using System.Text.Json.Nodes;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>Writes .uwvz files (the one layout every reader and writer keeps to).</summary>
/// <remarks>
/// <para>The .uwvz layout, version 5. All numbers little-endian.</para>
/// <code>
/// Header, 72 bytes (UwvzLayout reads and writes it)
///   0  4  magic "UWVZ" (Magic)
///   4  4  int32 layout version = 5; any other value means "rebuild"
///   8  8  int64 sourceLength: the plain (decompressed) length
///  16  8  int64 source stamp: the source's LastWriteTimeUtc.Ticks (SidecarFiles.SourceKey); 0 = no source file
///  24  4  int32 blockSize (> 0)
///  28  4  int32 blockCount = ceil(sourceLength / blockSize)
///  32  8  int64 lineIndexOffset: start of the line-index section (= dirEnd)
///  40  8  int64 dirOffset: start of the block-offset table
///  48  8  int64 hashOffset = dirOffset + (blockCount + 1) * 8
///  56  8  int64 dirEnd     = hashOffset + blockCount * 8
///  64  8  int64 header length = 72
/// Blocks, from byte 72 to dirOffset
///   block i = one zstd frame holding the plain bytes [i*blockSize, min((i+1)*blockSize, sourceLength));
///   a sidecar of a plain file holds its raw bytes from offset 0, BOM included; a conversion holds UTF-8 text
/// Block-offset table at dirOffset: (blockCount + 1) x int64; offsets[0] = 72, never decreasing, offsets[blockCount] = dirOffset
/// Checksum table at hashOffset: blockCount x uint64 XxHash3 (seed 0) of each compressed block
/// Line-index section at lineIndexOffset (PersistedLineIndex)
///   8  "UWVZLIDX" | int32 blockLines | int32 bomLength | int64 plain length covered (= sourceLength)
///   | int64 line breaks | int64 total lines (a last line without a break counts; empty text = 0)
///   | int32 checkpointCount | int32 0 | checkpointCount x int64 | uint64 XxHash3 of all before it in the section
///   checkpoint k = plain offset just after line break number (k + 1) * blockLines (LineSeparator's terminator)
/// Extra sections (optional; ExtraSections appends them, UwvzExtras reads them)
///   section bytes, then the trailer body [int32 1 | int64 sourceLength | int32 blockSize | int32 blockCount
///   | uint64 XxHash3 of the offset table | int32 count | count x {int32 kind, int64 offset, int64 length}
///   | uint64 XxHash3 of the body before it], int32 body size, "UWVZXSEC"
/// Metadata (SidecarMetadata): UTF-8 JSON {"createdAt", "textEncoding", "sources": [{"kind", "name",
///   "compressedLength", "sourceMtime", "sourceCreatedTime", "expandedLength", "logicalOffset",
///   "logicalLength", "firstLine", "encoding": {"name", "bom", "originalLength", "newline"}}], ...}
/// Footer, the last 16 bytes: int64 metadata start (= where the line index or the extras trailer ends), "UWVZMETA"
/// </code>
/// <para>Whatever is appended later (extra sections) goes before the metadata, so the footer stays last.</para>
/// </remarks>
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

    /// <summary>Header tag at bytes 0..4.</summary>
    public static ReadOnlySpan<byte> Magic => "UWVZ"u8;

    /// <summary>Plain bytes per block.</summary>
    public const int DefaultBlockSize = 4 * 1024 * 1024;

    /// <summary>Line breaks per checkpoint when the caller names none (as the in-memory index).</summary>
    public const int DefaultBlockLines = 1024;

    /// <summary>Bytes the build reads from its source at a time.</summary>
    private const int ReadChunk = 4 * 1024 * 1024;

    /// <summary>Bytes at the start of a block source that its encoding is detected from.</summary>
    private const int HeadBytes = 256 * 1024;

    /// <summary>Number of threads compressing blocks at once (one is left for the reader).</summary>
    public static int CompressWorkers { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// Counts the line breaks of one block whose first byte is at <paramref name="textStart"/>,
    /// skipping the BOM. After each break that makes <paramref name="lineNo"/> a multiple of
    /// <paramref name="blockLines"/> the offset after it is added to <paramref name="checkpoints"/>.
    /// <paramref name="endsWithSeparator"/> carries whether the text so far ends with a break.
    /// </summary>
    /// <returns>The line-break count after this block.</returns>
    public static long CountLines(ReadOnlySpan<byte> bytes, long textStart, int bomLength, LineSeparator sep,
        int blockLines, long lineNo, List<long> checkpoints, ref bool endsWithSeparator)
    {
        int start = (int)Math.Clamp(bomLength - textStart, 0, bytes.Length);
        var span = bytes[start..];
        long at = textStart + start;
        if (span.IsEmpty) return lineNo;

        long remaining = sep.Count(span, at);
        if (blockLines > 0 && lineNo % blockLines + remaining >= blockLines)
        {
            // Walks from break to break only as far as the last checkpoint in this block.
            int pos = 0;
            for (long need = blockLines - lineNo % blockLines; remaining >= need; need = blockLines)
            {
                for (long k = 0; k < need; k++) pos += sep.IndexAfterNext(span[pos..], at + pos);
                lineNo += need;
                remaining -= need;
                checkpoints.Add(at + pos);
            }
        }
        lineNo += remaining;
        endsWithSeparator = sep.IndexAfterLast(span, at) == span.Length;
        return lineNo;
    }

    /// <summary>
    /// Finishes a file whose blocks are all written: the directory at Offsets[BlockCount], the line
    /// index, the metadata and its footer, then the header at 0. Cuts the file at its end and
    /// closes <paramref name="output"/>, so the file can be moved straight after.
    /// </summary>
    public static void WriteTailFor(FileStream output, PartialSidecar state)
    {
        long dirOffset = state.Offsets[state.BlockCount];
        output.Seek(dirOffset, SeekOrigin.Begin);
        var table = new byte[(state.BlockCount * 2 + 1) * 8L];
        for (int i = 0; i <= state.BlockCount; i++)
            BinaryPrimitives.WriteInt64LittleEndian(table.AsSpan(i * 8), state.Offsets[i]);
        for (int i = 0; i < state.BlockCount; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan((state.BlockCount + 1 + i) * 8), state.Checksums[i]);
        output.Write(table);

        long lineIndexOffset = output.Position;
        PersistedLineIndex.Write(output, state.SourceLength, state.NewlineCount, state.TotalLines,
            state.BlockLines, state.BomLength, state.Checkpoints);

        long metaStart = output.Position;
        output.Write((state.Metadata ?? new SidecarMetadata([])).ToJson());
        Span<byte> foot = stackalloc byte[UwvzLayout.MetaFooterLength];
        BinaryPrimitives.WriteInt64LittleEndian(foot, metaStart);
        UwvzLayout.MetaMagic.CopyTo(foot[8..]);
        output.Write(foot);
        output.SetLength(output.Position);

        Span<byte> head = stackalloc byte[UwvzLayout.HeaderLength];
        UwvzLayout.WriteHeader(head, new UwvzLayout.Header(state.SourceLength, state.SourceTicks, state.BlockSize,
            state.BlockCount, lineIndexOffset, dirOffset));
        output.Seek(0, SeekOrigin.Begin);
        output.Write(head);
        output.Flush(flushToDisk: true);
        output.Dispose();
    }

    /// <summary>
    /// Builds <c>sourcePath.uwvz</c> from the source file: the raw bytes in blocks, the line index
    /// (<paramref name="newline"/> breaks, a checkpoint every <paramref name="blockLines"/>) and
    /// metadata naming the file. The blocks go to a temporary file recorded in
    /// <paramref name="partial"/>; on cancellation it is kept there so the build can be resumed.
    /// Throws <see cref="IOException"/> when the file can't be read or written.
    /// </summary>
    public static Task<SidecarBuildResult> BuildAsync(string sourcePath, int bomLength, LineSeparator newline,
        int blockLines, IProgress<double>? progress = null, CancellationToken ct = default,
        PartialSidecar? partial = null, Encoding? encoding = null)
    {
        return Task.Run(async () =>
        {
            var (length, ticks) = SidecarFiles.SourceKey(sourcePath);
            var state = partial ?? new PartialSidecar();
            var primary = SidecarSource.FromFile(SidecarSource.KindPlain, sourcePath)
                with { ExpandedLength = length, LogicalLength = length, FirstLine = 0 };
            Prepare(state, SidecarFiles.CompressedCachePathFor(sourcePath), length, ticks, bomLength, newline,
                blockLines, new SidecarMetadata([primary], SidecarSource.Iso(DateTime.UtcNow), encoding?.WebName));
            state.SourcePath = sourcePath;

            using var handle = File.OpenHandle(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan);
            return await WriteAsync(state, (at, dest) => RandomAccess.Read(handle, dest, at), progress, ct);
        }, ct);
    }

    /// <summary>
    /// Builds a .uwvz at <paramref name="outPath"/> from <paramref name="source"/> (the editor's
    /// view), recording <paramref name="sourceStamp"/> in the header and carrying
    /// <paramref name="carriedMetadata"/> (the metadata of the file it was opened from).
    /// </summary>
    public static Task<SidecarBuildResult> BuildAsync(IBlockSource source, string outPath, long sourceStamp,
        int bomLength, NewlineStyle newline, IProgress<double>? progress = null,
        SidecarMetadata? carriedMetadata = null, CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            long length = source.Length;
            // The separator's byte form follows the text's encoding (UTF-16 breaks are 2 bytes).
            var head = new byte[(int)Math.Min(HeadBytes, length)];
            source.ReadBlock(0, head);
            await using var headSource = new HeadByteSource(head, head.Length);
            var detected = EncodingDetector.Detect(headSource, HeadBytes);

            var state = new PartialSidecar();
            Prepare(state, outPath, length, sourceStamp, bomLength, LineSeparator.For(newline, detected.Encoding),
                DefaultBlockLines, carriedMetadata?.Restamped() ?? new SidecarMetadata([], SidecarSource.Iso(DateTime.UtcNow), detected.Encoding.WebName));
            return await WriteAsync(state, (at, dest) => { source.ReadBlock(at, dest); return dest.Length; }, progress, ct);
        }, ct);
    }

    /// <summary>Sets up a fresh build of <paramref name="length"/> plain bytes into <paramref name="uwvzPath"/>.</summary>
    private static void Prepare(PartialSidecar state, string uwvzPath, long length, long ticks, int bomLength,
        LineSeparator separator, int blockLines, SidecarMetadata metadata)
    {
        state.UwvzPath = uwvzPath;
        state.TmpPath = uwvzPath + ".tmp";
        state.SourceLength = length;
        state.SourceTicks = ticks;
        state.BlockSize = DefaultBlockSize;
        state.BlockCount = checked((int)((length + DefaultBlockSize - 1) / DefaultBlockSize));
        state.Offsets = new long[state.BlockCount + 1];
        state.Offsets[0] = UwvzLayout.HeaderLength;
        state.Checksums = new ulong[state.BlockCount];
        state.Advance(0, 0, 0, false);
        state.Checkpoints.Clear();
        state.Separator = separator;
        state.BomLength = bomLength;
        state.BlockLines = blockLines > 0 ? blockLines : DefaultBlockLines;
        state.Metadata = metadata;
    }

    /// <summary>
    /// Reads the plain bytes with <paramref name="read"/> (offset, destination → bytes read) through
    /// a <see cref="SidecarAppender"/> and moves the finished file into place.
    /// </summary>
    private static async Task<SidecarBuildResult> WriteAsync(PartialSidecar state, ReadAt read,
        IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            if (state.BlockCount == 0)
            {
                // An empty text has no block for the appender to write: the tail alone makes the file.
                WriteTailFor(new FileStream(state.TmpPath, FileMode.Create, FileAccess.Write, FileShare.None), state);
                File.Move(state.TmpPath, state.UwvzPath, overwrite: true);
                state.TmpPath = "";
            }
            else
            {
                await using var appender = SidecarAppender.Begin(state)
                    ?? throw new IOException($"cannot write {state.TmpPath}");
                var buffer = new byte[ReadChunk];
                long at = 0;
                while (at < state.SourceLength)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = read(at, buffer.AsSpan(0, (int)Math.Min(buffer.Length, state.SourceLength - at)));
                    if (n <= 0) break;
                    appender.Append(at, buffer.AsSpan(0, n));
                    at += n;
                    progress?.Report(state.Fraction);
                }
                if (!await appender.FinishAsync())
                    throw new IOException(at < state.SourceLength
                        ? $"source ended at {at} of {state.SourceLength} bytes"
                        : $"cannot write {state.TmpPath}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only a stopped build is worth resuming; anything else leaves nothing to pick up.
            state.Discard();
            throw;
        }
        progress?.Report(1.0);
        return new SidecarBuildResult(state.SourceLength, state.TotalLines, state.Checkpoints.Count,
            state.BlockCount, new FileInfo(state.UwvzPath).Length);
    }

    private delegate int ReadAt(long offset, Span<byte> dest);
}
