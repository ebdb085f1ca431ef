/*
 * Keeps this desktop viewer's licence keys and works out which features they unlock. The
 * constructor loads the stored keys and imports a single key kept in the older settings fields. It
 * then settles the first-run trial start and computes the features. Activation, revalidation and
 * removal run one at a time through a semaphore, and each reloads the key store before it starts.
 * After every store write the list is reloaded from disk and Recompute runs. Recompute refreshes
 * Current, Features and PurchasedFeatures and raises Changed, and the UI-facing properties, status
 * texts and purchase links are read from those results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolneRel.Pro.Core;
using SolneRel.Services;

namespace SolneRel.Pro.App.Services;

public sealed class LicenseService
{
    /// <summary>
    /// Holds the older single-key fields and the first-run ticks and seal; it is saved whenever
    /// those change.
    /// </summary>
    private readonly SolneRel.Services.AppSettings _settings;
    private readonly PolarLicenseClient _client;
    /// <summary>
    /// Lets only one activation, validation or removal run at a time, so two store writes and their
    /// reloads cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);
    /// <summary>
    /// An in-memory copy of the key store; it is replaced by LicenseStore.Load after every write
    /// instead of being edited in place.
    /// </summary>
    private List<LicenseKeyEntry> _entries;

    public LicenseService(SolneRel.Services.AppSettings settings, PolarLicenseClient? client = null)
    {
        _settings = settings;
        // Without an injected client, one is built from the fixed organisation id and
        // PolarConfig.BaseUrl.
        _client = client ?? new PolarLicenseClient("YOUR_POLAR_ORGANIZATION_ID", null, PolarConfig.BaseUrl);
        // The static FixedTrialKey settings are set before any key is loaded, because Recompute
        // and ActivateCore check fixed trial keys through them.
        FixedTrialKey.Product = FixedTrialProduct.UvgView;
        FixedTrialKey.SeenFolders = () => new[] { Path.GetDirectoryName(SolneRel.Services.AppSettings.FilePath)!, MarkerFolder };
        // The order matters: load the store, import the older key, settle the trial start, then
        // compute the features from the result.
        _entries = LicenseStore.Load();
        MigrateLegacySingleKey();
        EnsureFirstRun();
        Recompute();
    }

    private SolneRel.Services.LicenseData L => _settings.License;

    private void MigrateLegacySingleKey()
    {
        // The import runs only when the store is empty and the settings still hold a key; once
        // imported, the store is no longer empty, so it never runs twice.
        if (_entries.Count > 0 || string.IsNullOrWhiteSpace(L.Key)) { return; }
        // Stored with tier None and no expiry or validation time, so the key unlocks nothing until
        // a later validation resolves its tier.
        LicenseStore.Upsert(new LicenseKeyEntry(L.Key!, L.ActivationId, LicenseTier.None, null, 0, 0, null));
        _entries = LicenseStore.Load();
    }

    public void EnsureFirstRun()
    {
        // A result of -1 makes the code write a new start; zero or less falls back to now; any
        // other value is the start to keep.
        long resolved = TrialStart.Resolve(L.FirstRunUtcTicks, L.FirstRunSeal, MarkerFolder);
        if (resolved == -1L)
        {
            // Worked value: -7 - 1.0 gives a start eight days before now, which is stored with a
            // fresh seal from TrialStart.Write.
            long fresh = DateTime.UtcNow.AddDays(-7 - 1.0).Ticks;
            L.FirstRunUtcTicks = fresh;
            L.FirstRunSeal = TrialStart.Write(fresh, MarkerFolder);
            _settings.Save();
            return;
        }

        long utc = resolved <= 0 ? DateTime.UtcNow.Ticks : resolved;
        long local = utc;
        // Settings are rewritten only when the stored ticks differ from the resolved start or the
        // seal is missing, to avoid a save on every launch.
        if (L.FirstRunUtcTicks != local || string.IsNullOrEmpty(L.FirstRunSeal))
        {
            L.FirstRunUtcTicks = local;
            L.FirstRunSeal = TrialStart.Write(local, MarkerFolder);
            _settings.Save();
        }
        else
        {
            // When the settings already match, only the marker is written again, so the marker
            // stays in step with the settings.
            TrialStart.Write(local, MarkerFolder);
        }
    }

    private static string MarkerFolder => LicenseFiles.MarkerFolder(Path.GetDirectoryName(SolneRel.Services.AppSettings.FilePath))!;

    public event EventHandler? Changed;

    public LicenseFeatures Features { get; private set; } = LicenseFeatures.Locked;

    public LicenseFeatures PurchasedFeatures { get; private set; } = LicenseFeatures.Locked;

    /// <summary>
    /// Works out the effective features from all entries plus the first-run trial start. The shared
    /// test key, when present, overrides the result.
    /// </summary>
    private void Recompute()
    {
        var (current, features) = LicenseDecision.Compute(
            _entries.Select(e => new LicenseEntryData(e.Key, e.ActivationId, e.Tier, e.LastStatus, e.ExpiresUtcTicks, e.LastValidatedUtcTicks, e.Seal)).ToList(),
            L.FirstRunUtcTicks,
            DateTimeOffset.UtcNow);
        if (UvgTestLicense.SharedKeyPresent())
        {
            current = new LicenseInfo(ProLicenseState.Active, true);
            features = new LicenseFeatures(true, true);
        }
        Current = current;
        Features = features;
        // Purchased features leave out trial entries and pass 0 as the first-run time, so neither
        // kind of trial can count as a purchase.
        PurchasedFeatures = UvgTestLicense.SharedKeyPresent()
            ? new LicenseFeatures(true, true)
            : LicenseDecision.Compute(
                _entries.Where(e => e.Tier != LicenseTier.Trial)
                    .Select(e => new LicenseEntryData(e.Key, e.ActivationId, e.Tier, e.LastStatus, e.ExpiresUtcTicks, e.LastValidatedUtcTicks, e.Seal)).ToList(),
                0L, DateTimeOffset.UtcNow).Features;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<T> Serial<T>(Func<Task<T>> op)
    {
        await _ops.WaitAsync();
        // Reloading inside the lock means each operation starts from what is on disk, including
        // changes made after the previous operation.
        _entries = LicenseStore.Load();
        try { return await op(); }
        finally { _ops.Release(); }
    }

    public static string WrongProductMessage => LicenseText.T(
        "このキーは UwVGrep のライセンスではありません（UwGCnv・UwVCmp など、ほかの製品のキーの可能性があります）。UwVGrep（SolneRel Pro）で購入したキーか試用キーを入れてください。",
        "This key is not a UwVGrep license (it may be a key for another product such as UwGCnv or UwVCmp). Enter a key you bought for UwVGrep (SolneRel Pro) or a trial key.");

    public Task<(bool Ok, string? Error)> ActivateAsync(string key, string deviceLabel) => Serial(() => ActivateCore(key, deviceLabel));

    private async Task<(bool Ok, string? Error)> ActivateCore(string key, string deviceLabel)
    {
        key = key.Trim();
        // The key is trimmed first, so a key of only spaces is reported as empty.
        if (key.Length == 0) { return (false, LicenseText.T("キーが空です", "Please enter a key")); }

        // A fixed trial key is checked offline and never reaches the licence server.
        if (FixedTrialKey.LooksLike(key))
        {
            string? reject = FixedTrialKey.RejectMessage(key, FixedTrialProduct.UvgView, DateTimeOffset.UtcNow);
            if (reject != null)
            {
                return (false, reject);
            }

            DateTimeOffset? expires = FixedTrialKey.ExpiresAt();
            // When no expiry date is available, the key is rejected as expired rather than stored
            // with an open end.
            if (expires is not { } until) { return (false, FixedTrialKey.ExpiredMessage()); }
            // Stored in upper case with the activation id "fixed-trial", which later marks the
            // entry for offline checks and keeps it from being deactivated on the server.
            string? fixedWrite = Upsert(new LicenseKeyEntry(key.ToUpperInvariant(), "fixed-trial", LicenseTier.Trial, "granted", until.UtcTicks, DateTime.UtcNow.Ticks, null));
            Recompute();
            return fixedWrite == null ? (true, null) : (false, fixedWrite);
        }

        if (!PolarConfig.IsConfigured) { return (false, LicenseText.T("organization_id 未設定", "organization_id is not set")); }
        // Writability is checked before the online activation, so a store that cannot be written
        // never uses up a device slot.
        string? preflight = LicenseStore.CheckWritable();
        if (preflight != null) { return (false, preflight); }
        var act = await _client.ActivateAsync(key, deviceLabel);
        if (!act.Ok) { return (false, act.Error); }

        var v = await _client.ValidateAsync(key, act.ActivationId);
        LicenseTier tier = v.Ok ? UvgLicenseIds.Resolve(v.BenefitId, key) : LicenseTier.None;
        // When validation fails or the benefit maps to no tier for this product, the new
        // activation is released. That release's result is not checked, and the message tells a
        // wrong product apart from a failed check.
        if (!v.Ok || tier == LicenseTier.None)
        {
            if (!string.IsNullOrEmpty(act.ActivationId))
            {
                await _client.DeactivateAsync(key, act.ActivationId!);
            }
            return (false, v.Ok ? WrongProductMessage : LicenseText.T($"登録したキーを確かめられなかったので、登録を取り消しました（{v.Error}）。もう一度試してください", $"Could not verify the key, so the activation was undone ({v.Error}). Please try again."));
        }

        // An expiry of 0 means no end date; IsPerpetual relies on this.
        string? write = Upsert(new LicenseKeyEntry(key, act.ActivationId, tier, v.Status, v.ExpiresAt?.UtcTicks ?? 0, DateTime.UtcNow.Ticks, null));
        Recompute();
        if (write != null)
        {
            // The entry may already be in memory from the reload, but the store write failed, so
            // the activation is undone and the reason is explained.
            return (false, await UndoAfterWriteFailure(key, act.ActivationId, write));
        }
        // Even a key whose status is not "granted" is stored; only the returned result reports it
        // as unusable.
        return v.Status == "granted" ? (true, null) : (false, LicenseText.T($"このキーは使えません（{v.Status}）", $"This key cannot be used ({v.Status})"));
    }

    private async Task<string> UndoAfterWriteFailure(string key, string? activationId, string writeError)
    {
        string masked = LicenseSeal.Mask(key);
        // Counts as undone only when there was an activation id and the detailed deactivation
        // reports Ok.
        bool undone = !string.IsNullOrEmpty(activationId) && (await _client.DeactivateDetailedAsync(key, activationId!)).Ok;
        return undone
            ? LicenseText.T($"{writeError}\nこの PC の記録に書けなかったので、Polar での有効化（キー {masked}）を取り消しました。台数は使っていません。書けるようにしてから、もう一度登録してください。",
                $"{writeError}\nThe license record could not be written, so the activation of key {masked} was undone with Polar. No device slot is used. Make the record writable and activate again.")
            : LicenseText.T($"{writeError}\nPolar での有効化（キー {masked}）は済みましたが、この PC の記録に書けず、有効化を取り消すこともできませんでした。Polar にこの PC の登録が 1 台分残っています。書けるようにしてから同じキーをもう一度登録すると、もう 1 台分を使います。台数が足りないときは、購入時のメールの案内（Polar のお客さまページ）から使っていない登録を外してください。",
                $"{writeError}\nKey {masked} was activated with Polar, but the license record could not be written and the activation could not be undone. One device slot remains used on Polar for this PC. Activating the same key again after fixing the record uses another slot; if you run out, remove the unused activation from the Polar customer portal linked in your purchase email.");
    }

    public Task<(bool Ok, string? Error)> ValidateAsync() => Serial(async () =>
    {
        string? firstError = null;
        // A copy is looped over because ValidateKeyAsync replaces _entries. Every key is checked,
        // but only the first error is returned.
        foreach (var entry in _entries.ToList())
        {
            var (ok, error) = await ValidateKeyAsync(entry);
            if (!ok && firstError == null) { firstError = error; }
        }
        Recompute();
        return (firstError == null, firstError);
    });

    private async Task<(bool Ok, string? Error)> ValidateKeyAsync(LicenseKeyEntry entry)
    {
        // Fixed trial entries are checked offline against the build-based window; nothing is
        // written to the store.
        if (entry.ActivationId == "fixed-trial")
        {
            Recompute();
            return FixedTrialKey.Check(entry.Key, FixedTrialProduct.UvgView, DateTimeOffset.UtcNow) == FixedTrialResult.Granted
                ? (true, null)
                : (false, FixedTrialKey.RejectMessage(entry.Key, FixedTrialProduct.UvgView, DateTimeOffset.UtcNow)
                    ?? LicenseText.T("固定試用キーの期限が切れています", "The fixed trial key has expired"));
        }

        var v = await _client.ValidateAsync(entry.Key, entry.ActivationId);
        // A failed request leaves the stored entry as it was, so a network outage does not lock
        // features that the last stored validation allowed.
        if (!v.Ok)
        {
            Recompute();
            return (false, v.Error);
        }

        var tier = UvgLicenseIds.Resolve(v.BenefitId, entry.Key);
        var updated = tier != LicenseTier.None
            ? entry with { Tier = tier, LastStatus = v.Status, ExpiresUtcTicks = v.ExpiresAt?.UtcTicks ?? 0, LastValidatedUtcTicks = DateTime.UtcNow.Ticks }
            : entry with { Tier = LicenseTier.None, LastStatus = "wrong_product", ExpiresUtcTicks = 0, LastValidatedUtcTicks = DateTime.UtcNow.Ticks };
        // Writes only when the entry is still in the store; a key removed meanwhile is not brought
        // back.
        var (wrote, writeErr) = LicenseStore.ReplaceIfPresent(updated);
        _entries = LicenseStore.Load();
        Recompute();
        if (writeErr != null)
        {
            return (false, writeErr);
        }
        // A key removed meanwhile counts as success, because there is nothing left to validate.
        if (!wrote)
        {
            return (true, null);
        }
        return tier == LicenseTier.None ? (false, WrongProductMessage) : (true, null);
    }

    private string? Upsert(LicenseKeyEntry entry)
    {
        string? err = LicenseStore.Upsert(entry);
        _entries = LicenseStore.Load();
        return err;
    }

    public Task<string?> RemoveAsync(string key) => Serial(() => RemoveCore(key));

    /// <summary>
    /// Releases a key on the licence server first and then removes it from the store. When the
    /// server call fails, the key stays on this PC.
    /// </summary>
    private async Task<string?> RemoveCore(string key)
    {
        var entry = _entries.FirstOrDefault(e => e.Key == key);
        if (entry == null) { return null; }

        // Keys with the activation ids "dev" and "fixed-trial" were never activated online, so
        // they skip the server call. The same goes for a key already reported as not found.
        if (PolarConfig.IsConfigured
            && !string.IsNullOrWhiteSpace(entry.ActivationId) && entry.ActivationId != "dev" && entry.ActivationId != "fixed-trial"
            && _notFoundKey != key)
        {
            var deac = await _client.DeactivateDetailedAsync(entry.Key, entry.ActivationId!);
            if (deac.NotFound)
            {
                // Remembering the key makes a second press with the same key skip the server and
                // remove it from this PC only.
                _notFoundKey = key;
                return LicenseText.T(
                    $"ライセンスの窓口（Polar）にこの PC の登録（{LicenseSeal.Mask(key)}）が見つかりませんでした（ほかで既に外したか、キーが変わった可能性があります）。外していません。この PC の登録だけを外すときは、もう一度［解除］を押してください。",
                    $"Polar has no activation for this PC ({LicenseSeal.Mask(key)}); it may already have been released elsewhere, or the key changed. Nothing was removed. To remove the key from this PC only, press [Deactivate] again.");
            }

            if (!deac.Ok)
            {
                return LicenseText.T(
                    $"ライセンスの窓口（Polar）に外したことを伝えられなかったので、外していません（{LicenseSeal.Mask(key)} の登録はそのままです。{deac.Error}）。"
                        + "インターネットにつながっているか確かめて、もう一度［解除］を押してください。",
                    $"Could not tell Polar about the release, so nothing was removed ({LicenseSeal.Mask(key)} stays activated; {deac.Error}). "
                        + "Check your internet connection and press [Deactivate] again.");
            }
        }

        // Reached on the local removal path, which also ends any pending not-found confirmation.
        _notFoundKey = null;
        string? err = LicenseStore.Remove(entry.Key, entry.ActivationId, true);
        _entries = LicenseStore.Load();
        // Once the store is empty, the older fields are cleared so MigrateLegacySingleKey cannot
        // import the removed key again at the next start.
        if (_entries.Count == 0)
        {
            L.Key = null;
            L.ActivationId = null;
            L.LastStatus = null;
            _settings.Save();
        }
        Recompute();
        return err;
    }

    /// <summary>
    /// Removes every stored key in turn through the serialised RemoveAsync and returns the first
    /// error. A key the server does not know survives the first call.
    /// </summary>
    public async Task<string?> DeactivateAsync()
    {
        string? first = null;
        foreach (var entry in LicenseStore.Load())
        {
            string? e = await RemoveAsync(entry.Key);
            first ??= e;
        }
        return first;
    }

    public IReadOnlyList<LicenseKeyEntry> Entries => _entries;

    public LicenseInfo Current { get; private set; }

    public bool ProUnlocked => Features.CanView;

    /// <summary>
    /// True only when the bought keys, without any trial, unlock both viewing and editing.
    /// </summary>
    public bool PurchasedComplete => PurchasedFeatures is { CanView: true, CanEdit: true };

    /// <summary>Trial row when present.</summary>
    public LicenseKeyEntry? Trial => _entries.FirstOrDefault(e => e.Tier == LicenseTier.Trial);

    public int? TrialRemainingDays => Trial?.RemainingDays(DateTimeOffset.UtcNow);

    /// <summary>
    /// False when there is no trial entry; otherwise true once the trial's own evaluation no longer
    /// unlocks Pro.
    /// </summary>
    public bool TrialExpired => Trial is { } t && !t.Evaluate(DateTimeOffset.UtcNow).ProUnlocked;

    public bool EditUpgradeWithoutView => Features.CanEdit && !Features.CanView;

    /// <summary>First stored key.</summary>
    public string? Key => _entries.FirstOrDefault()?.Key;

    /// <summary>
    /// True when at least one stored key is due for a check; with no keys there is nothing to
    /// check.
    /// </summary>
    public bool ShouldRevalidate()
    {
        if (_entries.Count == 0) { return false; }
        var now = DateTimeOffset.UtcNow;
        return _entries.Any(e => UvgLicenseRefresh.IsDue(new LicenseEntryData(e.Key, e.ActivationId, e.Tier, e.LastStatus, e.ExpiresUtcTicks, e.LastValidatedUtcTicks, e.Seal), now));
    }

    /// <summary>
    /// Every key must have no end date; an empty store does not count as perpetual.
    /// </summary>
    public bool IsPerpetual => _entries.Count > 0 && _entries.All(e => e.ExpiresUtcTicks == 0);

    /// <summary>
    /// Points to the edit upgrade only when viewing is bought but editing is not; every other case,
    /// including trial-only, points to the view licence.
    /// </summary>
    public string CheckoutUrlForState()
    {
        if (Entries.Count == 0)
        {
            return "https://buy.polar.sh/YOUR_VIEW_LICENSE_CHECKOUT_LINK";
        }
        if (!PurchasedFeatures.CanView)
        {
            return "https://buy.polar.sh/YOUR_VIEW_LICENSE_CHECKOUT_LINK";
        }
        if (!PurchasedFeatures.CanEdit)
        {
            return "https://buy.polar.sh/YOUR_EDIT_UPGRADE_CHECKOUT_LINK";
        }
        return "https://buy.polar.sh/YOUR_VIEW_LICENSE_CHECKOUT_LINK";
    }

    /// <summary>
    /// Tier None and any other value fall through to "Checking".
    /// </summary>
    public static string TierLabel(LicenseTier tier, bool ja) => tier switch
    {
        LicenseTier.View => ja ? "View License（閲覧）" : "View License",
        LicenseTier.EditUpgrade => ja ? "Edit Upgrade（編集の追加）" : "Edit Upgrade",
        LicenseTier.Trial => ja ? "7日試用" : "7-day trial",
        _ => ja ? "確認中" : "Checking",
    };

    /// <summary>
    /// The key whose removal the server last reported as not found; a second press on this key
    /// removes it locally without asking the server.
    /// </summary>
    private string? _notFoundKey;

    /// <summary>
    /// True when any stored entry has the status "unsealed".
    /// </summary>
    public bool NeedsReactivation => _entries.Any(e => e.LastStatus == "unsealed");

    /// <summary>
    /// Checks are made in order and the first match wins, so a problem with a key is shown before
    /// trial or active texts. For example, a key marked "wrong_product" with no viewing access
    /// hides the trial message.
    /// </summary>
    public string StatusLabel(bool ja)
    {
        if (NeedsReactivation && !Features.CanView)
        {
            return ja ? "この端末ではライセンスを確認できません（再認証してください）" : "This device cannot verify the license — please activate again";
        }
        if (!Features.CanView && _entries.Any(e => e.LastStatus == "wrong_product"))
        {
            return ja ? "UwVGrep のライセンスではないキーが登録されています（ほかの製品のキー。解除してください）"
                      : "A key for another product is registered — please remove it";
        }
        if (_entries.Count == 0)
        {
            return Current.State == ProLicenseState.Trial
                ? (ja ? "試用中（7日間・閲覧機能）" : "Trial — viewing features (7 days)")
                : (ja ? "未認証（ライセンス未登録）" : "Not activated");
        }

        if (Trial is { } trial && !TrialExpired && Features.CanEdit)
        {
            // When the trial has no remaining-day count, 0 is shown.
            int days = trial.RemainingDays(DateTimeOffset.UtcNow) ?? 0;
            if (trial.ActivationId == "fixed-trial")
            {
                return ja
                    ? $"試験用の試用キー（残り {days} 日・閲覧＋編集・ビルドから 2 日）"
                    : $"Test trial key — {days} day(s) left (view + edit, 2 days from build)";
            }
            return ja
                ? $"7日試用（残り {days} 日・閲覧＋編集）"
                : $"7-day trial — {days} day(s) left (view + edit)";
        }

        if (TrialExpired && !Features.CanView)
        {
            return ja ? "試用期間が終了しました（制限モード）" : "Trial ended — limited mode";
        }

        // Shown when editing is unlocked but viewing is not, which the trial branch above cannot
        // reach because it returns first.
        if (EditUpgradeWithoutView)
        {
            return ja ? "Edit Upgrade には View License が必要です" : "Edit Upgrade requires a View License";
        }

        if (Features.CanView)
        {
            return Features.CanEdit
                ? (ja ? "ライセンス有効（閲覧＋編集）" : "License active (view + edit)")
                : (ja ? "ライセンス有効（閲覧）" : "License active (view)");
        }

        return ja ? "ライセンスが有効ではありません" : "License is not active";
    }
}
