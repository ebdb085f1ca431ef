/*
 * The text of a session as lines, over its byte source, never loaded whole. The line index keeps
 * one checkpoint (the start offset of line k*BlockLines) per BlockLines lines; a line's start is
 * found by scanning forward from the checkpoint before it. The index is built by scanning the
 * source (BuildIndex), or handed in from a persisted .uwvz index (TryInjectCheckpoints), or
 * replaced by an outside index (UseIndex: the editor's composed view). Until it is complete,
 * lines are still found from what has been indexed so far, and TotalLines is null.
 *
 * Line convention: lines end at the separator; a document whose last line has no final newline
 * has newlines+1 lines, an empty document 0. Line 0 starts after the BOM.
 */
using System.Buffers;
using System.Text;

namespace SolneRel.Core;

/// <summary>A line index supplied from outside the document (the editor's composed view).</summary>
public interface ILineIndex
{
    /// <summary>Number of lines, or null while not known.</summary>
    long? TotalLines { get; }
    /// <summary>Start offset of <paramref name="line"/> (the document length past the end).</summary>
    long LineStartOffset(long line);
    /// <summary>The line holding <paramref name="offset"/>.</summary>
    long LineIndexOfOffset(long offset);
}

public sealed class LineDocument
{
    /// <summary>Lines per checkpoint of the in-memory index.</summary>
    public const int DefaultBlockLines = 1024;
    /// <summary>Longest line text handed out; the rest of a longer line is left out.</summary>
    public const int MaxLineBytes = 16 * 1024 * 1024;
    private const int ChunkBytes = 1024 * 1024;

    private readonly object _gate = new();
    /// <summary>Held while the index is scanned or replaced, so two scans never count the same bytes.</summary>
    private readonly object _scanLock = new();
    private List<long> _checkpoints = new();
    private long _scannedTo;
    private long _newlines;
    private long _lastLineStart;
    private bool _complete;
    private long _length;
    private ILineIndex? _outside;

    public LineDocument(IByteSource source, Encoding encoding, int bomLength, LineSeparator separator)
    {
        Source = source;
        Encoding = encoding;
        BomLength = bomLength;
        Separator = separator;
        _length = source.Length;
        ResetIndex();
    }

    public IByteSource Source { get; }
    public Encoding Encoding { get; private set; }
    public int BomLength { get; }
    public LineSeparator Separator { get; private set; }

    /// <summary>Newlines per checkpoint of the index in use.</summary>
    public int BlockLines { get; private set; } = DefaultBlockLines;

    /// <summary>Bytes of the document (as of the last <see cref="OnSourceExtended"/>).</summary>
    public long TotalLength => Volatile.Read(ref _length);

    /// <summary>The number of lines once the index is complete, else null.</summary>
    public long? TotalLines
    {
        get
        {
            if (_outside is { } o) return o.TotalLines;
            lock (_gate)
                return _complete ? _newlines + (_length > _lastLineStart ? 1 : 0) : null;
        }
    }

    /// <summary>True when the line index covers the whole document.</summary>
    public bool IsIndexed => TotalLines is not null;

    /// <summary>Fraction of the document indexed so far.</summary>
    public double IndexedFraction
    {
        get { lock (_gate) return _complete || _length <= 0 ? 1.0 : (double)_scannedTo / _length; }
    }

    /// <summary>Re-reads the source length after it grew, and indexes the new bytes when the index was complete.</summary>
    public void OnSourceExtended()
    {
        long now = Source.Length;
        bool extend;
        lock (_gate)
        {
            extend = _complete && _outside is null && now > _scannedTo;
            _length = now;
        }
        if (extend) ScanInto(now, null, CancellationToken.None);
    }

    /// <summary>Changes the encoding the text is decoded with; the line index starts again when the line breaks are other bytes.</summary>
    internal void Redecode(Encoding encoding, LineSeparator separator)
    {
        Encoding = encoding;
        if (separator == Separator) return;
        lock (_scanLock)
        {
            Separator = separator;
            ResetIndex();
        }
    }

    /// <summary>Builds the in-memory index from where it stopped to the end of the source.</summary>
    internal void BuildIndex(IProgress<double>? progress, CancellationToken ct)
    {
        if (_outside is not null) return;
        ScanInto(TotalLength, progress, ct);
    }

    /// <summary>
    /// Takes a persisted checkpoint index (checkpoint k = start of line k*blockLines, or of line
    /// (k+1)*blockLines when the list leaves line 0 out). False, and nothing changed, when it does
    /// not describe this document.
    /// </summary>
    internal bool TryInjectCheckpoints(Func<int, long> checkpoint, int count, int blockLines, long totalLines, long fileLength)
    {
        lock (_scanLock) return InjectCheckpoints(checkpoint, count, blockLines, totalLines, fileLength);
    }

