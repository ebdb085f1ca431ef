/*
 * Where the licence records live and how they are read, the same for the window, the command line
 * and the MCP server: FolderFor gives the per-user application-data folder named by the product id
 * (the folder of the settings file too), MarkerFolder a second folder for the first-run marker, and
 * Read the stored rows (keys back in plain form, rows whose seal does not verify marked
 * "unsealed") plus the first-run time from the marker.
 */
using System.Text.Json;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class LicenseFiles
{
    private const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>製品のライセンスフォルダ（設定ファイルと同じフォルダ）。</summary>
    public static string FolderFor(string productId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        productId);

    /// <summary>
    /// Per-device data outside the settings folder: the first-run markers and the seal secret.
    /// </summary>
    internal static string DeviceFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        ".SolneRel");

    /// <summary>初回起動マーカーの置き場（設定フォルダとは別の場所）。</summary>
    public static string? MarkerFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        return Path.Combine(DeviceFolder, string.IsNullOrEmpty(name) ? "default" : name);
    }

    /// <summary>保存された行と、初回起動の時刻（記録がなければ 0）。読めない内容は空。</summary>
    public static (IReadOnlyList<LicenseEntryData> Entries, long FirstRunUtcTicks) Read(string folder)
    {
        var first = MarkerFolder(folder) is { } marker ? TrialStart.ReadMarker(marker) ?? 0 : 0;
        var path = Path.Combine(folder, LicenseFileStore.FileName);
        List<LicenseEntryData>? stored;
        try
        {
            stored = SmallFile.CanRead(path, MaxBytes)
                ? JsonSerializer.Deserialize(SmallFile.ReadText(path, MaxBytes), ProJsonContext.Default.ListLicenseEntryData)
                : null;
        }
        catch (JsonException)
        {
            stored = null;
        }

        var entries = new List<LicenseEntryData>();
        foreach (var row in stored ?? [])
        {
            if (row?.Key is null || LicenseSeal.Unprotect(row.Key) is not { Length: > 0 } key)
                continue;
            var plain = row with { Key = key };
            entries.Add(LicenseSeal.Verify(plain) ? plain : plain with { LastStatus = "unsealed" });
        }
        return (entries, first);
    }
}
