/*
 * What the licence allows: viewing (search, results, MCP search on the user's own files) and
 * editing. Locked allows neither.
 */
namespace SolneRel.Pro.Core;

public sealed record LicenseFeatures(bool CanView, bool CanEdit)
{
    public static readonly LicenseFeatures Locked = new(false, false);
}
