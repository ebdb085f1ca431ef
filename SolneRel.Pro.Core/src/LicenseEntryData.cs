/*
 * One stored licence row as every reader sees it: the key (plain, once read back), the server's
 * activation id ("fixed-trial" for an offline trial key, "dev" for an old never-online key), the
 * tier, the last status the server gave ("granted", "revoked", ...; "unsealed" when the row's seal
 * did not verify on this device), the end date (0 = none), the last check (0 = never) and the seal.
 * The JSON names are those LicenseFileStore.Node writes.
 */
namespace SolneRel.Pro.Core;

public sealed record LicenseEntryData(
    string Key,
    string? ActivationId,
    LicenseTier Tier,
    string? LastStatus,
    long ExpiresUtcTicks,
    long LastValidatedUtcTicks,
    string? Seal);

/// <summary>ライセンスの状態と、Pro（閲覧機能）が使えるか。</summary>
public readonly record struct LicenseInfo(ProLicenseState State, bool ProUnlocked);
