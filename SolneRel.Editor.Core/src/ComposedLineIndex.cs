/*
 * The display's line index over the composed (edited) document. Line starts and line numbers come
 * from the edit document's piece tree, whose original pieces count newlines through the .uwvz's
 * persisted checkpoints; this index keeps the document's newline total exact as edits arrive (one
 * delta per edit, gathered per batch) and, when the total cannot be shifted exactly, recounts the
 * document from the first unknown offset a budget of bytes at a time.
 * Lines are '\n'-separated; a document that does not end in '\n' has one line more than newlines.
 */
using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>Line count and line lookups of an <see cref="EditDocument"/> for the display.</summary>
public sealed class ComposedLineIndex : ILineIndex
{
    private readonly EditDocument _doc;
    private readonly object _gate = new();

    /// <summary>Newlines in the whole document; exact while no rebuild is pending.</summary>
    private long _newlines;

    /// <summary>Rebuild cursor: bytes before it are counted into <see cref="_scanLines"/>; -1 when no rebuild is pending.</summary>
    private long _scanPos = -1;
    private long _scanLines;

    private int _batchDepth;
    private long _batchFrom = long.MaxValue;
    private long _batchLines;

    private ComposedLineIndex(EditDocument doc, long newlines)
    {
        _doc = doc;
        _newlines = newlines;
    }

    /// <summary>
    /// Seeds the index with the original document's <paramref name="newlineCount"/>. The original's
    /// checkpoints (<paramref name="sourceCheckpoints"/>) already serve every lookup: the document's
    /// original pieces count and find newlines through them (<see cref="UwvzOriginalSource"/>).
    /// </summary>
    public static ComposedLineIndex FromOriginal(EditDocument doc, ILineCheckpoints? sourceCheckpoints, long newlineCount)
        => new(doc, newlineCount);

    /// <summary>True while the newline total is being recounted.</summary>
    public bool NeedsRebuild { get { lock (_gate) return _scanPos >= 0; } }

    /// <summary>How far the recount has got, 0..1 (1 when none is pending).</summary>
    public double RebuildProgress
    {
        get
        {
            lock (_gate)
            {
                if (_scanPos < 0) return 1;
                long total = _doc.TotalLength;
                return total <= 0 ? 1 : Math.Min(1.0, (double)_scanPos / total);
            }
        }
    }

    /// <summary>Newlines in the document, or null while a recount is pending.</summary>
    private long? NewlineCount { get { lock (_gate) return _scanPos >= 0 ? null : _newlines; } }

    /// <summary>Display lines: the newlines, plus the last line when it has no newline; null while recounting.</summary>
    public long? TotalLines
    {
        get
        {
            if (NewlineCount is not long n) return null;
            long total = _doc.TotalLength;
            if (total == 0) return 0;
            Span<byte> last = stackalloc byte[1];
            return _doc.Read(total - 1, last) == 1 && last[0] == (byte)'\n' ? n : n + 1;
        }
    }

    /// <summary>Byte offset where line <paramref name="line"/> (0-based) starts; the document's end past the last line.</summary>
    public long LineStartOffset(long line) => _doc.LineStartOffset(line);

    /// <summary>The 0-based line holding byte <paramref name="offset"/>.</summary>
    public long LineIndexOfOffset(long offset) => _doc.OffsetToLineIndex(offset);

    /// <summary>Starts a group of edits whose deltas are applied together at the outermost <see cref="EndBatch"/>.</summary>
    public void BeginBatch()
    {
        lock (_gate) _batchDepth++;
    }

    /// <summary>Ends a group; the outermost end applies the gathered deltas at once.</summary>
    public void EndBatch()
    {
        lock (_gate)
        {
            if (_batchDepth == 0 || --_batchDepth > 0) return;
            if (_batchFrom == long.MaxValue) return;
            long from = _batchFrom, lines = _batchLines;
            _batchFrom = long.MaxValue;
            _batchLines = 0;
            ApplyCore(from, lines);
        }
    }

    /// <summary>
    /// One edit at <paramref name="offset"/> changed the document by <paramref name="byteDelta"/>
    /// bytes and <paramref name="lineDelta"/> newlines.
    /// </summary>
    public void ApplyEdit(long offset, long byteDelta, long lineDelta)
    {
        lock (_gate)
        {
            if (_batchDepth > 0)
            {
                _batchFrom = Math.Min(_batchFrom, offset);
                _batchLines += lineDelta;
                return;
            }
            ApplyCore(offset, lineDelta);
        }
    }

    private void ApplyCore(long offset, long lineDelta)
    {
        if (_scanPos < 0)
        {
            _newlines += lineDelta;
            return;
        }
        // Edits at or after the cursor are met by the recount itself; one before it changed bytes
        // already counted, so the count restarts there.
        if (offset < _scanPos)
            StartRecount(offset);
    }

    /// <summary>Forces the newline total (restored edits that could not be shifted one by one).</summary>
    public void SetNewlineCount(long newlines)
    {
        lock (_gate)
        {
            _newlines = newlines;
        }
    }

    /// <summary>Drops what is known from <paramref name="offset"/> on and recounts from there.</summary>
    public void InvalidateFrom(long offset)
    {
        lock (_gate)
        {
            StartRecount(_scanPos >= 0 ? Math.Min(offset, _scanPos) : offset);
        }
    }

    private void StartRecount(long offset)
    {
        long at = Math.Clamp(offset, 0, _doc.TotalLength);
        _scanLines = _doc.OffsetToLineIndex(at);
        _scanPos = at;
    }

    /// <summary>Recounts at most <paramref name="byteBudget"/> more bytes; true while work remains.</summary>
    public bool RebuildStep(long byteBudget)
    {
        lock (_gate)
        {
            if (_scanPos < 0) return false;
            long total = _doc.TotalLength;
            var buf = new byte[(int)Math.Clamp(Math.Min(byteBudget, total - _scanPos), 1, 1 << 20)];
            long budget = byteBudget;
            while (_scanPos < total && budget > 0)
            {
                int want = (int)Math.Min(buf.Length, Math.Min(budget, total - _scanPos));
                int got = _doc.Read(_scanPos, buf.AsSpan(0, want));
                if (got <= 0) break;
                _scanLines += ByteScan.CountNewlines(buf.AsSpan(0, got));
                _scanPos += got;
                budget -= got;
            }
            if (_scanPos < total) return true;
            _newlines = _scanLines;
            _scanPos = -1;
            return false;
        }
    }
}
