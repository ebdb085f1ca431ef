/*
 * The code unit that ends a line in a document's encoding. CRLF and LF documents end lines at the
 * LF (the CR stays part of the line's bytes and is trimmed when the line is decoded); CR-only
 * documents end them at the CR. In UTF-16/UTF-32 the terminator is a 2- or 4-byte unit, looked for
 * only at file offsets that are a multiple of the unit (a BOM is one unit long, so the text starts
 * on a unit boundary too).
 */
using System.Text;

namespace SolneRel.Core;

public sealed record LineSeparator(NewlineStyle Style, byte Terminator, int UnitSize, bool BigEndian)
{
    public static readonly LineSeparator Lf = new(NewlineStyle.Lf, (byte)'\n', 1, false);
    public static readonly LineSeparator Crlf = new(NewlineStyle.Crlf, (byte)'\n', 1, false);
    public static readonly LineSeparator Cr = new(NewlineStyle.Cr, (byte)'\r', 1, false);

    /// <summary>One-byte LF terminator (LF or CRLF in an ASCII-compatible encoding).</summary>
    public bool IsSingleByteLf => UnitSize == 1 && Terminator == (byte)'\n';

    /// <summary>The separator for <paramref name="style"/> in <paramref name="encoding"/>.</summary>
    public static LineSeparator For(NewlineStyle style, Encoding encoding)
    {
        byte term = style == NewlineStyle.Cr ? (byte)'\r' : (byte)'\n';
        return encoding.CodePage switch
        {
            1200 => new(style, term, 2, false),
            1201 => new(style, term, 2, true),
            12000 => new(style, term, 4, false),
            12001 => new(style, term, 4, true),
            _ => style switch { NewlineStyle.Cr => Cr, NewlineStyle.Crlf => Crlf, _ => Lf },
        };
    }

    /// <summary>
    /// Index just past the first terminator in <paramref name="bytes"/>, or -1. <paramref name="at"/>
    /// is the file offset of bytes[0]; for wide units only unit-aligned file offsets count.
    /// </summary>
    public int IndexAfterNext(ReadOnlySpan<byte> bytes, long at)
    {
        if (UnitSize == 1)
        {
            int i = bytes.IndexOf(Terminator);
            return i < 0 ? -1 : i + 1;
        }
        for (int i = FirstAligned(at); i + UnitSize <= bytes.Length; i += UnitSize)
            if (IsUnit(bytes, i)) return i + UnitSize;
        return -1;
    }

    /// <summary>Index just past the last terminator in <paramref name="bytes"/>, or -1 (same alignment rule).</summary>
    public int IndexAfterLast(ReadOnlySpan<byte> bytes, long at)
    {
        if (UnitSize == 1)
        {
            int i = bytes.LastIndexOf(Terminator);
            return i < 0 ? -1 : i + 1;
        }
        int found = -1;
        for (int i = FirstAligned(at); i + UnitSize <= bytes.Length; i += UnitSize)
            if (IsUnit(bytes, i)) found = i + UnitSize;
        return found;
    }

    /// <summary>Number of terminators in <paramref name="bytes"/> (same alignment rule).</summary>
    public long Count(ReadOnlySpan<byte> bytes, long at)
    {
        if (UnitSize == 1) return bytes.Count(Terminator);
        long n = 0;
        for (int i = FirstAligned(at); i + UnitSize <= bytes.Length; i += UnitSize)
            if (IsUnit(bytes, i)) n++;
        return n;
    }

    /// <summary>Bytes of a line's own break at its end (a CR before the LF included), to trim when decoding.</summary>
    public int TrailingBreakLength(ReadOnlySpan<byte> line)
    {
        int u = UnitSize;
        if (line.Length < u || !IsUnit(line, line.Length - u)) return 0;
        if (Terminator == (byte)'\n' && line.Length >= 2 * u && IsChar(line, line.Length - 2 * u, (byte)'\r')) return 2 * u;
        return u;
    }

    private int FirstAligned(long at) => (int)((UnitSize - at % UnitSize) % UnitSize);

    private bool IsUnit(ReadOnlySpan<byte> b, int i) => IsChar(b, i, Terminator);

    private bool IsChar(ReadOnlySpan<byte> b, int i, byte c)
    {
        var unit = b.Slice(i, UnitSize);
        int low = BigEndian ? UnitSize - 1 : 0;
        for (int k = 0; k < UnitSize; k++)
            if (unit[k] != (k == low ? c : 0)) return false;
        return true;
    }
}
