/*
 * What the main view's edit mode needs from the text area: where the selection's anchor is, and
 * putting the caret at an offset after an edit (the view is read again, since the text under it
 * changed, and the caret is kept in sight).
 */
namespace SolneRel.Controls;

public partial class TextView
{
    /// <summary>The selection's fixed end (equal to <see cref="CaretOffset"/> when nothing is selected).</summary>
    public long AnchorOffset => _anchor;

    /// <summary>The selection as a byte range, start first (empty when nothing is selected).</summary>
    public (long Start, long End) Selection => (Math.Min(_caret, _anchor), Math.Max(_caret, _anchor));

    /// <summary>Puts the caret at <paramref name="offset"/> with nothing selected, after the text changed.</summary>
    public void PlaceCaret(long offset)
    {
        _caretX = -1;
        Reload();
        MoveCaret(offset, extend: false);
    }
}
