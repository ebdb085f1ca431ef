/*
 * The viewer's window on a session's lines, over the document's own line index: the line an
 * offset lies on, the start of a line (kept to the last line), the lines from an offset as text cut
 * for display, and the byte/character arithmetic for the caret in the text's encoding.
 */
using SolneRel.Core;

namespace SolneRel.Controls;

/// <summary>One line read for display: where it starts, its bytes (without the line break), its text (cut when very long).</summary>
public readonly record struct ShownLine(long Offset, long ByteLength, string Text);

public sealed class LineLocator
{
    /// <summary>Characters of a line that are shown; the rest of a longer line is cut.</summary>
    public const int MaxShownChars = 64 * 1024;

    private readonly LineDocument _doc;

    private LineLocator(LineDocument doc) => _doc = doc;

    public static LineLocator For(DocumentSession session) => new(session.Document);

    /// <summary>Where the text starts (after a byte order mark).</summary>
    public long Start => Math.Min(_doc.BomLength, Length);

    public long Length => _doc.TotalLength;

    /// <summary>The number of lines once the index is complete, else null.</summary>
    public long? KnownLineCount => _doc.TotalLines;

    /// <summary>The 0-based index of the last line (counting the lines when the index is not complete).</summary>
    public long LastLine()
    {
        if (_doc.TotalLines is { } n) return Math.Max(0, n - 1);
        long line = _doc.LineIndexOfOffset(Length);
        // A text ending in a line break has no further line after it.
        return line > 0 && _doc.LineStartOffset(line) >= Length ? line - 1 : line;
    }

    /// <summary>The 0-based line that <paramref name="offset"/> lies on.</summary>
    public long LineOf(long offset) => _doc.LineIndexOfOffset(Math.Clamp(offset, Start, Math.Max(Start, Length)));

    /// <summary>The start offset of 0-based <paramref name="line"/>; past the end, the last line's start.</summary>
    public long StartOfLine(long line)
    {
        if (line <= 0) return Start;
        if (_doc.TotalLines is { } n) line = Math.Min(line, Math.Max(0, n - 1));
        long at = _doc.LineStartOffset(line);
        return at >= Length && at > Start ? LineStartAt(Length - 1) : at;
    }

    /// <summary>The start of the line that <paramref name="offset"/> lies on.</summary>
    public long LineStartAt(long offset) => _doc.LineStartOffset(LineOf(offset));

    /// <summary>Up to <paramref name="count"/> lines from the line starting at <paramref name="lineStart"/>.</summary>
    public List<ShownLine> Read(long lineStart, int count)
    {
        var lines = new List<ShownLine>(count);
        long pos = lineStart, length = Length;
        while (lines.Count < count && (pos < length || lines.Count == 0))
        {
            var (text, next) = _doc.ReadLineAt(pos);
            long bytes = _doc.Encoding.GetByteCount(text);
            lines.Add(new ShownLine(pos, bytes, text.Length > MaxShownChars ? text[..MaxShownChars] : text));
            if (next <= pos || next >= length && pos + bytes >= length) break;
            pos = next;
        }
        return lines;
    }

    /// <summary>The text between two offsets, at most <paramref name="maxChars"/> characters.</summary>
    public string ReadText(long from, long to, long maxChars)
    {
        long len = Math.Min(to - from, Math.Min(maxChars * 4, int.MaxValue / 2));
        if (len <= 0) return "";
        var buf = new byte[len];
        int n = _doc.Read(from, buf);
        var text = _doc.Encoding.GetString(buf, 0, n);
        return text.Length > maxChars ? text[..(int)maxChars] : text;
    }

    /// <summary>The byte count of the first <paramref name="chars"/> characters of <paramref name="text"/>.</summary>
    public long BytesOf(string text, int chars) => _doc.Encoding.GetByteCount(text.AsSpan(0, Math.Clamp(chars, 0, text.Length)));

    /// <summary>The character index in <paramref name="line"/> of <paramref name="offset"/>.</summary>
    public int CharAt(ShownLine line, long offset)
    {
        long want = offset - line.Offset;
        if (want <= 0) return 0;
        long bytes = 0;
        for (int i = 0; i < line.Text.Length; i++)
        {
            int step = char.IsHighSurrogate(line.Text[i]) && i + 1 < line.Text.Length ? 2 : 1;
            bytes += _doc.Encoding.GetByteCount(line.Text.AsSpan(i, step));
            if (bytes > want) return i;
            if (step == 2) i++;
        }
        return line.Text.Length;
    }
}
