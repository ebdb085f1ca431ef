/*
 * A rectangle (column) selection in the text view: inclusive 0-based lines, half-open display
 * cells [LeftCol, RightCol) as DisplayCells counts them.
 */
namespace SolneRel.Core;

/// <summary>A column block: lines <paramref name="TopLine"/>..<paramref name="BottomLine"/>, cells [<paramref name="LeftCol"/>, <paramref name="RightCol"/>).</summary>
public readonly record struct RectSelection(long TopLine, long BottomLine, int LeftCol, int RightCol)
{
    /// <summary>Width of the block in display cells.</summary>
    public int ColCount => RightCol - LeftCol;
}