    private bool InjectCheckpoints(Func<int, long> checkpoint, int count, int blockLines, long totalLines, long fileLength)
    {
        if (blockLines <= 0 || fileLength != Source.Length || count < 0) return false;
        var list = new List<long>(count + 1);
        if (count == 0 || checkpoint(0) > BomLength) list.Add(BomLength);
        for (int k = 0; k < count; k++)
        {
            long at = checkpoint(k);
            if (at < BomLength || at > fileLength || (list.Count > 0 && at < list[^1])) return false;
            list.Add(at);
        }
        // The lines after the last checkpoint are counted here, so that growth can be indexed on.
        long from = list[^1];
        long lines = (long)(list.Count - 1) * blockLines, lastStart = from;
        ForEachChunk(from, fileLength, (span, at) =>
        {
            long n = Separator.Count(span, at);
            if (n > 0) { lines += n; lastStart = at + Separator.IndexAfterLast(span, at); }
            return true;
        }, CancellationToken.None);
        if (lines + (fileLength > lastStart ? 1 : 0) != totalLines) return false;
        lock (_gate)
        {
            _checkpoints = list;
            BlockLines = blockLines;
            _newlines = lines;
            _lastLineStart = lastStart;
            _scannedTo = fileLength;
            _length = fileLength;
            _complete = true;
        }
        return true;
    }

    /// <summary>Uses <paramref name="index"/> for every line lookup from now on.</summary>
    internal void UseIndex(ILineIndex index) => _outside = index;

    /// <summary>Start offset of <paramref name="line"/> (0-based); the document length past the last line.</summary>
    public long LineStartOffset(long line)
    {
        if (_outside is { } o) return o.LineStartOffset(line);
        if (line <= 0) return BomLength;
        long cp; long skip;
        lock (_gate)
        {
            int k = (int)Math.Min(line / BlockLines, _checkpoints.Count - 1);
            cp = _checkpoints[k];
            skip = line - (long)k * BlockLines;
        }
        return SkipLines(cp, skip);
    }

    /// <summary>The 0-based line holding byte <paramref name="offset"/>.</summary>
    public long LineIndexOfOffset(long offset)
    {
        if (_outside is { } o) return o.LineIndexOfOffset(offset);
        long cp; long line;
        lock (_gate)
        {
            int k = _checkpoints.BinarySearch(offset);
            if (k < 0) k = Math.Max(0, ~k - 1);
            // Several checkpoints never share an offset, but an offset before the BOM maps to line 0.
            cp = _checkpoints[k];
            line = (long)k * BlockLines;
        }
        if (offset <= cp) return line;
        ForEachChunk(cp, Math.Min(offset, TotalLength), (span, at) => { line += Separator.Count(span, at); return true; }, CancellationToken.None);
        return line;
    }

    /// <summary>Text of <paramref name="line"/> without its line break ("" past the end).</summary>
    public string GetLine(long line) => ReadLineAt(LineStartOffset(line)).Text;

    /// <summary>Text of the line that holds byte <paramref name="offset"/>.</summary>
    public string GetLineAtOffset(long offset) => ReadLineAt(LineStartAtOrBefore(offset)).Text;

