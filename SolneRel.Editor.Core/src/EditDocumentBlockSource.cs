/*
 * Adapts EditDocument to IBlockSource, reporting the current edited length and throwing when a
 * read returns fewer bytes than the requested block.
 */
namespace SolneRel.Editor.Core;

/// <summary>表示バイト列の切分け源。読み取りは表を通す (長さはいま編集済みの値)。</summary>
internal sealed class EditDocumentBlockSource : SolneRel.Pro.Core.IBlockSource
{
    private EditDocument _doc;
    public EditDocumentBlockSource(EditDocument doc) => _doc = doc;
    public long Length => _doc.TotalLength;
    public void ReadBlock(long offset, System.Span<byte> dest)
    {
        if (_doc.Read(offset, dest) != dest.Length) throw new System.InvalidOperationException("合成ビューを読み切れませんでした");
    }
}
