/*
 * Re-checks stored licence keys against the licensing server when they are unverified or older
 * than the revalidation interval. IsPolarEntry and IsDue only choose which entries qualify.
 * RevalidateIfDue is the startup path: it returns early when nothing is due, writes a stamp to
 * hold back repeat attempts, then waits up to a deadline for RevalidateAsync. That method
 * validates each due key and passes only the rebuilt entries to LicenseFileStore.Replace.
 */
using System.Text.Json;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

/// <summary>
/// 有効キーの定期再検証（spec §6.5）: Polar には失効・返金の能動通知がないため、有効キーを
/// <b>短間隔</b>（<see cref="UvgLicenseIds.RevalidateDays"/> = 7 日）で再検証する。
/// <para>検証に成功したキーは応答の等級・状態・期限で確定し直す。どの商品にも当たらないキーは
/// <see cref="UvgLicenseIds.WrongProductStatus"/> にする。検証に失敗したキーは据え置く。</para>
/// </summary>
public static class UvgLicenseRefresh
{
    /// <summary>完了スタンプ（ライセンスファイルフォルダ配下）。毎起動の試行抑制に使う（spec §6.5）。</summary>
    public const string StampFile = "license-check.stamp";

    /// <summary>
    /// 差し替え口: 未設定なら本番実装を使う。
    /// </summary>
    public static Func<PolarLicenseClient>? ClientFactory { get; set; }

    // 本番固定。差し替え口だけ開ける。
    private static PolarLicenseClient Client() => ClientFactory?.Invoke()
        ?? new PolarLicenseClient(UvgLicenseIds.OrganizationId,
            egress: null, baseUrl: UvgLicenseIds.BaseUrl);

    // ------------------------------------------------------------------
    // 対象選定は純粋関数: Polar 取得キーだけが対象。テスト鍵・暗黙 dev を除き、
    // 初回（未検証）と期限経過を対象とする。

    /// <summary>Polar 取得キーか: テスト鍵（決定的 id）とレガシー <c>dev</c>（暗黙の昇格）を対象外にする。</summary>
    public static bool IsPolarEntry(LicenseEntryData e) =>
        e.Key.Length > 0 && e.ActivationId is not ("fixed-trial" or "dev");

    /// <summary>検証が要るか: 未検証（<c>unsealed</c> / 検証時刻ゼロ）または期限経過のみ true。</summary>
    public static bool IsDue(LicenseEntryData e, DateTimeOffset now) =>
        IsPolarEntry(e)
        && (e.LastStatus == "unsealed" || e.LastValidatedUtcTicks == 0
            || now - new DateTimeOffset(e.LastValidatedUtcTicks, TimeSpan.Zero)
                > TimeSpan.FromDays(UvgLicenseIds.RevalidateDays));

    // ------------------------------------------------------------------

    /// <summary>
    /// 起動経路から呼ぶ既定の口: 対象がなければ何もしない。スタンプが 1 時間以内なら抑制し、
    /// 8 秒の同期 deadline で <see cref="RevalidateAsync"/> を待つ。失敗は握り潰す。
    /// </summary>
    public static void RevalidateIfDue(string folder, TimeSpan? timeout = null)
    {
        // ファイルの Read で例外を起動へ漏らさない。
        try
        {
            // Only the exception types in the catch below are swallowed; any other failure from
            // Read reaches the caller.
            var entries = LicenseFiles.Read(folder).Entries;
            var now = DateTimeOffset.UtcNow;
            if (!entries.Any(e => IsDue(e, now))) return; // 期限内・対象外なら検証経路に進まない

            // 再検証の多重起動抑制: スタンプが新しければ抑制する。
            var stamp = Path.Combine(folder, StampFile);
            // The stamp records an attempt, not a success, because it is written before
            // validation. A stamp 59 minutes old returns here, while one 61 minutes old lets the
            // run proceed.
            if (File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromHours(1)) return;
            Directory.CreateDirectory(folder);      // ファイル本体と同じ書込経路に依存しないように
            File.WriteAllText(stamp, "");

            // 起動を 8 秒で必ず抜ける硬い deadline。超過やエラーは下で握り潰す。
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(8));
            // At the deadline, Wait throws OperationCanceledException while the task may still run
            // on in the background. Faults inside RevalidateAsync arrive wrapped in
            // AggregateException, and the catch swallows both.
            Task.Run(() => RevalidateAsync(folder, cts.Token)).Wait(cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or AggregateException
                                    or IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Polar 取得の有効キー（<see cref="IsDue"/> が true のもの）を検証し、取り込んだ確定値で
    /// ファイルを置換する。検証に失敗したキーは据え置く。何も変わらなければ書込まない。
    /// </summary>
    /// <returns>置換した（ファイルに書いた）件数。0 なら書込みなし。</returns>
    public static async Task<int> RevalidateAsync(string folder, CancellationToken ct = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var due = LicenseFiles.Read(folder).Entries
            .Where(e => IsDue(e, startedAt)).ToList();
        if (due.Count == 0) return 0;

        var client = Client();
        var updated = new List<LicenseEntryData>();
        foreach (var e in due)
        {
            // Keys are checked one at a time, and Replace runs only after the loop, so nothing is
            // written until every due key has been tried.
            var r = await client.ValidateAsync(e.Key, e.ActivationId, ct).ConfigureAwait(false);
            // The entry stays out of updated, so its stored values are kept and IsDue selects it
            // again on the next run.
            if (!r.Ok) continue; // 一時ネット不調は現状維持（次回）。
            var now = DateTime.UtcNow.Ticks;
            // Polar が保障する付与（ベネフィット id）から等級を定め直す。
            var tier = UvgLicenseIds.Resolve(r.BenefitId, e.Key);
            // None means neither a benefit list nor a legacy prefix matched. The entry is still
            // saved with WrongProductStatus and a fresh validation time, so IsDue skips it for
            // seven days.
            if (tier != LicenseTier.None)
                // 成功応答で lastStatus をサーバ値に確定し、期限と検証時刻を更新する。
                updated.Add(e with
                {
                    Tier = tier,
                    LastStatus = r.Status,
                    ExpiresUtcTicks = r.ExpiresAt?.UtcTicks ?? 0,
                    LastValidatedUtcTicks = now,
                });
            else
                updated.Add(e with
                {
                    Tier = LicenseTier.None,
                    LastStatus = UvgLicenseIds.WrongProductStatus,
                    ExpiresUtcTicks = 0,
                    LastValidatedUtcTicks = now,
                });
        }
        // Zero when every validation failed.
        if (updated.Count == 0) return 0;

        return Replace(folder, updated);
    }

    // 置換はクロスプロセスロック下の RMW（LicenseFileStore.Replace）。
    internal static int Replace(string folder, IReadOnlyList<LicenseEntryData> updated) =>
        LicenseFileStore.Replace(folder, updated);
}
