/*
 * The editing engine: edit mode on a made multi-block .uwvz (typing, deleting, pasting, deleting
 * lines, replace all, rectangle cut/paste, undo/redo), save, save as and export read back, crash
 * recovery from the .ewvz journal, and the edge cases of counting lines, a redo replayed after a
 * reopen, stepping over edits, a document cut short, a replace past the end and a failed open.
 */
using System.Text;
using SolneRel.Core;
using SolneRel.Editor.Core;
using SolneRel.Pro.Core;

namespace SolneRel.Tests;

public sealed class EditorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder and its
    /// .uwvz, .ewvz and export files never meet another test's.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("editor-tests-").FullName;

    // A view built by an earlier test points the yield at its UI thread; the engine runs without one.
    public EditorTests() => EditModeController.YieldToUi = async () => await Task.Yield();

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open at teardown does not fail the
        // test; any other exception still surfaces.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>An original held in memory, counting newlines by scanning.</summary>
    private sealed class MemSource(byte[] data) : IByteRangeSource
    {
        /// <summary>
        /// Read returns 0 at or past the end, otherwise min(buffer, remaining) bytes: with 15 bytes
        /// of data, offset 12 and an 8-byte buffer it copies 3.
        /// </summary>
        public long Length => data.Length;
        public int Read(long offset, Span<byte> buffer)
        {
            if (offset >= data.Length) return 0;
            int n = (int)Math.Min(buffer.Length, data.Length - offset);
            data.AsSpan((int)offset, n).CopyTo(buffer);
            return n;
        }
        /// <summary>
        /// Newline counting goes through the engine's ByteScan over this source's Read, so an
        /// in-memory original is scanned the same way as any other source without an index.
        /// </summary>
        public long CountNewlines(long offset, long length) => SolneRel.Editor.Core.ByteScan.CountNewlines(this, offset, length);
        public long OffsetAfterNthNewline(long offset, long length, long n) => SolneRel.Editor.Core.ByteScan.OffsetAfterNthNewline(this, offset, length, n);
    }

    /// <summary>
    /// Every OpenWith in this class passes this same key, so a reopen of a journal or crash image
    /// uses the key the writing session used.
    /// </summary>
    private static readonly EwvzTargetKey Key = new(1, 2, 3);

    /// <summary>
    /// The journal goes in the test folder under the given name; -1 is passed through when the
    /// caller gives no line count.
    /// </summary>
    private EditSession OpenMem(string text, string name = "m.ewvz", long lines = -1) =>
        EditSession.OpenWith(new MemSource(Encoding.UTF8.GetBytes(text)), Path.Combine(_dir, name), Key, lines);

    /// <summary>
    /// Text trusts Read to fill the buffer; ReadAll below also asserts the count it returns.
    /// </summary>
    private static string Text(EditDocument doc)
    {
        var buf = new byte[doc.TotalLength];
        doc.Read(0, buf);
        return Encoding.UTF8.GetString(buf);
    }

    private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>Copies an .ewvz while its session still holds it: the file as a crash leaves it.</summary>
    private string CrashImage(string name)
    {
        // The source is opened with FileShare.ReadWrite because the live session still holds the
        // .ewvz for writing; the copy is a separate file, so reopening it never contends with that
        // handle.
        string copy = Path.Combine(_dir, "crash-" + name);
        using (var src = new FileStream(Path.Combine(_dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var dst = File.Create(copy))
            src.CopyTo(dst);
        return copy;
    }

    [Fact]
    public async Task JournalReplaysAfterCrashWithATornTail()
    {
        const string original = "0123456789\nabc\n";
        var s = OpenMem(original);
        // Trace: the insert gives "0123456789!\nabc\n", the replace gives "Z3456789!\n…", the undo
        // restores the inserted text, and the delete drops "01", all four recorded in the journal.
        s.Insert(10, B("!"));
        s.Replace(0, 3, B("Z"));
        s.Undo();
        s.Delete(0, 2);
        Assert.Equal("23456789!\nabc\n", Text(s.Document));
        var image = CrashImage("m.ewvz");
        // The bytes appended after the last whole record leave the file as a write cut off
        // mid-record would; recovery has to stop at the last complete record.
        await using (var torn = new FileStream(image, FileMode.Append))
            torn.Write([2, 0, 0, 0, 84, 0]);
        await using (var r = EditSession.OpenWith(new MemSource(B(original)), image, Key))
        {
            Assert.True(r.Recovered);
            Assert.Equal("23456789!\nabc\n", Text(r.Document));
            // The recovered text has two newlines, so its end offset lies on line index 2, the
            // empty line after the final newline.
            Assert.Equal(2, r.Document.OffsetToLineIndex(r.Document.TotalLength));
            // Two undos, not three: the replace was already undone before the crash, so only the
            // delete and the insert remain to undo.
            r.Undo(); r.Undo();
            Assert.Equal(original, Text(r.Document));
            Assert.False(r.CanUndo);
        }
        // The undos made after the recovery are read back on the next open.
        await using (var again = EditSession.OpenWith(new MemSource(B(original)), image, Key))
            Assert.Equal(original, Text(again.Document));
        // The first session is disposed only now; its handle on m.ewvz stayed open through both
        // reopens of the copy.
        await s.DisposeAsync();
    }

    // The original piece took the index's line count as its newline count.
    [Fact]
    public async Task OriginalWithoutFinalNewlineCountsNewlinesNotLines()
    {
        // "a\nb\nc" has three lines but two newlines; after inserting "x\n" there are three
        // newlines, whereas taking 3 as the original's newline count would give 3 + 1 = 4.
        await using var s = OpenMem("a\nb\nc", lines: 3);
        s.Insert(0, B("x\n"));
        Assert.Equal(3, s.Document.TotalLines);
        Assert.Equal(3, s.Document.OffsetToLineIndex(s.Document.TotalLength));
    }

    // An undone batch redone after a reopen replays in its own order.
    [Fact]
    public async Task RedoOfUndoneBatchAfterReopenKeepsOrder()
    {
        await using (var s = OpenMem("0123456789XYZ"))
        {
            s.BeginBatch();
            s.Insert(10, B("a")); s.Insert(11, B("b")); s.Insert(12, B("c"));
            s.EndBatch();
            // The single undo takes back the whole batch, and disposing then writes nothing more
            // to the journal.
            s.Undo();
        }
        // The same journal name reopens the record s wrote, undo included, so the batch is on the
        // redo stack.
        await using var r = OpenMem("0123456789XYZ");
        r.Redo();
        // Each insert's offset assumes the ones before it (b at 11 after a at 10), so replaying
        // them in another order would give different text.
        Assert.Equal("0123456789abcXYZ", Text(r.Document));
    }

    // Next/previous edit step over whole regions, not over the pieces of one.
    [Fact]
    public async Task NextAndPreviousEditStepByRegion()
    {
        await using var s = OpenMem(new string('.', 60));
        // The three adjacent one-byte replacements form one region, 10 up to 13 with the end
        // exclusive, so stepping from 10 lands on 50 and not on 11 or 12.
        s.Replace(10, 1, B("a")); s.Replace(11, 1, B("b")); s.Replace(12, 1, B("c"));
        s.Replace(50, 1, B("d"));
        Assert.Equal(50, EditRegions.NextAfter(s.Document, 10));
        Assert.Equal(10, EditRegions.PreviousBefore(s.Document, 50));
        // No region starts after 50, so the step forward returns null.
        Assert.Null(EditRegions.NextAfter(s.Document, 50));
        Assert.Equal([(10L, 13L), (50L, 51L)], EditRegions.InRange(s.Document, 0, 60));

        // An edit behind more pieces than one lookup returns is still found.
        await using var m = OpenMem(new string('.', 10_000), "many.ewvz");
        // Removing 4200 separate bytes leaves 10,000 − 4,200 = 5,800 bytes split into thousands of
        // pieces; 5800 is therefore the end offset, and the expected results skip the deletions.
        m.DeleteAll(Enumerable.Range(0, 4200).Select(i => (i * 2L, 1L)));
        m.Replace(5000, 1, B("x"));
        Assert.Equal(5000, EditRegions.NextAfter(m.Document, 0));
        Assert.Equal(5000, EditRegions.PreviousBefore(m.Document, 5800));
    }

    // A document cut short of the original's end diverges at its end.
    [Fact]
    public async Task TruncatedDocumentDiverges()
    {
        await using var s = OpenMem("abc\ndef\n");
        // -1 means no divergence from the original.
        Assert.Equal(-1, s.Document.FirstDivergenceOffset());
        s.Delete(4, 4);
        // Deleting "def\n" leaves "abc\n", which still matches the original byte for byte, so
        // divergence is reported at 4, where the document ends and the original goes on.
        Assert.Equal(4, s.Document.FirstDivergenceOffset());
    }

    // A replace past the end fails before anything reaches the journal.
    [Fact]
    public async Task OutOfRangeReplaceIsNotJournaled()
    {
        await using var s = OpenMem("abc\n");
        // Offset 2 plus length 5 reaches 7, past the 4-byte text, so the call throws;
        // HasUnsavedEdits and the replayed crash image both show nothing was recorded.
        Assert.Throws<ArgumentOutOfRangeException>(() => s.Replace(2, 5, B("zz"), B("c\nXYZ")));
        Assert.False(s.HasUnsavedEdits);
        var image = CrashImage("m.ewvz");
        await using var r = EditSession.OpenWith(new MemSource(B("abc\n")), image, Key);
        Assert.Equal("abc\n", Text(r.Document));
    }

    // ---- edit mode on a made .uwvz (several 4 MiB blocks) ----

    private const int MadeLines = 60_000;
    /// <summary>
    /// Built once and shared by every test: each line is "line ", a six-digit number, 71 fixed
    /// bytes and "\n", 83 bytes in all, so 60,000 lines make 4,980,000 bytes, and line i starts
    /// with its own zero-padded number.
    /// </summary>
    private static readonly Lazy<byte[]> MadeText = new(() =>
    {
        var sb = new StringBuilder();
        for (int i = 0; i < MadeLines; i++)
            sb.Append("line ").Append(i.ToString("D6")).Append(" lorem ipsum dolor sit amet, consectetur adipiscing elit sed do eiusmod\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    });

    private sealed class ArrayBlocks(byte[] data) : IBlockSource
    {
        public long Length => data.Length;
        /// <summary>
        /// ReadBlock does no clamping: callers must ask only for ranges inside Length.
        /// </summary>
        public void ReadBlock(long offset, Span<byte> dest) => data.AsSpan((int)offset, dest.Length).CopyTo(dest);
    }

    /// <summary>Writes <paramref name="text"/> as a .uwvz (with its line index) in the test folder.</summary>
    private async Task<string> MakeUwvz(byte[] text, string name = "made.uwvz")
    {
        string path = Path.Combine(_dir, name);
        // Writes the .uwvz and its line index at path.
        await SidecarBuilder.BuildAsync(new ArrayBlocks(text), path, 0, 0, NewlineStyle.Lf);
        return path;
    }

    /// <summary>
    /// The `!` depends on MakeUwvz having written the line index; discard is passed straight
    /// through to StartAsync.
    /// </summary>
    private static Task<EditModeController> Start(string uwvz, bool discard = false) =>
        EditModeController.StartAsync(uwvz, Path.GetFileName(uwvz),
            new PersistedLineIndexCheckpoints(PersistedLineIndex.TryLoad(uwvz, null)!), NewlineStyle.Lf, discard);

    private static byte[] ReadAll(EditDocument doc)
    {
        var buf = new byte[doc.TotalLength];
        // Unlike Text, this asserts that Read filled the whole buffer.
        Assert.Equal(buf.Length, doc.Read(0, buf));
        return buf;
    }

    [Fact]
    public async Task TypingBackspaceDeleteAndPasteUndoToTheOriginalBytes()
    {
        await using var c = await Start(await MakeUwvz(MadeText.Value));
        var doc = c.Display.Document;
        Assert.Equal(ViewMode.Composed, c.Display.Mode);
        Assert.Equal(MadeLines, doc.TotalLines);
        var typing = new TypingSession(c);
        var t0 = DateTimeOffset.UnixEpoch;
        long at = c.Document.LineStartOffset(50_000);
        at = typing.Insert(at, "ab", NewlineStyle.Lf, t0);
        at = typing.Insert(at, "c", NewlineStyle.Lf, t0.AddMilliseconds(100));
        at = typing.Backspace(at, t0.AddMilliseconds(200));
        typing.End();
        Assert.StartsWith("abline 050000", doc.GetLine(50_000));
        // Removing "line" leaves "ab 050000…".
        c.Delete(at, 4);
        c.Insert(at, Encoding.UTF8.GetBytes(ClipboardText.ToDocumentNewlines("X\r\nY", NewlineStyle.Lf)));
        Assert.Equal(MadeLines + 1, doc.TotalLines);
        Assert.Equal("abX", doc.GetLine(50_000));
        Assert.StartsWith("Y 050000", doc.GetLine(50_001));
        Assert.Equal("X\nY", ClipboardText.Read(c.Document, at, 3, doc.Encoding));

        Assert.Equal(1, await c.UndoRedoAsync(redo: false, null!));
        Assert.Equal(1, await c.UndoRedoAsync(redo: false, null!));
        // The first two undos take back the paste and the delete; the third takes back the typing
        // run, and its 3 matches that run's two inserts and one backspace.
        Assert.Equal(3, await c.UndoRedoAsync(redo: false, null!));
        Assert.False(c.CanUndo);
        Assert.Equal(MadeText.Value, ReadAll(c.Document));
        while (c.CanRedo) c.Redo();
        Assert.Equal("abX", doc.GetLine(50_000));
        Assert.Equal(MadeLines + 1, doc.TotalLines);
    }

    [Fact]
    public async Task DeleteLinesHitLinesAndReplaceAllUndoAsOneStepEach()
    {
        await using var c = await Start(await MakeUwvz(MadeText.Value));
        var doc = c.Display.Document;
        c.DeleteLines(1, 2);
        Assert.StartsWith("line 000003", doc.GetLine(1));
        long ten = c.Document.LineStartOffset(10);
        Assert.Equal(2, await c.DeleteHitLinesAsync([ten + 5, ten + 7, c.Document.LineStartOffset(59_000)]));
        Assert.Equal(MadeLines - 4, doc.TotalLines);
        Assert.StartsWith("line 000013", doc.GetLine(10));

        // Bytes 12 to 16 of each line are "lorem" ("line " is 0–4, the number 5–10, a space at
        // 11), so each hit swaps "lorem" for "L".
        var hits = Enumerable.Range(0, 3).Select(k => (c.Document.LineStartOffset(k) + 12, 5L)).ToList();
        Assert.Equal(3, await c.ReplaceAllAsync(hits, "L"u8.ToArray()));
        Assert.Equal("line 000000 L ipsum", doc.GetLine(0)[..19]);
        // One undo restores all three replacements; the next two undo the hit-line delete and the
        // line delete.
        c.Undo();
        Assert.Equal("line 000000 lorem", doc.GetLine(0)[..17]);
        c.Undo(); c.Undo();
        Assert.Equal(MadeText.Value, ReadAll(c.Document));
    }

    // The last-line test took a newline count for a line count.
    [Fact]
    public async Task DeletingTheSecondToLastLineKeepsTheLast()
    {
        await using (var c = await Start(await MakeUwvz(B("a\nb\nc"), "abc.uwvz")))
        {
            c.DeleteLines(1, 1);
            Assert.Equal("a\nc", Encoding.UTF8.GetString(ReadAll(c.Document)));
            Assert.Equal(2, c.Display.Document.TotalLines);
            c.Undo();
            // Offset 2 is the start of "b", so the hit-line path must give the same result.
            await c.DeleteHitLinesAsync([2]);
            Assert.Equal("a\nc", Encoding.UTF8.GetString(ReadAll(c.Document)));
        }
    }

    [Fact]
    public async Task RectangleCutAndPasteEachUndoAtOnce()
    {
        await using var c = await Start(await MakeUwvz(B("abcdef\nab\nabcdef\n"), "rect.uwvz"));
        Assert.Equal(2, await RectangleEdit.CutAsync(c, new RectSelection(0, 2, 2, 4)));
        Assert.Equal("abef\nab\nabef\n", Encoding.UTF8.GetString(ReadAll(c.Document)));
        // Four rows pasted at column 2 over three lines: the fourth row adds a new line padded
        // with two spaces up to column 2.
        await RectangleEdit.PasteAsync(c, 0, 2, ["XY", "XY", "XY", "XY"], NewlineStyle.Lf);
        Assert.Equal("abXYef\nabXY\nabXYef\n  XY\n", Encoding.UTF8.GetString(ReadAll(c.Document)));
        c.Undo();
        Assert.Equal("abef\nab\nabef\n", Encoding.UTF8.GetString(ReadAll(c.Document)));
        c.Undo();
        Assert.Equal("abcdef\nab\nabcdef\n", Encoding.UTF8.GetString(ReadAll(c.Document)));
    }

    [Fact]
    public async Task SaveAsSaveAndExportReadBackByteForByte()
    {
        string uwvz = await MakeUwvz(MadeText.Value);
        await using var c = await Start(uwvz);
        // Replacing "line" with "LINE\nnew" adds one line and deleting the first line removes one,
        // so the count stays at MadeLines, as the saved index shows.
        c.Replace(c.Document.LineStartOffset(45_000), 4, "LINE\nnew"u8);
        c.Delete(0, c.Document.LineStartOffset(1));
        var edited = ReadAll(c.Document);

        string other = Path.Combine(_dir, "other.uwvz");
        await c.SaveAsync(other);
        Assert.False(c.HasUnsavedEdits);
        // Save-as to another file clears the unsaved flag but keeps the undo history; saving over
        // the open file clears that history.
        Assert.True(c.CanUndo);
        await using (var back = UwvzOriginalSource.TryOpen(other)!)
        {
            var bytes = new byte[back.Length];
            back.Read(0, bytes);
            Assert.Equal(edited, bytes);
            Assert.Equal(MadeLines, back.TotalLines);
        }

        await c.SaveAsync(uwvz);
        Assert.False(c.CanUndo);
        Assert.Equal(edited, ReadAll(c.Document));
        Assert.Equal(MadeLines, PersistedLineIndex.TryLoad(uwvz, null)!.TotalLines);

        string txt = Path.Combine(_dir, "out.txt");
        await EditorIo.ExportTextAsync(c.Session, txt);
        Assert.Equal(edited, File.ReadAllBytes(txt));
    }

    [Fact]
    public async Task ReopenAfterACrashRecoversTheEditsFromTheJournal()
    {
        string uwvz = await MakeUwvz(MadeText.Value);
        string crashed = Path.Combine(_dir, "crashed.uwvz");
        byte[] edited;
        await using (var c = await Start(uwvz))
        {
            c.Insert(c.Document.LineStartOffset(55_000), "new line\n"u8);
            c.Delete(c.Document.LineStartOffset(3), 10);
            edited = ReadAll(c.Document);
            // The pair as a crash leaves it: the .uwvz and the journal written so far, no closing flush.
            File.Copy(uwvz, crashed);
            File.SetLastWriteTimeUtc(crashed, File.GetLastWriteTimeUtc(uwvz));
            // FileShare.ReadWrite is needed because c still holds the journal open for writing.
            using var live = new FileStream(EwvzFile.PathFor(uwvz), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var copy = File.Create(EwvzFile.PathFor(crashed));
            live.CopyTo(copy);
        }
        await using (var r = await Start(crashed))
        {
            Assert.True(r.Session.Recovered);
            Assert.Equal(edited, ReadAll(r.Document));
            Assert.Equal(MadeLines + 1, r.Display.Document.TotalLines);
            r.Index.InvalidateFrom(0);
            // After the whole index is invalidated, it is rebuilt in steps of 1 << 20 = 1,048,576
            // until StepIndexRebuild returns false; the count must come out the same as before.
            while (r.StepIndexRebuild(1 << 20)) { }
            Assert.Equal(MadeLines + 1, r.Display.Document.TotalLines);
        }
        string txt = Path.Combine(_dir, "applied.txt");
        // applyEdits applies the journal next to the file to the export.
        await EditorIo.ExportTextAsync(crashed, txt, applyEdits: true);
        Assert.Equal(edited, File.ReadAllBytes(txt));
        // discard opens the untouched original bytes; after DiscardAsync, even with a new edit,
        // the journal file is gone.
        await using (var d = await Start(crashed, discard: true))
        {
            Assert.Equal(MadeText.Value, ReadAll(d.Document));
            d.Insert(0, "x"u8);
            await d.DiscardAsync();
        }
        Assert.False(File.Exists(EwvzFile.PathFor(crashed)));
    }

    // A failed open left the .ewvz open.
    [Fact]
    public async Task FailedOpenReleasesTheEwvz()
    {
        string uwvz = await MakeUwvz(B("abc\n"), "s8.uwvz");
        await using (var c = await Start(uwvz))
            c.Insert(0, "x"u8);
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        Assert.Throws<OperationCanceledException>(() => EditSession.Open(uwvz, cts.Token));
        // FileShare.None succeeds only if no handle on the .ewvz is left, so a leak would throw
        // IOException here.
        using var exclusive = new FileStream(EwvzFile.PathFor(uwvz), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        // OpenWith also closes the record when its replay fails (a record made on a longer original).
        await using var s = OpenMem("abcdef", "short.ewvz");
        s.Delete(4, 2);
        string image = CrashImage("short.ewvz");
        // The record deletes bytes 4 to 6, which a 2-byte original does not have, so the replay
        // throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => EditSession.OpenWith(new MemSource(B("ab")), image, Key));
        using var imageExclusive = new FileStream(image, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }
}
