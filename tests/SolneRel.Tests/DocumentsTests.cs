/*
 * Documents: opening through ProDocuments, building the .uwvz in the
 * background and swapping it in, the Pro search on a raw file and on its .uwvz, and a gzip input
 * read through the open flow. The class's tests run one after another (they set ProDocuments'
 * static threshold).
 */
using System.IO.Compression;
using System.Text;
using SolneRel.Core;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;

namespace SolneRel.Tests;

public sealed class DocumentsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uvg-docs-").FullName;
    private readonly long _threshold = ProDocuments.MinSidecarBytes;
    private readonly long _finishBytes = ProDocuments.FinishIndexMaxBytes;
    private readonly double _finishFraction = ProDocuments.FinishIndexFraction;

    public void Dispose()
    {
        ProDocuments.MinSidecarBytes = _threshold;
        ProDocuments.FinishIndexMaxBytes = _finishBytes;
        ProDocuments.FinishIndexFraction = _finishFraction;
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Log lines; every 7th is an ERROR, every 5th says "Timeout" in some case.</summary>
    private static List<string> LogLines(int count) => Enumerable.Range(0, count)
        .Select(i => $"2026-12-18 12:{i % 60:00}:00 {(i % 7 == 0 ? "ERROR" : "info")} job={i}{(i % 5 == 0 ? (i % 2 == 0 ? " timeout" : " TimeOut") : "")}")
        .ToList();

    [Fact]
    public async Task Open_PlainFile_GivesEncodingBomNewlineAndLines()
    {
        var text = string.Concat(Enumerable.Range(0, 5000).Select(i => $"行 {i}\r\n")) + "last";
        var path = Write("a.log", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)]);
        await using var s = ProDocuments.Open(path)!;
        Assert.Equal(65001, s.Document.Encoding.CodePage);
        Assert.Equal(3, s.Document.BomLength);
        Assert.Equal(NewlineStyle.Crlf, s.NewlineStyle);
        Assert.False(s.IsIndexed);
        await ProDocuments.StartIndexingAsync(s);       // small file: the index is built in memory
        Assert.Equal(5001, s.Document.TotalLines);
        Assert.False(File.Exists(path + ".uwvz"));
        Assert.Equal("行 0", s.Document.GetLine(0));
        Assert.Equal("last", s.Document.GetLine(5000));
        long at = s.Document.LineStartOffset(2048);
        Assert.Equal(2048, s.Document.LineIndexOfOffset(at + 3));
        Assert.Equal("行 2048", s.Document.GetLineAtOffset(at + 3));
    }

    [Fact]
    public async Task Open_Utf16_CountsTwoByteBreaks_AndUtf32IsRefused()
    {
        // 0x0A0A in UTF-16 LE is two LF bytes that are no line break.
        var path = Write("u16.log", [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("a\n\u0a0a b\nc\n")]);
        await using var s = ProDocuments.Open(path)!;
        await s.BuildIndexAsync();
        Assert.Equal(3, s.Document.TotalLines);
        Assert.Equal("\u0a0a b", s.Document.GetLine(1));

        var utf32 = Write("u32.log", [.. new UTF32Encoding(false, true).GetPreamble(), .. Encoding.UTF32.GetBytes("a\nb\n")]);
        Assert.Null(ProDocuments.Open(utf32));
    }

    [Fact]
    public async Task Indexing_WritesTheUwvz_AndSwapsItsIndexIn()
    {
        var lines = LogLines(20_000);
        var path = Write("big.log", Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
        ProDocuments.MinSidecarBytes = 1;
        await using (var s = ProDocuments.Open(path)!)
        {
            await ProDocuments.StartIndexingAsync(s);
            Assert.True(File.Exists(path + ".uwvz"));
            Assert.True(s.IsIndexed);
            Assert.NotNull(ProDocuments.GetState(s).SearchSource);
            Assert.Equal(20_000, s.Document.TotalLines);
            await ProDocuments.CleanupAsync(s);
        }
        // Opened again, the persisted index is there at once.
        await using (var again = ProDocuments.Open(path)!)
        {
            Assert.True(again.IsIndexed);
            Assert.Equal(lines[12_345], again.Document.GetLine(12_345));
            await ProDocuments.CleanupAsync(again);
        }
        // The .uwvz of a plain file opens its source while there is one, else on its own.
        await using (var redirected = ProDocuments.Open(path + ".uwvz")!)
        {
            Assert.Equal(path, redirected.DisplayName);
            await ProDocuments.CleanupAsync(redirected);
        }
        File.Delete(path);
        await using var alone = ProDocuments.Open(path + ".uwvz")!;
        Assert.IsType<CompressedByteSource>(alone.Source);
        Assert.True(alone.IsIndexed);
        Assert.Equal(lines[19_999], alone.Document.GetLine(19_999));
        await ProDocuments.CleanupAsync(alone);
    }

    [Fact]
    public async Task Search_GivesHitOffsets_OnRawFileAndOnUwvz()
    {
        var lines = LogLines(30_000);
        var bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
        var path = Write("s.log", bytes);
        var starts = new List<long>();
        long at = 0;
        foreach (var l in lines) { starts.Add(at); at += Encoding.UTF8.GetByteCount(l) + 2; }
        long[] Expect(Func<string, bool> match) => [.. lines.Select((l, i) => (l, i)).Where(p => match(p.l)).Select(p => starts[p.i])];

        var cases = new (SearchOptions Options, bool Invert, long[] Hits)[]
        {
            (new("ERROR", false, false), false, Expect(l => l.Contains("ERROR"))),
            (new(@"job=\d*99\b", true, false), false, Expect(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"job=\d*99\b"))),
            (new("timeout", false, true), false, Expect(l => l.Contains("timeout", StringComparison.OrdinalIgnoreCase))),
            (new("info", false, false), true, Expect(l => !l.Contains("info"))),
        };

        async Task Check(DocumentSession s)
        {
            foreach (var (options, invert, hits) in cases)
            {
                await ProDocuments.StartSearchAsync(s, options, invert);
                Assert.False(s.IsSearching);
                Assert.False(s.SearchTruncated);
                Assert.Equal(hits, s.SearchHits);
            }
        }

        await using var raw = ProDocuments.Open(path)!;
        await Check(raw);                               // not indexed: streamed from the raw file

        ProDocuments.MinSidecarBytes = 1;
        await ProDocuments.StartIndexingAsync(raw);
        Assert.IsType<CompressedByteSource>(ProDocuments.ScanSource(raw));
        await Check(raw);                               // indexed: one scan of the .uwvz
        Assert.NotNull(ProDocuments.ScanForCurrentSearch(raw));
        await ProDocuments.CleanupAsync(raw);
    }

    [Fact]
    public async Task SearchDuringTheBuild_StopsIt_AndTheSidecarStillComesIntoUse()
    {
        var lines = LogLines(400_000);
        var path = Write("p2.log", Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
        ProDocuments.MinSidecarBytes = 1;
        // Stop the build and append the rest from the search's bytes (P2) whatever the size.
        ProDocuments.FinishIndexMaxBytes = 0;
        ProDocuments.FinishIndexFraction = 2.0;
        await using var s = ProDocuments.Open(path)!;
        _ = ProDocuments.StartIndexingAsync(s);
        await ProDocuments.StartSearchAsync(s, new SearchOptions("ERROR", false, false));
        Assert.Equal(lines.Count(l => l.Contains("ERROR")), s.SearchHits.Count);
        // The sidecar is finished by the search or by the resumed build, never dropped.
        for (int i = 0; i < 300 && !(s.IsIndexed && ProDocuments.GetState(s).SearchSource is not null); i++) await Task.Delay(50);
        Assert.True(s.IsIndexed);
        Assert.NotNull(ProDocuments.GetState(s).SearchSource);
        Assert.Equal(lines[333_333], s.Document.GetLine(333_333));
        await ProDocuments.CleanupAsync(s);
    }

    [Fact]
    public async Task SearchDuringTheBuild_WhenTheUwvzCannotBePlaced_EndsAndIndexesInMemory()
    {
        var lines = LogLines(400_000);
        var path = Write("p2d.log", Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
        Directory.CreateDirectory(path + ".uwvz");      // the finished file cannot be moved there
        ProDocuments.MinSidecarBytes = 1;
        ProDocuments.FinishIndexMaxBytes = 0;
        ProDocuments.FinishIndexFraction = 2.0;
        await using var s = ProDocuments.Open(path)!;
        _ = ProDocuments.StartIndexingAsync(s);
        // The search stops the build once it is writing, and appends the rest itself.
        SpinWait.SpinUntil(() => ProDocuments.GetState(s).BuildPartial?.TmpPath.Length > 0, 10_000);
        await ProDocuments.StartSearchAsync(s, new SearchOptions("ERROR", false, false));
        Assert.False(s.IsSearching);
        Assert.Equal(lines.Count(l => l.Contains("ERROR")), s.SearchHits.Count);
        for (int i = 0; i < 300 && !s.IsIndexed; i++) await Task.Delay(50);
        Assert.True(s.IsIndexed);
        Assert.False(File.Exists(path + ".uwvz.tmp"));
        await ProDocuments.CleanupAsync(s);
    }

    private string Gzip(string name, byte[] text)
    {
        using var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, CompressionLevel.Fastest)) gz.Write(text);
        return Write(name, packed.ToArray());
    }

    [Fact]
    public async Task GzipInput_OpensAsItsConvertedText()
    {
        var lines = LogLines(3000);
        var path = Gzip("app.log.gz", Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
        ProDocuments.MinSidecarBytes = 1;
        await using (var first = ProDocuments.Open(path)!)
        {
            // The gzip bytes are no text: indexing converts it in the background.
            await ProDocuments.StartIndexingAsync(first);
            await ProDocuments.GetState(first).ConvertTask!;
            await ProDocuments.CleanupAsync(first);
        }
        await using var s = ProDocuments.Open(path)!;
        Assert.IsType<CompressedByteSource>(s.Source);
        await ProDocuments.StartIndexingAsync(s);
        Assert.Equal(3000, s.Document.TotalLines);
        Assert.Equal(lines[2999], s.Document.GetLine(2999));
        await ProDocuments.CleanupAsync(s);
    }

    [Fact]
    public async Task GzipCutShort_IsNotConverted()
    {
        var whole = File.ReadAllBytes(Gzip("whole.gz", Encoding.UTF8.GetBytes(string.Join("\n", LogLines(3000)))));
        var cut = Write("cut.log.gz", whole[..(whole.Length - 5)]);
        await Assert.ThrowsAsync<InvalidDataException>(() => InvestigationIo.CreateTranscodedSidecarAsync(cut, default));
        Assert.False(File.Exists(cut + ".uwvz"));
    }

    [Fact]
    public void ConvertCommand_XzAndBzip2CutShort_ReportedAndTheRestConverted()
    {
        // The first half of an xz file of 80 lines (made with the xz tool).
        var xz = Write("cut.log.xz", Convert.FromBase64String(
            "/Td6WFoAAATm1rRGAgAhARYAAAB0L+Wj4AJ2AGxdADYaSh8IoCtv/pTGQdMBWdXgQJCCtKMCOYt6s0Ljd6CGR2C45eR7MxQbdWRj+Im1HION3MxNt8s="));
        using var packed = new MemoryStream();
        using (var bz = new SharpCompress.Compressors.BZip2.BZip2Stream(packed, SharpCompress.Compressors.CompressionMode.Compress, false))
            bz.Write(Encoding.UTF8.GetBytes(string.Join("\n", LogLines(3000))));
        var whole = packed.ToArray();
        var bz2 = Write("cut.log.bz2", whole[..(whole.Length / 2)]);
        var notes = Write("notes.txt", "notes\n"u8.ToArray());
        var error = new StringWriter();
        Assert.Equal(CliExit.Error, SolneRel.Pro.App.ConvertCommand.Run([xz, bz2, notes], TextWriter.Null, error));
        Assert.Equal(2, error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.True(File.Exists(notes + ".uwvz"));
    }
}
