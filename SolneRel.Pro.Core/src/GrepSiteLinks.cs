/*
 * Supplies site addresses in Japanese or English. The product, paid-edition, help and download
 * links all resolve to the same product page, chosen by SiteLinks.IsJapanese at each read, while
 * support and privacy have one address for both languages.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// 正規版（UwVCmp／UwVGrep：<c>Pro.Core</c>）が使うサイトへのリンク一覧。
/// 各リンクは <see cref="SiteLinks.IsJapanese"/> を見て日英の別を返す。
/// </summary>
public static class GrepSiteLinks
{
	public const string Product = "https://tech.sample-site.example/uwvgrep/";
	public const string ProductEn = "https://tech.sample-site.example/uwvgrep-en/";
	public const string About = "https://tech.sample-site.example/about/";
	public const string AboutEn = "https://tech.sample-site.example/english-en/";
	public const string Support = "https://tech.sample-site.example/support/";
	public const string Privacy = "https://tech.sample-site.example/privacy-policy/";

	public static string OfficialLink => Pick(Product, ProductEn);
	public static string PaidEditionLink => Pick(Product, ProductEn);
	public static string HelpLink => Pick(Product, ProductEn);
	public static string DownloadLink => Pick(Product, ProductEn);
	public static string AboutLink => Pick(About, AboutEn);
	public static string SupportLink => Support;
	public static string PrivacyLink => Privacy;

	/// <summary>
	/// The language is checked on every property read, not cached.
	/// </summary>
	private static string Pick(string ja, string en) => SiteLinks.IsJapanese() ? ja : en;
}
