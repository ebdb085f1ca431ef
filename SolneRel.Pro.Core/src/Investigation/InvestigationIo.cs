/*
 * Opening inputs for an investigation. OpenUwvzOnly opens a .uwvz on its own, read-only: it never
 * looks at or opens the original file and never writes beside it. The line index comes from the
 * .uwvz (or is built in memory), and a merged .uwvz gets its per-file map.
 * CreateTranscodedSidecarAsync builds the converted sidecar of a file that can't be shown as it is
 * (a compressed file, or text in another encoding than UTF-8). The text is decoded (and
 * transcoded to UTF-8) into a temporary file beside the sidecar, which SidecarBuilder then packs
 * into <file>.uwvz; the primary source record names the file's kind and original encoding, so
 * ProDocuments.ConvertedFor opens the conversion in place of the file next time.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core.Investigation;

public static class InvestigationIo
{
    /// <summary>The .uwvz at <paramref name="uwvzPath"/>, indexed; throws when it cannot be opened.</summary>
    public static OpenedInput OpenUwvzOnly(string uwvzPath)
    {
        var session = ProDocuments.OpenUwvzOnly(uwvzPath)
            ?? throw new InvalidDataException("この .uwvz は開けません: " + uwvzPath);
        try
        {
            if (!session.IsIndexed)
                session.BuildIndexAsync().GetAwaiter().GetResult();
            if (!session.IsIndexed)
                throw new InvalidDataException("この .uwvz の行を数えられません: " + uwvzPath);
            return new OpenedInput(session, MergedSourceMap.For(session, uwvzPath, SidecarMetadata.Read(uwvzPath)?.Sources));
        }
        catch
        {
            session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    /// <summary>Bytes of decoded text the encoding and newline are detected from.</summary>
    private const int DetectBytes = 256 * 1024;
    private const int ChunkBytes = 1024 * 1024;

    /// <summary>
    /// Builds <paramref name="sourcePath"/>.uwvz holding its text as UTF-8. Throws IOException
    /// when it can't be read or written, OperationCanceledException when stopped.
    /// </summary>
    public static async Task CreateTranscodedSidecarAsync(string sourcePath, CancellationToken ct)
    {
        var kind = CompressedInput.Probe(sourcePath).Kind;
        if (kind == CompressedKind.Zip) throw new InvalidDataException($"an archive of several files is not one text: {sourcePath}");
        var (_, ticks) = SidecarFiles.SourceKey(sourcePath);
        var uwvzPath = SidecarFiles.CompressedCachePathFor(sourcePath);
        var textPath = uwvzPath + ".text.tmp";
        try
        {
            SourceEncoding? encoding;
            await using (var input = CompressedFormats.IsSingleStream(kind)
                ? CompressedTextSource.Open(sourcePath, kind, CompressedFormats.DecodeThreads) : null)
            await using (var file = input is null ? new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, ChunkBytes, FileOptions.SequentialScan) : null)
            await using (var text = new FileStream(textPath, FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes))
            {
                var reader = new HeadReplay(input is not null ? input.ReadBlock : file!.Read);
                var detected = EncodingDetector.Detect(reader.Head, reader.Head.Length < DetectBytes);
                if (detected.IsUtf32) throw new InvalidDataException($"UTF-32 text is not converted: {sourcePath}");
                if (detected.IsUtf8)
                {
                    // Already UTF-8: decoded only.
                    encoding = null;
                    var buffer = new byte[ChunkBytes];
                    int n;
                    while ((n = reader.Read(buffer)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        text.Write(buffer, 0, n);
                    }
                }
                else
                {
                    using var transcoder = Utf8Transcoder.For(detected);
                    var output = new System.Buffers.ArrayBufferWriter<byte>(ChunkBytes * 2);
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        output.ResetWrittenCount();
                        transcoder.Decode(reader, ChunkBytes, output);
                        if (output.WrittenCount == 0) break;
                        text.Write(output.WrittenSpan);
                    }
                    encoding = transcoder.EffectiveEncoding;
                }
                // A gzip file cut short decodes without an error: its trailer is checked here.
                if (input is { NeedsWholeCrc: true })
                    input.VerifyComplete(reader.Total, Crc32.Finish(reader.Crc), length => SuffixCrc(sourcePath, kind, reader.Total, length));
            }

            await using var blocks = new FileBlockSource(textPath);
            var head = new byte[(int)Math.Min(DetectBytes, blocks.Length)];
            blocks.ReadBlock(0, head);
            var utf8 = EncodingDetector.Detect(head, head.Length == blocks.Length);
            var newline = EncodingDetector.DetectNewline(head.AsSpan(utf8.BomLength), utf8.Encoding);
            var primary = SidecarSource.FromFile(SidecarSource.KindOf(kind), sourcePath) with
            {
                Encoding = encoding, ExpandedLength = blocks.Length, LogicalLength = blocks.Length, FirstLine = 0,
            };
            var metadata = new SidecarMetadata([primary], SidecarSource.Iso(DateTime.UtcNow), utf8.Encoding.WebName);
            await SidecarBuilder.BuildAsync(blocks, uwvzPath, ticks, utf8.BomLength, newline, carriedMetadata: metadata, ct: ct);
        }
        finally
        {
            try { File.Delete(textPath); } catch (IOException) { }
        }
    }

    /// <summary>CRC-32 of the last <paramref name="length"/> of the <paramref name="total"/> decoded bytes (decoded once more).</summary>
    private static uint SuffixCrc(string path, CompressedKind kind, long total, long length)
    {
        var input = CompressedTextSource.Open(path, kind);
        try
        {
            var buffer = new byte[ChunkBytes];
            long at = 0, from = total - length;
            uint crc = uint.MaxValue;
            int n;
            while ((n = input.ReadBlock(buffer)) > 0)
            {
                if (at + n > from) crc = Crc32.Update(crc, buffer.AsSpan((int)Math.Max(0, from - at), (int)Math.Min(n, at + n - from)));
                at += n;
            }
            return Crc32.Finish(crc);
        }
        finally { input.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    }

    /// <summary>
    /// Reads the first bytes ahead (for detection) and hands them out again before the rest; counts
    /// the bytes read and their CRC-32.
    /// </summary>
    private sealed class HeadReplay : SolneRel.Pro.Core.IRawReader
    {
        private readonly ReadBlock _read;
        private readonly byte[] _head;
        private int _at;

        public delegate int ReadBlock(Span<byte> dest);

        public HeadReplay(ReadBlock read)
        {
            _read = read;
            var head = new byte[DetectBytes];
            int n = 0, got;
            while (n < head.Length && (got = ReadCounted(head.AsSpan(n))) > 0) n += got;
            _head = head[..n];
        }

        public long Total { get; private set; }
        public uint Crc { get; private set; } = uint.MaxValue;

        private int ReadCounted(Span<byte> dest)
        {
            int n = _read(dest);
            if (n > 0) { Total += n; Crc = Crc32.Update(Crc, dest[..n]); }
            return n;
        }

        public ReadOnlySpan<byte> Head => _head;

        public int Read(Span<byte> dest)
        {
            if (_at < _head.Length)
            {
                int n = Math.Min(dest.Length, _head.Length - _at);
                _head.AsSpan(_at, n).CopyTo(dest);
                _at += n;
                return n;
            }
            return ReadCounted(dest);
        }
    }

    /// <summary>The decoded text file as the builder's block source.</summary>
    private sealed class FileBlockSource(string path) : IBlockSource, IAsyncDisposable
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read);

        public long Length => RandomAccess.GetLength(_handle);

        public void ReadBlock(long offset, Span<byte> dest)
        {
            int done = 0;
            while (done < dest.Length)
            {
                int n = RandomAccess.Read(_handle, dest[done..], offset + done);
                if (n <= 0) throw new IOException($"text ended early at {offset + done}");
                done += n;
            }
        }

        public ValueTask DisposeAsync()
        {
            _handle.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
