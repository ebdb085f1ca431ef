/*
 * The licence decision shared by the window, the command line and the MCP server: from the stored
 * rows and the first-run time it gives the state and the features. A row counts only when its
 * status is "granted", it has not ended, its tier is known, and (for a fixed trial key) the key
 * still passes FixedTrialKey.Check; "dev" rows and rows marked "unsealed" never count. View gives
 * viewing, Edit Upgrade editing, a trial row both. With no counting row, a first-run time less
 * than the first-run trial length ago gives viewing as a trial. Otherwise everything is locked and
 * the state tells why.
 */
namespace SolneRel.Pro.Core;

public static class LicenseDecision
{
    /// <summary>初回起動からの試用日数。</summary>
    public const int FirstRunTrialDays = 7;

    public static (LicenseInfo Current, LicenseFeatures Features) Compute(
        IReadOnlyList<LicenseEntryData> entries, long firstRunUtcTicks, DateTimeOffset now)
    {
        bool view = false, edit = false, purchased = false;
        foreach (var e in entries)
        {
            if (!Counts(e, now)) continue;
            switch (e.Tier)
            {
                case LicenseTier.View: view = true; purchased = true; break;
                case LicenseTier.EditUpgrade: edit = true; purchased = true; break;
                case LicenseTier.Trial: view = true; edit = true; break;
            }
        }

        if (view || edit)
        {
            var state = purchased ? ProLicenseState.Active : ProLicenseState.Trial;
            return (new LicenseInfo(state, view), new LicenseFeatures(view, edit));
        }

        if (firstRunUtcTicks > 0 && firstRunUtcTicks <= now.UtcTicks
            && now.UtcTicks - firstRunUtcTicks < TimeSpan.FromDays(FirstRunTrialDays).Ticks)
            return (new LicenseInfo(ProLicenseState.Trial, true), new LicenseFeatures(true, false));

        return (new LicenseInfo(LockedState(entries, now), false), LicenseFeatures.Locked);
    }

    /// <summary>Whether this row alone unlocks its tier now.</summary>
    private static bool Counts(LicenseEntryData e, DateTimeOffset now) =>
        e.Key.Length > 0
        && e.Tier != LicenseTier.None
        && e.LastStatus == "granted"
        && e.ActivationId != "dev"
        && (e.ExpiresUtcTicks == 0 || e.ExpiresUtcTicks > now.UtcTicks)
        && (e.ActivationId != FixedTrialKey.ActivationId
            || FixedTrialKey.Check(e.Key, now) == FixedTrialResult.Valid);

    /// <summary>Why nothing counts: the most telling reason among the rows.</summary>
    private static ProLicenseState LockedState(IReadOnlyList<LicenseEntryData> entries, DateTimeOffset now)
    {
        if (entries.Any(e => e.LastStatus is "revoked" or "disabled")) return ProLicenseState.Revoked;
        if (entries.Any(e => e.LastStatus == "unsealed")) return ProLicenseState.NeedsRecheck;
        if (entries.Any(e => e.LastStatus == UvgLicenseIds.WrongProductStatus)) return ProLicenseState.Invalid;
        if (entries.Any(e => e.LastStatus == "granted")) return ProLicenseState.Expired;
        return ProLicenseState.Unactivated;
    }
}
