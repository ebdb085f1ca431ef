/*
 * The first-run time (the start of the first-run trial), kept twice: in the settings (ticks plus
 * a seal) and in a marker file in a second folder (LicenseFiles.MarkerFolder), so deleting the
 * settings folder alone does not start the trial again. Resolve trusts only values whose seal
 * verifies on this device and takes the earliest; Write records a start in the marker and gives
 * the seal for the settings.
 */
using System.Globalization;
using SolneRel.Core;

namespace SolneRel.Pro.Core;

public static class TrialStart
{
    public const string MarkerFileName = "first-run";

    private const int MaxBytes = 4096;

    private static string Text(long utcTicks) => "first-run\n" + utcTicks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// 記録された開始時刻（封印が通るもののうち早いほう）。どこにも記録がなければ -1。
    /// </summary>
    public static long Resolve(long storedUtcTicks, string? seal, string markerFolder)
    {
        long best = -1;
        if (storedUtcTicks > 0 && LicenseSeal.VerifyText(Text(storedUtcTicks), seal))
            best = storedUtcTicks;
        if (ReadMarker(markerFolder) is { } marked && (best == -1 || marked < best))
            best = marked;
        return best;
    }

    /// <summary>マーカーへ書き、設定へ残す封印を返す。マーカーが書けなくても封印は返す。</summary>
    public static string Write(long utcTicks, string markerFolder)
    {
        var seal = LicenseSeal.SignText(Text(utcTicks));
        try
        {
            SmallFile.WriteText(Path.Combine(markerFolder, MarkerFileName),
                utcTicks.ToString(CultureInfo.InvariantCulture) + " " + seal, MaxBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return seal;
    }

    /// <summary>The marker's start when its seal verifies, else null.</summary>
    internal static long? ReadMarker(string markerFolder)
    {
        try
        {
            var path = Path.Combine(markerFolder, MarkerFileName);
            if (!SmallFile.CanRead(path, MaxBytes))
                return null;
            var parts = SmallFile.ReadText(path, MaxBytes).Trim().Split(' ', 2);
            return parts.Length == 2
                   && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                   && ticks > 0 && LicenseSeal.VerifyText(Text(ticks), parts[1])
                ? ticks
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
