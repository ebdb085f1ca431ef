/*
 * Turns what the licence server says a key grants (its benefit id) into a tier: the Edit Upgrade
 * list is looked at first, then View, then Trial. Only when legacy prefixes are given (keys from
 * before benefit ids) does the key's prefix decide, the first matching prefix in the given order.
 */
namespace SolneRel.Pro.Core;

public static class LicenseTierMap
{
    public static LicenseTier Resolve(string? benefitId, string[] editUpgradeIds, string[] viewIds,
        string[] trialIds, string key, (string Prefix, LicenseTier Tier)[]? legacyPrefixes)
    {
        if (!string.IsNullOrWhiteSpace(benefitId))
        {
            if (editUpgradeIds.Contains(benefitId)) return LicenseTier.EditUpgrade;
            if (viewIds.Contains(benefitId)) return LicenseTier.View;
            if (trialIds.Contains(benefitId)) return LicenseTier.Trial;
        }

        if (legacyPrefixes is not null)
        {
            foreach (var (prefix, tier) in legacyPrefixes)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return tier;
            }
        }

        return LicenseTier.None;
    }
}