    /// <summary>Start offset of the line holding byte <paramref name="offset"/>, found by looking back for the previous line break.</summary>
    public long LineStartAtOrBefore(long offset)
    {
        offset = Math.Clamp(offset, BomLength, TotalLength);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            long end = offset;
            while (end > BomLength)
            {
                long from = Math.Max(BomLength, end - buffer.Length);
                int n = EncodingDetector.ReadFully(Source, from, buffer.AsSpan(0, (int)(end - from)));
                int after = Separator.IndexAfterLast(buffer.AsSpan(0, n), from);
                if (after >= 0) return from + after;
                end = from;
            }
            return BomLength;
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>Reads raw bytes of the document.</summary>
    public int Read(long offset, Span<byte> buffer) => Source.Read(offset, buffer);

    /// <summary>The line starting at <paramref name="start"/>: its text and where the next line starts.</summary>
    public (string Text, long Next) ReadLineAt(long start)
    {
        long length = TotalLength;
        if (start >= length) return ("", length);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int filled = 0;
            long next = -1;
            while (true)
            {
                if (filled == buffer.Length)
                {
                    if (filled >= MaxLineBytes) break;
                    var bigger = ArrayPool<byte>.Shared.Rent(Math.Min(MaxLineBytes, buffer.Length * 2));
                    buffer.AsSpan(0, filled).CopyTo(bigger);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = bigger;
                }
                int want = (int)Math.Min(buffer.Length - filled, length - start - filled);
                if (want <= 0) break;
                // Earlier bytes were searched already; only the newly read part is looked at.
                int searchFrom = Math.Max(0, filled - (Separator.UnitSize - 1));
                int n = Source.Read(start + filled, buffer.AsSpan(filled, want));
                if (n <= 0) break;
                filled += n;
                searchFrom -= searchFrom % Separator.UnitSize;
                int end = Separator.IndexAfterNext(buffer.AsSpan(searchFrom, filled - searchFrom), start + searchFrom);
                if (end >= 0) { filled = searchFrom + end; next = start + filled; break; }
            }
            if (next < 0) next = filled >= MaxLineBytes ? SkipLines(start, 1) : start + filled;
            var bytes = buffer.AsSpan(0, filled);
            bytes = bytes[..^Separator.TrailingBreakLength(bytes)];
            return (Encoding.GetString(bytes), next);
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>The lines from <paramref name="from"/> (a line start) up to <paramref name="to"/>: start offset and text.</summary>
    public IEnumerable<(long Offset, string Text)> EnumerateLines(long from, long to, CancellationToken ct)
    {
        var buffer = new byte[4 * ChunkBytes];
        int filled = 0;
        long bufferAt = from;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int want = (int)Math.Min(buffer.Length - filled, to - bufferAt - filled);
            int n = want > 0 ? Source.Read(bufferAt + filled, buffer.AsSpan(filled, want)) : 0;
            filled += Math.Max(0, n);
            bool atEnd = n <= 0;
            int pos = 0;
            while (pos < filled)
            {
                int end = Separator.IndexAfterNext(buffer.AsSpan(pos, filled - pos), bufferAt + pos);
                if (end < 0) break;
                var line = buffer.AsSpan(pos, end);
                yield return (bufferAt + pos, Encoding.GetString(line[..^Separator.TrailingBreakLength(line)]));
                pos += end;
            }
            if (atEnd || (pos == 0 && filled == buffer.Length))
            {
                // The end, or a line longer than the buffer: hand out what there is as one line.
                if (pos < filled)
                {
                    var rest = buffer.AsSpan(pos, filled - pos);
                    yield return (bufferAt + pos, Encoding.GetString(rest[..^Separator.TrailingBreakLength(rest)]));
                    if (!atEnd)
                    {
                        long next = SkipLines(bufferAt + filled, 1);
                        bufferAt = next; filled = 0;
                        if (next >= to) yield break;
                        continue;
                    }
                }
                yield break;
            }
            Buffer.BlockCopy(buffer, pos, buffer, 0, filled - pos);
            filled -= pos;
            bufferAt += pos;
        }
    }

    /// <summary>The offset after the <paramref name="count"/>-th line break from <paramref name="from"/>, or the document length.</summary>
    internal long SkipLines(long from, long count)
    {
        if (count <= 0) return from;
        long result = TotalLength;
        ForEachChunk(from, TotalLength, (span, at) =>
        {
            long n = Separator.Count(span, at);
            if (n < count) { count -= n; return true; }
            int pos = 0;
            while (true)
            {
                int end = Separator.IndexAfterNext(span[pos..], at + pos);
                pos += end;
                if (--count == 0) { result = at + pos; return false; }
            }
        }, CancellationToken.None);
        return result;
    }

    private void ResetIndex()
    {
        lock (_gate)
        {
            _checkpoints = [BomLength];
            BlockLines = DefaultBlockLines;
            _scannedTo = _lastLineStart = BomLength;
            _newlines = 0;
            _complete = _length <= BomLength;
        }
    }

    /// <summary>Indexes [_scannedTo, end): counts line breaks and records a checkpoint every BlockLines lines.</summary>
    private void ScanInto(long end, IProgress<double>? progress, CancellationToken ct)
    {
        lock (_scanLock) ScanLocked(end, progress, ct);
    }

    private void ScanLocked(long end, IProgress<double>? progress, CancellationToken ct)
    {
        long from;
        lock (_gate) from = _scannedTo;
        long total = Math.Max(1, end);
        var added = new List<long>();
        ForEachChunk(from, end, (span, at) =>
        {
            long newlines, lastStart;
            int blockLines;
            lock (_gate) { newlines = _newlines; lastStart = _lastLineStart; blockLines = BlockLines; }
            long n = Separator.Count(span, at);
            added.Clear();
            if (n > 0)
            {
                if (newlines % blockLines + n < blockLines)
                {
                    newlines += n;
                    lastStart = at + Separator.IndexAfterLast(span, at);
                }
                else
                {
                    int pos = 0;
                    for (long i = 0; i < n; i++)
                    {
                        pos += Separator.IndexAfterNext(span[pos..], at + pos);
                        newlines++;
                        if (newlines % blockLines == 0) added.Add(at + pos);
                    }
                    lastStart = at + pos;
                }
            }
            lock (_gate)
            {
                _newlines = newlines;
                _lastLineStart = lastStart;
                _checkpoints.AddRange(added);
                _scannedTo = at + span.Length;
            }
            progress?.Report((double)(at + span.Length) / total);
            return true;
        }, ct);
        lock (_gate)
        {
            _scannedTo = Math.Max(_scannedTo, end);
            if (_scannedTo >= _length) _complete = true;
        }
    }

    /// <summary>Reads [from, to) in unit-aligned chunks; the callback gets each chunk and its offset, false stops.</summary>
    private void ForEachChunk(long from, long to, Func<ReadOnlySpan<byte>, long, bool> each, CancellationToken ct)
    {
        if (from >= to) return;
        var buffer = ArrayPool<byte>.Shared.Rent(ChunkBytes);
        try
        {
            long at = from;
            while (at < to)
            {
                ct.ThrowIfCancellationRequested();
                int want = (int)Math.Min(ChunkBytes, to - at);
                int n = EncodingDetector.ReadFully(Source, at, buffer.AsSpan(0, want));
                if (n <= 0) break;
                if (!each(buffer.AsSpan(0, n), at)) break;
                at += n;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }
}
