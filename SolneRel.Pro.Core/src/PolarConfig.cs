/*
 * The licence server settings the window's licence service uses: the server address (the same
 * choice as UvgLicenseIds.BaseUrl, so the window and the command line talk to one server) and
 * whether the organization id needed by every request is set.
 */
namespace SolneRel.Pro.Core;

public static class PolarConfig
{
    public static string BaseUrl => UvgLicenseIds.BaseUrl;

    /// <summary>organization_id が入っているか。</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(UvgLicenseIds.OrganizationId);
}
