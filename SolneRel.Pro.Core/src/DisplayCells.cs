using System.Text;

namespace SolneRel.Pro.Core;

/// <summary>
/// Mapping from rendered display columns to string indices. Width is used based on a
/// common Unicode terminal profile by character, with tabs depending on the current column
/// (multiples of 8). No OS locale-dependent profiles are used.
/// </summary>
public static class DisplayCells
{
    public const int TabWidth = 8;

    /// <summary>
    /// Heuristic for Unicode East Asian W/F. Combined with ZWJ, skin tones, variation
    /// selectors, and so on would make the implementation too deep, so for now they treat the
    /// floor as 1 width. The primary targets are CJK characters.
    /// </summary>
    public static bool IsFullWidth(char c) =>
        c is >= '\u1100' and <= '\u115F'
            or '\u2329' or '\u232A'
            or >= '\u2E80' and <= '\uA4CF'
            or >= '\uAC00' and <= '\uD7A3'
            or >= '\uF900' and <= '\uFAFF'
            or >= '\uFE30' and <= '\uFE6F'
            or >= '\uFF00' and <= '\uFF60'
            or >= '\uFFE0' and <= '\uFFE6';

    /// <summary>
    /// The width from column <paramref name="col"/> to the next column. A tab is the remaining
    /// distance to the next multiple of the tab width. UTF-16 surrogate pairs should be treated
    /// as one code point by the caller.
    /// </summary>
    public static int Advance(char c, int col)
    {
        // At column 5 a tab advances 3 cells, to column 8; at column 8 it advances a full 8.
        if (c == '\t') return TabWidth - col % TabWidth;
        return IsFullWidth(c) ? 2 : 1;
    }

    /// <summary>
    /// The number of cells the whole of <paramref name="line"/> takes up; a surrogate pair
    /// counts as two.
    /// </summary>
    public static int TotalCells(ReadOnlySpan<char> line)
    {
        int cell = 0;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // An unpaired surrogate falls through to Advance and counts as one cell.
            if (char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]))
            {
                cell += 2;
                i++;
            }
            else
            {
                cell += Advance(c, cell);
            }
        }
        return cell;
    }

    /// <summary>
    /// The UTF-16 position satisfying cell <paramref name="col"/> and the number of columns
    /// physically remaining in it. Columns that are inside full-width characters or tabs are
    /// not split. For <paramref name="col"/> beyond visible text, <paramref name="charIndex"/>
    /// is the string's length and <paramref name="pad"/> is the remainder.
    /// </summary>
    public static (int charIndex, int pad) CellToCharIndex(string line, int col)
    {
        int cell = 0;
        for (int i = 0; i < line.Length; i++)
        {
            // Checked before the character is measured, so col 0 always maps to index 0.
            if (cell >= col) return (i, 0);
            char c = line[i];
            bool pair = char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]);
            int w = pair ? 2 : Advance(c, cell);
            // When col lands inside a wide char or tab, the index of that char is returned, so the
            // column snaps left to its start.
            if (cell + w > col) return (i, 0);   // a full-width char or tab is not split
            cell += w;
            if (pair) i++;
        }
        // Past the end, pad is the missing cells; col 10 on a 6-cell line gives (Length, 4).
        return (line.Length, Math.Max(0, col - cell));
    }

    /// <summary>
    /// The UTF-16 range <c>[Start, End)</c> overlapping the cell range <c>[<paramref name="colL"/>,
    /// <paramref name="colR"/>)</c>, and the number of columns physically out of range beyond <paramref name="colL"/>
    /// (pure tail = <c>Start == End == Length</c> and <paramref name="pad"/> is nonzero).
    /// Leading columns of <paramref name="colL"/>-interrupted CJK / tab spans are not split.
    /// </summary>
    public static (int start, int end, int pad) CellRangeToChars(string line, int colL, int colR)
    {
        int cell = 0, s = -1, e = -1;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            bool pair = char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]);
            int w = pair ? 2 : Advance(c, cell);
            int start = cell, nextCell = cell + w;
            int nextChar = pair ? i + 2 : i + 1;
            // A wide char or tab that crosses colL becomes the start, so a partly covered glyph is
            // included.
            if (nextCell > colL && s < 0) s = i;   // the first char that spans the left edge or falls right of it
            if (start < colR) e = nextChar;        // exclusive end.
            cell = nextCell;
            if (pair) i++;
            // Stops once colR is reached; a char starting before colR but ending past it is still
            // included through e.
            if (cell >= colR) break;
        }
        // No char reaches colL: an empty range at the end, with pad giving how far colL lies past
        // the text.
        if (s < 0) return (line.Length, line.Length, Math.Max(0, colL - cell));
        return (s, Math.Max(e, s), 0);
    }

    /// <summary>
    /// The text displayed within cells <c>[<paramref name="colL"/>, <paramref name="colR"/>)</c>.
    /// Imaginary columns (tabs that extend beyond colR and the portion of tabs left of colL) are
    /// written as spaces, and the result is padded with spaces up to colR − colL cells.
    /// </summary>
    public static string ExtractCells(string line, int colL, int colR)
    {
        if (colR <= colL) return "";
        var sb = new StringBuilder(colR - colL + 2);
        int cell = 0, produced = 0;
        for (int i = 0; i < line.Length && cell < colR; i++)
        {
            char c = line[i];
            bool pair = char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]);
            int w = pair ? 2 : Advance(c, cell);
            int before = cell, after = cell + w;
            cell = after;
            // Whole surrogate pairs are skipped so a low surrogate is never measured on its own.
            if (after <= colL) { if (pair) i++; continue; }   // skip: still left of colL
            if (c == '\t')
            {
                int seg = Math.Min(after, colR) - Math.Max(before, colL);
                sb.Append(' ', seg); produced += seg;   // within a tab that crosses the edge, only the covered columns are written as spaces
            }
            else
            {
                // Other chars and full-width CJK glyphs are written whole even if cut off at a border.
                sb.Append(c);
                if (pair) { sb.Append(line[i + 1]); i++; }
                produced += w;
            }
        }
        int need = colR - colL;
        if (produced < need) sb.Append(' ', need - produced);
        return sb.ToString();
    }
}
