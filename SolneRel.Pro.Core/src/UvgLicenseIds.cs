/*
 * Fixed licensing settings: organization id, checkout URLs, key prefixes, per-product benefit id
 * lists, the revalidation interval and the status used for keys matching no product. The
 * how-to-buy texts are built from the checkout URLs. Resolve hands a server-reported benefit id to
 * LicenseTierMap with the Edit Upgrade, View and Trial lists in that order. It passes the legacy
 * prefix table only when the benefit id is null, empty or whitespace, so key prefixes never reach
 * the mapper for a key that came back with a benefit id.
 */
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// UwVGrep's own Polar wiring (spec §7): organization id, product benefit ids and
/// custom-checHkout-page URLs. The device flow, egress policy and everything else
/// lives in <see cref="SolneRel.Core"/>.
/// </summary>
public static class UvgLicenseIds
{
    /// <summary>UwVGrep's organization on Polar.</summary>
    public const string OrganizationId = "YOUR_POLAR_ORGANIZATION_ID";

    /// <summary>本番固定。URL 切替式にはしない。</summary>
    public const bool UseSandbox = false;

    /// <summary>UwVGrep View の購入ページ（Polar のカスタムチェックアウト）。</summary>
    public const string ViewCheckoutUrl =
        "https://buy.polar.sh/polar_cl_VIEW_CHECKOUT_PLACEHOLDER";

    /// <summary>UwVGrep Edit Upgrade の購入ページ（Polar のカスタムチェックアウト）。</summary>
    public const string EditUpgradeCheckoutUrl =
        "https://buy.polar.sh/polar_cl_EDIT_UPGRADE_CHECKOUT_PLACEHOLDER";

    /// <summary>
    /// キー接頭の既定値（ディスプレイ・文言用）。<b>認可には使わない</b>（spec §2 原則 1）。
    /// </summary>
    public const string ViewKeyPrefix = "UVP";
    /// <summary>
    /// This prefix and TrialKeyPrefix both begin with ViewKeyPrefix. LegacyPrefixes lists both
    /// longer prefixes before the View one, so an ordered prefix test reaches them first.
    /// </summary>
    public const string EditUpgradeKeyPrefix = "UVPE";
    public const string TrialKeyPrefix = "UVPT";

    /// <summary>有効キーを再検証する間隔（日）。</summary>
    public const int RevalidateDays = 7;

    /// <summary>検証は通ったがどの商品のベネフィットにも当たらないキーの状態値。</summary>
    public const string WrongProductStatus = "wrong_product";

    /// <summary>
    /// The server address the refresh code gives its client whenever ClientFactory is unset. The
    /// environment variable <see cref="ServerVariable"/>, when set, names another server (the
    /// local stand-in in stubs/ where the real one can't be reached).
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } url ? url : "https://api.polar.sh";

    /// <summary>ライセンスサーバーの差し替え先を入れる環境変数。</summary>
    public const string ServerVariable = "UVG_LICENSE_SERVER";

    /// <summary>View と Edit Upgrade は Polar の別商品。ベネフィット id は商品ごとに異なる。</summary>
    public static readonly string[] ViewBenefitIds =
    [
        "VIEW_BENEFIT_ID_1",
        "VIEW_BENEFIT_ID_2",
    ];

    /// <summary>
    /// Passed to the mapper ahead of the View and Trial lists.
    /// </summary>
    public static readonly string[] EditUpgradeBenefitIds =
    [
        "EDIT_UPGRADE_BENEFIT_ID_1",
        "EDIT_UPGRADE_BENEFIT_ID_2",
    ];

    /// <summary>
    /// Passed to the mapper after the Edit Upgrade and View lists.
    /// </summary>
    public static readonly string[] TrialBenefitIds =
    [
        "TRIAL_BENEFIT_ID_1",
        "TRIAL_BENEFIT_ID_2",
    ];

    /// <summary>
    /// 旧（prefixed）キー後方互換の <b>最後の砦</b>（spec §1）: キーは無効化せず救済で通す。
    /// 接頭はベネフィット id が取れない旧キー専用。
    /// </summary>
    public static readonly (string Prefix, LicenseTier Tier)[] LegacyPrefixes =
    [
        (TrialKeyPrefix, LicenseTier.Trial),
        (EditUpgradeKeyPrefix, LicenseTier.EditUpgrade),
        (ViewKeyPrefix, LicenseTier.View),
    ];

    /// <summary>
    /// Expression-bodied, so the text is rebuilt on each read and always carries the current
    /// ViewCheckoutUrl.
    /// </summary>
    public static string HowToGetViewJa =>
        "購入ページ " + ViewCheckoutUrl + " （7 日試用も選べます）で取ったキーを、"
        + "UwVGrep を起動して、設定の「ライセンス」から登録してください。";

    public static string HowToGetViewEn =>
        "Get a key from the purchase page " + ViewCheckoutUrl + " (a 7-day trial is also available), then open UwVGrep and "
        + "register it under License in Settings.";

    public static string HowToGetEditJa =>
        "購入ページ（View: " + ViewCheckoutUrl + " 〔7 日試用も選べます〕／"
        + "Edit Upgrade: " + EditUpgradeCheckoutUrl + " ）で取ったキーを、UwVGrep を起動して、"
        + "設定の「ライセンス」から登録してください";

    public static string HowToGetEditEn =>
        "Get a key from the purchase pages (View: " + ViewCheckoutUrl
        + " with a 7-day trial also available; Edit Upgrade: " + EditUpgradeCheckoutUrl + " ), then open UwVGrep "
        + "and register it under License in Settings.";

    /// <summary>
    /// 等級解決（spec §2 原則 1）: 一次は server が保障するベネフィット id。旧（prefixed）
    /// キーだけが id を持たず、その場合に限って接頭を最後の砦にする。
    /// </summary>
    public static LicenseTier Resolve(string? benefitId, string key) =>
        LicenseTierMap.Resolve(
            benefitId, EditUpgradeBenefitIds, ViewBenefitIds, TrialBenefitIds, key,
            string.IsNullOrWhiteSpace(benefitId) ? LegacyPrefixes : null);
}
