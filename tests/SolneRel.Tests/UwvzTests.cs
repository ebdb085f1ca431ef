/*
 * The .uwvz file (built by SidecarBuilder, read back by
 * CompressedByteSource, PersistedLineIndex, SidecarMetadata, UwvzLayout) and "uvg convert".
 */
using System.Text;
using SolneRel.Core;
using SolneRel.Pro.App;
using SolneRel.Pro.Core;

namespace SolneRel.Tests;

/// <summary>
/// Each test builds a .uwvz in this instance's temp directory, either from a file path or from an
/// IBlockSource, then opens it with the readers and compares what they return with the input bytes.
/// The readers return null, not an exception, when the source has changed, the version differs or
/// the file is cut short, while CompressedByteSource throws InvalidDataException when a block fails
/// its checksum. SidecarAppender is driven with a PartialSidecar filled in by hand to show that a
/// build stops at a block boundary and resumes there. Main redirects the console so the convert
/// route can be checked through Program.Main.
/// </summary>
public sealed class UwvzTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uvg-uwvz-").FullName;

    public void Dispose()
    {
        // An IOException on cleanup is ignored so a failed delete does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A UTF-8 BOM, CRLF text of about 9 MB (three blocks) whose last line has no break.</summary>
    private string MakeLog(out byte[] bytes, out int lines)
    {
        var sb = new StringBuilder();
        lines = 0;
        // Runs until the builder holds 9,000,000 chars; the multi-byte character makes the UTF-8
        // byte count larger than that, and lines counts each CRLF-ended line.
        for (; sb.Length < 9_000_000; lines++) sb.Append("2026-12-18 行 ").Append(lines).Append(" level=").Append(lines % 7).Append("\r\n");
        sb.Append("tail");
        // The unterminated tail still counts as a line.
        lines++;
        // The BOM is part of the file and of the expected bytes, so reading back must return it
        // too.
        bytes = [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())];
        var path = Path.Combine(_dir, "app.log");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static byte[] ReadAll(CompressedByteSource src)
    {
        var all = new byte[src.Length];
        // Chunks of at most 1,000,000 bytes make reads cross block boundaries; each read must
        // return at least one byte, which also keeps the loop from spinning.
        for (int at = 0; at < all.Length;)
        {
            int n = src.Read(at, all.AsSpan(at, Math.Min(1_000_000, all.Length - at)));
            Assert.True(n > 0);
            at += n;
        }
        return all;
    }

    [Fact]
    public async Task Build_ReadsBackByteExact_WithLineIndexAndMetadata()
    {
        var path = MakeLog(out var bytes, out int lines);
        var result = await SidecarBuilder.BuildAsync(path, 3, LineSeparator.Crlf, 1000, encoding: Encoding.UTF8);
        var uwvz = SidecarFiles.CompressedCachePathFor(path);
        Assert.Equal(bytes.Length, result.SourceLength);
        Assert.Equal(3, result.BlockCount);
        Assert.Equal(new FileInfo(uwvz).Length, result.CompressedLength);
        // No .tmp file is left beside the finished .uwvz.
        Assert.False(File.Exists(uwvz + ".tmp"));
        Assert.True(UwvzLayout.IsCurrentVersion(uwvz));

        await using (var src = CompressedByteSource.TryOpen(uwvz, path)!)
            Assert.Equal(bytes, ReadAll(src));

        var index = PersistedLineIndex.TryLoad(uwvz, path)!;
        Assert.Equal(lines, index.TotalLines);
        Assert.Equal(lines, result.TotalLines);
        Assert.Equal(bytes.Length, index.FileLength);
        Assert.Equal(1000, index.BlockLines);
        // The tail has no LF, so there are lines - 1 LFs and one checkpoint per full 1000 of them;
        // with 2500 lines that would be 2499 / 1000 = 2.
        Assert.Equal((lines - 1) / 1000, index.CheckpointCount);
        // Checkpoint k sits just after LF number (k+1)*1000.
        int lf = 0, k = 0;
        // i indexes the whole file, BOM included, so checkpoints are file offsets rather than text
        // offsets.
        for (int i = 0; i < bytes.Length && k < index.CheckpointCount; i++)
            if (bytes[i] == '\n' && ++lf % 1000 == 0) Assert.Equal(i + 1, index.GetCheckpoint(k++));

        var meta = SidecarMetadata.Read(uwvz)!;
        var primary = Assert.Single(meta.Sources);
        Assert.Equal(SidecarSource.KindPlain, primary.Kind);
        Assert.Equal("app.log", primary.Name);
        Assert.Equal(bytes.Length, primary.LogicalLength);
        // Matches compares the stored source with one read fresh from the file on disk.
        Assert.True(primary.Matches(SidecarSource.FromFile(SidecarSource.KindPlain, path)));
        Assert.False(primary.Transcoded);
        Assert.Equal("utf-8", meta.TextEncoding);
        Assert.False(string.IsNullOrEmpty(meta.CreatedAt));

        // A source that changed since makes both the blocks and the index stale.
        File.AppendAllText(path, "more\n");
        // After the append the source no longer matches what was recorded, so both readers refuse.
        Assert.Null(CompressedByteSource.TryOpen(uwvz, path));
        Assert.Null(PersistedLineIndex.TryLoad(uwvz, path));
        // Without a source path the index loads without that check.
        Assert.NotNull(PersistedLineIndex.TryLoad(uwvz, null));
    }

    [Fact]
    public async Task CorruptBlock_IsRefusedByItsChecksum()
    {
        var path = MakeLog(out var bytes, out _);
        await SidecarBuilder.BuildAsync(path, 3, LineSeparator.Crlf, 1000);
        var uwvz = SidecarFiles.CompressedCachePathFor(path);
        using (var fs = new FileStream(uwvz, FileMode.Open, FileAccess.ReadWrite))
        {
            // Block 1 runs from offsets[1] to offsets[2] of the table at dirOffset (header byte 40).
            var head = new byte[72];
            // The first 72 bytes are read as the header; the Int64 at byte 40 locates the offset
            // table.
            fs.ReadExactly(head);
            // Three Int64 values, the start of block 0 and the boundaries of blocks 1 and 2.
            var table = new byte[24];
            fs.Position = BitConverter.ToInt64(head, 40);
            fs.ReadExactly(table);
            // Midpoint of block 1, so the damaged byte lies well inside that block.
            long middle = (BitConverter.ToInt64(table, 8) + BitConverter.ToInt64(table, 16)) / 2;
            fs.Position = middle;
            int b = fs.ReadByte();
            fs.Position = middle;
            // XOR with 0x5A always changes the byte, since the mask is not zero.
            fs.WriteByte((byte)(b ^ 0x5A));
        }
        await using var bad = CompressedByteSource.TryOpen(uwvz, null)!;
        var buffer = new byte[100];
        // Block 0 still reads correctly: damage fails only the block it is in.
        Assert.Equal(100, bad.Read(0, buffer));
        Assert.Equal(bytes.AsSpan(0, 100).ToArray(), buffer);
        // DefaultBlockSize + 10 lies in block 1 when the default block size was used for the
        // build.
        var ex = Assert.Throws<InvalidDataException>(() => bad.Read(SidecarBuilder.DefaultBlockSize + 10, buffer));
        Assert.Contains("checksum", ex.Message);
    }

    private sealed class ArrayBlockSource(byte[] bytes) : IBlockSource
    {
        public long Length => bytes.Length;
        /// <summary>
        /// The offset is cast to int, which is enough for the small arrays used here.
        /// </summary>
        public void ReadBlock(long offset, Span<byte> dest) => bytes.AsSpan((int)offset, dest.Length).CopyTo(dest);
    }

    [Fact]
    public async Task BlockSourceBuild_CarriesMetadata_AndEmptyTextHasNoLines()
    {
        // 2500 lines, each ending in LF.
        var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 2500).Select(i => $"edited {i}\n")));
        var carried = new SidecarMetadata([new SidecarSource(SidecarSource.KindGzip, "orig.log", 1234,
            ExpandedLength: 99) { Encoding = new SourceEncoding("shift_jis", 0, 1234, "Crlf") }], "2026-01-01T00:00:00.0000000Z");
        var outPath = Path.Combine(_dir, "edited.uwvz");
        // carriedMetadata supplies the source description that would otherwise come from the file.
        var result = await SidecarBuilder.BuildAsync(new ArrayBlockSource(text), outPath, 0, 0, NewlineStyle.Lf,
            carriedMetadata: carried);
        Assert.Equal(2500, result.TotalLines);
        await using (var src = CompressedByteSource.TryOpen(outPath, null)!)
            Assert.Equal(text, ReadAll(src));
        var meta = SidecarMetadata.Read(outPath)!;
        var source = Assert.Single(meta.Sources);
        // The carried source is stored unchanged, but CreatedAt is stamped anew.
        Assert.Equal(carried.PrimarySource, source);
        Assert.NotEqual("2026-01-01T00:00:00.0000000Z", meta.CreatedAt);
        // 2500 LFs give checkpoints after LF 1000 and LF 2000.
        Assert.Equal(2, PersistedLineIndex.TryLoad(outPath, null)!.CheckpointCount);

        var empty = Path.Combine(_dir, "empty.uwvz");
        // Empty input still gives a valid, current-version file with zero lines and zero blocks.
        var none = await SidecarBuilder.BuildAsync(new ArrayBlockSource([]), empty, 0, 0, NewlineStyle.Lf);
        Assert.Equal((0, 0), (none.TotalLines, none.BlockCount));
        Assert.True(UwvzLayout.IsCurrentVersion(empty));
        await using (var src = CompressedByteSource.TryOpen(empty, null)!)
            Assert.Equal(0, src.Length);
        Assert.Equal(0, PersistedLineIndex.TryLoad(empty, null)!.TotalLines);
    }

    [Fact]
    public async Task IsCurrentVersion_RefusesOtherVersionsAndDamage()
    {
        var path = Path.Combine(_dir, "x.log");
        File.WriteAllText(path, "a\nb\n");
        await SidecarBuilder.BuildAsync(path, 0, LineSeparator.Lf, 0);
        var uwvz = SidecarFiles.CompressedCachePathFor(path);
        Assert.True(UwvzLayout.IsCurrentVersion(uwvz));
        var bytes = File.ReadAllBytes(uwvz);

        var old = Path.Combine(_dir, "old.uwvz");
        // Changing byte 4 makes IsCurrentVersion refuse the file, and both readers then return
        // null.
        bytes[4] = 4;
        File.WriteAllBytes(old, bytes);
        Assert.False(UwvzLayout.IsCurrentVersion(old));
        Assert.Null(CompressedByteSource.TryOpen(old, null));
        Assert.Null(PersistedLineIndex.TryLoad(old, null));

        var cut = Path.Combine(_dir, "cut.uwvz");
        // Only the first 80 bytes are kept, a little more than the 72-byte header, so the rest of
        // the file is missing.
        File.WriteAllBytes(cut, File.ReadAllBytes(uwvz)[..80]);
        Assert.False(UwvzLayout.IsCurrentVersion(cut));
        // A missing file gives false rather than an exception.
        Assert.False(UwvzLayout.IsCurrentVersion(Path.Combine(_dir, "missing.uwvz")));
        Assert.Null(SidecarMetadata.Read(cut));
    }

    private static (int Code, string Out, string Err) Main(params string[] args)
    {
        // The console writers are saved and put back in finally, so a failing call does not leave
        // the console redirected for other tests.
        var (o, e) = (Console.Out, Console.Error);
        var (outText, errText) = (new StringWriter(), new StringWriter());
        Console.SetOut(outText);
        Console.SetError(errText);
        try { return (Program.Main(args), outText.ToString(), errText.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    [Fact]
    public void Convert_ThroughMain_WritesUwvz_RefusesMissingFileAndUwvzInput()
    {
        var path = Path.Combine(_dir, "small.log");
        // Three lines, the last without a break, so the index counts 3.
        File.WriteAllText(path, "a\r\nb\r\nc");
        var (code, output, _) = Main("convert", path);
        Assert.Equal(0, code);
        Assert.Contains("small.log.uwvz", output);
        var uwvz = SidecarFiles.CompressedCachePathFor(path);
        Assert.True(UwvzLayout.IsCurrentVersion(uwvz));
        Assert.Equal(3, PersistedLineIndex.TryLoad(uwvz, path)!.TotalLines);
        Assert.Equal("small.log", SidecarMetadata.Read(uwvz)!.PrimarySource!.Name);

        (code, output, var err) = Main("convert", Path.Combine(_dir, "missing.log"), path);
        Assert.Equal(2, code);
        Assert.Contains("missing.log", err);
        Assert.Contains("small.log.uwvz", output);

        (code, _, err) = Main("convert", uwvz);
        Assert.Equal(2, code);
        Assert.Contains(".uwvz", err);
        Assert.False(File.Exists(uwvz + ".uwvz"));

        // A compressed input is stored as its text, not as its compressed bytes.
        var gz = Path.Combine(_dir, "small.log.gz");
        using (var f = File.Create(gz))
        using (var z = new System.IO.Compression.GZipStream(f, System.IO.Compression.CompressionLevel.Optimal))
            z.Write("x\ny\n"u8);
        (code, _, _) = Main("convert", gz);
        Assert.Equal(0, code);
        var gzIndex = PersistedLineIndex.TryLoad(SidecarFiles.CompressedCachePathFor(gz), null)!;
        // 4 bytes is the length of the decompressed text, which holds 2 lines.
        Assert.Equal((4L, 2L), (gzIndex.FileLength, gzIndex.TotalLines));
    }

    [Fact]
    public async Task Utf8Restorer_RestoresTheRecordedEncoding_AcrossChunks()
    {
        var sjis = new SourceEncoding("shift_jis", 0, 10, "Crlf");
        var text = Encoding.UTF8.GetBytes("日本語\r\n€x");
        var outPath = Path.Combine(_dir, "t.uwvz");
        await SidecarBuilder.BuildAsync(new ArrayBlockSource(text), outPath, 0, 0, NewlineStyle.Crlf,
            carriedMetadata: new SidecarMetadata([new SidecarSource(SidecarSource.KindGzip, "t.gz", 10) { Encoding = sjis }]));
        var restorer = new Utf8Restorer(Utf8Restorer.EncodingOf(outPath)!);
        // Cut inside the second character: its bytes wait for the next chunk.
        var restored = restorer.Restore(text.AsSpan(0, 4)).ToArray()
            .Concat(restorer.Restore(text.AsSpan(4)).ToArray())
            .Concat(restorer.Restore([], final: true).ToArray()).ToArray();
        // Code page 932 is only available on .NET after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The euro sign comes back as ? and is counted once in Unrepresentable.
        Assert.Equal(Encoding.GetEncoding(932).GetBytes("日本語\r\n?x"), restored);
        Assert.Equal(1, restorer.Unrepresentable);
        // No BOM is written before the restored text.
        Assert.Empty(restorer.Bom);
    }

    [Fact]
    public async Task Appender_StopsAtBlockBoundary_ResumesAndIgnoresBytesPastSourceLength()
    {
        var bytes = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 30000).Select(i => $"row {i}\n")));
        var path = Path.Combine(_dir, "grow.log");
        File.WriteAllBytes(path, bytes);
        var (length, ticks) = SidecarFiles.SourceKey(path);
        const int block = 64 * 1024;
        // Rounds up so a short last block is counted too.
        int blocks = (int)((length + block - 1) / block);
        var uwvz = SidecarFiles.CompressedCachePathFor(path);
        var state = new PartialSidecar
        {
            TmpPath = uwvz + ".tmp", UwvzPath = uwvz, SourcePath = path, SourceLength = length, SourceTicks = ticks,
            BlockSize = block, BlockCount = blocks, Offsets = new long[blocks + 1], Checksums = new ulong[blocks],
            Separator = LineSeparator.Lf, BlockLines = 1000,
        };
        // Block 0's data starts right after the header.
        state.Offsets[0] = UwvzLayout.HeaderLength;

        // A search that stops inside block 2: the short block is not written, so a resume starts at a boundary.
        var first = SidecarAppender.Begin(state)!;
        // 2 * block + 100 bytes: blocks 0 and 1 are complete and block 2 has only 100 bytes.
        first.Append(0, bytes.AsSpan(0, 2 * block + 100));
        // false means the file is not complete yet.
        Assert.False(await first.FinishAsync());
        await first.DisposeAsync();
        Assert.Equal(2, state.NextBlock);
        Assert.Equal(2L * block, state.ScannedTo);
        Assert.True(state.CanResume);

        // The rest, read from a file that has grown meanwhile: bytes past SourceLength stay out.
        var rest = SidecarAppender.Resume(state)!;
        Assert.Equal(2L * block, rest.NextOffset);
        // The whole file plus an extra line is given from offset 0, and the readback below shows
        // that only the bytes up to SourceLength were stored.
        rest.Append(0, [.. bytes, .. "grown\n"u8.ToArray()]);
        Assert.True(await rest.FinishAsync());
        await rest.DisposeAsync();
        // TmpPath is cleared once the build is finished.
        Assert.Equal("", state.TmpPath);

        await using (var src = CompressedByteSource.TryOpen(uwvz, null)!)
            Assert.Equal(bytes, ReadAll(src));
        var index = PersistedLineIndex.TryLoad(uwvz, path)!;
        Assert.Equal(30000, index.TotalLines);
        // Every line ends in LF, so the last checkpoint falls at the end of the file: 30000 / 1000
        // = 30.
        Assert.Equal(30, index.CheckpointCount);
    }
}
