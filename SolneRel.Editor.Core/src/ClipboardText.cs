using SolneRel.Core;

namespace SolneRel.Editor.Core;

/// <summary>
/// クリップボード向けのテキスト変換（改行の正規化と選択範囲の読み出し）。
/// </summary>
public static class ClipboardText
{
    /// <summary>改行コードに対応する改行文字列を返す。</summary>
    public static string NewlineOf(NewlineStyle style) => style switch
    {
        NewlineStyle.Crlf => "\r\n",
        NewlineStyle.Cr => "\r",
        _ => "\n",
    };

    /// <summary>改行を \n に寄せる。</summary>
    public static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>改行を本文の改行コードへ揃えた文字列を返す。</summary>
    public static string ToDocumentNewlines(string text, NewlineStyle style)
    {
        var nl = NewlineOf(style);
        // Normalizing first stops an existing CRLF from becoming CR CR LF; with Crlf, "a\r\nb"
        // goes to "a\nb" and then back to "a\r\nb".
        return nl == "\n" ? Normalize(text) : Normalize(text).Replace("\n", nl);
    }

    /// <summary>選択範囲の内容をテキストへ読む。</summary>
    public static string Read(EditDocument doc, long offset, long length, System.Text.Encoding encoding)
    {
        if (length <= 0) return "";
        var buffer = new byte[length];
        var read = doc.Read(offset, buffer);
        // Only the `read` bytes are decoded, since the document may return fewer than requested.
        return Normalize(encoding.GetString(buffer, 0, read));
    }
}
