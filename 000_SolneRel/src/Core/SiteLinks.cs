/*
 * Which language the web links are chosen in: Japanese when the UI culture is Japanese.
 */
using System.Globalization;

namespace SolneRel.Core;

public static class SiteLinks
{
    /// <summary>UI カルチャが日本語なら true。</summary>
    public static bool IsJapanese() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
}
