/*
 * Picks the Japanese or English form of each licence message from one process-wide flag.
 */
namespace SolneRel.Pro.Core;

// ライセンス表示の言語切替窓口。

public static class LicenseText
{
    private static volatile bool s_english;

    public static bool English
    {
        get => s_english;
        set => s_english = value;
    }

    public static string T(string ja, string en) => s_english ? en : ja;
}
