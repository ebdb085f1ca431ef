/*
 * The byte-order-mark kinds a transcoded source records (SourceEncoding.Bom) and their bytes.
 */
namespace SolneRel.Core;

public static class TextTranscoder
{
    public const int NoBom = 0;
    public const int BomUtf8 = 1;
    public const int BomUtf16LittleEndian = 2;
    public const int BomUtf16BigEndian = 3;
    public const int BomUtf32LittleEndian = 4;
    public const int BomUtf32BigEndian = 5;

    /// <summary>The bytes of BOM kind <paramref name="kind"/>; empty for NoBom or an unknown kind.</summary>
    public static byte[] BomBytes(int kind) => kind switch
    {
        BomUtf8 => [0xEF, 0xBB, 0xBF],
        BomUtf16LittleEndian => [0xFF, 0xFE],
        BomUtf16BigEndian => [0xFE, 0xFF],
        BomUtf32LittleEndian => [0xFF, 0xFE, 0x00, 0x00],
        BomUtf32BigEndian => [0x00, 0x00, 0xFE, 0xFF],
        _ => [],
    };
}
