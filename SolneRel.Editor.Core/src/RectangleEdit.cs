using System.Text;
using SolneRel.Core;
using SolneRel.Pro.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// Rectangle (column) editing: cutting and pasting a column block.
/// </summary>
/// <remarks>
/// A column is a cell range, not a byte offset — <see cref="DisplayCells"/> is what knows a
/// tab or a wide glyph is more than one character, and that one character may take several
/// bytes, so a cell range maps onto a run of lines whose byte lengths all differ. Every
/// operation here walks the selection's lines from the bottom up instead of top down:
/// cutting or inserting a line's worth of text never moves the start offsets of the lines
/// above it, so editing from the bottom needs no offset recalculation between lines at all.
/// </remarks>
public static class RectangleEdit
{
    /// <summary>
    /// Deletes the selected column range from every line it touches, lines short enough that
    /// the range starts past their width left alone. One undo step for the whole cut, the same
    /// batching <see cref="TypingSession"/> uses for a run of typed characters.
    /// </summary>
    public static async Task<int> CutAsync(
        EditModeController c, RectSelection sel, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var doc = c.Display.Document;
        long lineCount = doc.TotalLines ?? 0;
        if (lineCount <= 0 || sel.ColCount <= 0)
            return 0;
        // The selection is clamped to the existing lines; a selection wholly outside them cuts the
        // nearest edge line.
        long top = Math.Clamp(sel.TopLine, 0, lineCount - 1);
        long bottom = Math.Clamp(sel.BottomLine, 0, lineCount - 1);

        var enc = doc.Encoding;
        int changed = 0;
        long linesToWalk = bottom - top + 1;
        c.Session.BeginBatch();
        try
        {
            for (long line = bottom; line >= top; line--)
            {
                ct.ThrowIfCancellationRequested();
                string text = doc.GetLine(line);
                // endIdx <= startIdx means the line ends before the left column, so nothing is
                // deleted there.
                var (startIdx, endIdx, _) = DisplayCells.CellRangeToChars(text, sel.LeftCol, sel.RightCol);
                if (endIdx <= startIdx)
                    continue;
                // Byte offsets come from encoding the text before the cut, so a multi-byte
                // character before the column moves the start by its encoded width.
                long byteStart = c.Document.LineStartOffset(line) + enc.GetByteCount(text.AsSpan(0, startIdx));
                long byteLen = enc.GetByteCount(text.AsSpan(startIdx, endIdx - startIdx));
                c.Session.Delete(byteStart, byteLen);
                changed++;
                // Report progress and yield every 512 changed lines so the UI stays responsive
                // on large selections.
                if ((changed & 511) == 0)
                {
                    progress?.Report((double)(bottom - line + 1) / linesToWalk);
                    await EditModeController.YieldToUi();
                }
            }
            c.Session.EndBatch();
            progress?.Report(1);
            return changed;
        }
        catch
        {
            // Close the batch, then roll back whatever the earlier iterations already changed,
            // so a failed or cancelled cut leaves the document as it was.
            c.Session.EndBatch();
            // The batch is closed first so one Undo takes back every line cut so far as a single
            // step.
            if (changed > 0)
                c.Session.Undo();
            throw;
        }
        finally
        {
            c.RefreshView();
        }
    }

    /// <summary>
    /// Inserts a rectangular block at the selection's top-left corner, line by line: each
    /// row of the block is written beginning at <paramref name="col"/>, padding the line
    /// with spaces if it ends before that cell. On lines that already run past the insertion
    /// column the row is inserted there, pushing the rest of the line to the right. One undo
    /// step for the whole paste, like <see cref="CutAsync"/>.
    /// </summary>
    /// <remarks>
    /// A block taller than what's left of the document below its top line appends the
    /// remainder as new lines at the end (separated by the document's own newline style,
    /// plus one more if the last existing line doesn't already end with it) instead of
    /// failing — the same way typing past the last character of the last line simply
    /// extends the document there rather than needing a separate "insert a line" command.
    /// </remarks>
    public static async Task<int> PasteAsync(
        EditModeController c, long topLine, int col, IReadOnlyList<string> rectLines, NewlineStyle newline,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (rectLines.Count == 0)
            return 0;
        var doc = c.Display.Document;
        var enc = doc.Encoding;
        long totalLines = doc.TotalLines ?? 0;
        string nl = ClipboardText.NewlineOf(newline);

        // How much of the block fits within the lines that already exist at or below the top.
        int existing = (int)Math.Min(rectLines.Count - 1, Math.Max(-1, totalLines - 1 - topLine));

        c.Session.BeginBatch();
        int done = 0;
        try
        {
            // The append happens before the bottom-up inserts, since it only touches the end and
            // leaves existing line offsets unchanged.
            if (existing < rectLines.Count - 1)
            {
                var append = new StringBuilder();
                bool needsLeadingNewline = !EndsWithNewline(c, enc, nl);
                if (needsLeadingNewline)
                    append.Append(nl);
                for (int i = existing + 1; i < rectLines.Count; i++)
                {
                    append.Append(' ', Math.Max(0, col)).Append(rectLines[i]);
                    // When a leading newline was added, the last row gets no trailing one, so the
                    // document's ending style stays as it was.
                    if (!needsLeadingNewline || i < rectLines.Count - 1)
                        append.Append(nl);
                }
                c.Session.Insert(c.Document.TotalLength, enc.GetBytes(append.ToString()));
                done += rectLines.Count - 1 - existing;
            }
            // Bottom-up over the lines that already exist, so each line's insert above hasn't
            // shifted where the one being worked on now starts.
            for (int i = existing; i >= 0; i--)
            {
                ct.ThrowIfCancellationRequested();
                long line = topLine + i;
                string text = doc.GetLine(line);
                var (idx, actualCell) = DisplayCells.CellToCharIndex(text, col);
                // actualCell is the padding still needed when the line ends before col; zero means
                // the row goes inside the existing text.
                string piece = actualCell > 0 ? new string(' ', actualCell) + rectLines[i] : rectLines[i];
                long at = c.Document.LineStartOffset(line) + enc.GetByteCount(text.AsSpan(0, idx));
                c.Session.Insert(at, enc.GetBytes(piece));
                if ((++done & 511) == 0)
                {
                    progress?.Report((double)done / rectLines.Count);
                    await EditModeController.YieldToUi();
                }
            }
            c.Session.EndBatch();
            progress?.Report(1);
            return done;
        }
        catch
        {
            c.Session.EndBatch();
            if (done > 0)
                c.Session.Undo();
            throw;
        }
        finally
        {
            c.RefreshView();
        }
    }

    private static bool EndsWithNewline(EditModeController c, Encoding enc, string nl)
    {
        long total = c.Document.TotalLength;
        int nlBytes = enc.GetByteCount(nl);
        // A document shorter than one newline cannot end with one.
        if (total < nlBytes)
            return false;
        var tail = new byte[nlBytes];
        c.Document.Read(total - nlBytes, tail);
        return tail.AsSpan().SequenceEqual(enc.GetBytes(nl));
    }
}
