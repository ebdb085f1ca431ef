/*
 * One licence key as the window's licence service holds it: the same values as a stored row
 * (LicenseEntryData), plus the whole days left before its end and what the key alone unlocks now.
 */
using SolneRel.Pro.Core;

namespace SolneRel.Pro.App.Services;

public sealed record LicenseKeyEntry(
    string Key,
    string? ActivationId,
    LicenseTier Tier,
    string? LastStatus,
    long ExpiresUtcTicks,
    long LastValidatedUtcTicks,
    string? Seal)
{
    /// <summary>期限までの残り日数（端数は 1 日に切り上げ、過ぎていれば 0）。期限なしは null。</summary>
    public int? RemainingDays(DateTimeOffset now) => ExpiresUtcTicks == 0
        ? null
        : (int)Math.Max(0, Math.Ceiling(TimeSpan.FromTicks(ExpiresUtcTicks - now.UtcTicks).TotalDays));

    /// <summary>このキーだけで今どうなるか（初回起動の試用は含めない）。</summary>
    public LicenseInfo Evaluate(DateTimeOffset now) => LicenseDecision.Compute([ToData()], 0, now).Current;

    internal LicenseEntryData ToData() =>
        new(Key, ActivationId, Tier, LastStatus, ExpiresUtcTicks, LastValidatedUtcTicks, Seal);

    internal static LicenseKeyEntry From(LicenseEntryData e) =>
        new(e.Key, e.ActivationId, e.Tier, e.LastStatus, e.ExpiresUtcTicks, e.LastValidatedUtcTicks, e.Seal);
}
