using System.Text;
using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// Coalesces a burst of per-keystroke document edits into one undo step.
/// </summary>
/// <remarks>
/// One recorded batch is opened when typing starts; further keystrokes at the point where the
/// previous one ended land in that same batch until an idle gap, a typed line break, or any
/// non-typing action closes it.
/// </remarks>
public sealed class TypingSession(EditModeController controller, TimeSpan? idleBreak = null)
{
    private readonly TimeSpan _idle = idleBreak ?? TimeSpan.FromSeconds(1);
    private bool _open;
    private long _nextOffset = -1;
    private DateTimeOffset _lastAt;

    /// <summary>True while a batch is open, i.e. consecutive keystrokes are still being coalesced.</summary>
    public bool IsActive => _open;

    /// <summary>
    /// Inserts <paramref name="text"/> (encoded with the document's own encoding) at
    /// <paramref name="offset"/>, coalescing with the previous insert if it was the immediately
    /// preceding keystroke at the same place within the idle window. Returns the offset just
    /// past the inserted bytes, so the caller can keep typing there.
    /// </summary>
    public long Insert(long offset, string text, NewlineStyle newline, DateTimeOffset now)
    {
        if (text.Length == 0)
            return offset;
        var enc = controller.Display.Document.Encoding;
        string stored = ClipboardText.ToDocumentNewlines(text, newline);
        var bytes = enc.GetBytes(stored);
        // Coalescing needs an open batch, the caret exactly where the last edit left it, and a gap
        // no longer than the idle window (1 second by default).
        bool consecutive = _open && offset == _nextOffset && now - _lastAt <= _idle;
        if (!consecutive)
        {
            End();
            controller.Session.BeginBatch();
            _open = true;
        }
        controller.Insert(offset, bytes);
        _lastAt = now;
        long next = offset + bytes.Length;
        _nextOffset = next;
        // A typed line break closes the batch, so each line of typing becomes its own undo step.
        if (stored.Contains('\n') || stored.Contains('\r'))
            End();
        return next;
    }

    /// <summary>
    /// Deletes the document unit ending exactly at <paramref name="offset"/> — one character
    /// normally, or the previous line's line break when <paramref name="offset"/> is a line's
    /// start (joining it with the previous one) — and coalesces with the previous backspace the
    /// same way <see cref="Insert"/> does. Returns the offset the caret moves to.
    /// </summary>
    public long Backspace(long offset, DateTimeOffset now)
    {
        if (offset <= 0)
            return offset;
        long prev = PreviousBoundary(offset);
        // At the start of line 0 there is nothing to join to, so no batch opens and nothing
        // changes.
        if (prev >= offset)
            return offset;
        bool consecutive = _open && offset == _nextOffset && now - _lastAt <= _idle;
        if (!consecutive)
        {
            End();
            controller.Session.BeginBatch();
            _open = true;
        }
        controller.Delete(prev, offset - prev);
        _lastAt = now;
        // The next backspace continues from here, so a run of backspaces coalesces like typing
        // does.
        _nextOffset = prev;
        return prev;
    }

    /// <summary>Closes the open batch, if any — the "any non-typing action" case.</summary>
    public void End()
    {
        if (!_open)
            return;
        controller.Session.EndBatch();
        _open = false;
        // -1 never equals a real offset, so the next keystroke always opens a new batch.
        _nextOffset = -1;
    }

    /// <summary>
    /// The byte offset where Backspace-at-<paramref name="offset"/> should delete back to:
    /// a whole display character's bytes earlier on the same line, or — when
    /// <paramref name="offset"/> is at a line's start — the previous line's trailing newline,
    /// joining the two lines by deleting just it.
    /// </summary>
    private long PreviousBoundary(long offset)
    {
        var doc = controller.Document;
        long index = doc.OffsetToLineIndex(offset);
        long lineStart = doc.LineStartOffset(index);
        if (offset <= lineStart)
        {
            if (index <= 0)
                return offset;
            long prevStart = doc.LineStartOffset(index - 1);
            string prev = controller.Display.Document.GetLine(index - 1);
            // The end of the previous line's text is where its line break starts; the span deleted
            // is offset minus that, which covers a two-byte break as well.
            return prevStart + controller.Display.Document.Encoding.GetByteCount(prev);
        }
        string text = controller.Display.Document.GetLine(index);
        var enc = controller.Display.Document.Encoding;
        long start = lineStart, lastBoundary = lineStart;
        for (int i = 0; i < text.Length;)
        {
            // A surrogate pair counts as one character, so it is never split when encoded.
            int charLen = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
            long byteLen = enc.GetByteCount(text.AsSpan(i, charLen));
            if (start + byteLen > offset)
                break;
            lastBoundary = start;
            start += byteLen;
            i += charLen;
        }
        // An offset inside a multi-byte character snaps to that character's start; an offset
        // right after a character goes back to where that character starts.
        return start < offset ? start : lastBoundary;
    }
}
