using System;
using System.Globalization;
using System.IO;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// P1-10: gathered-once, testable front-end context for <see cref="CliRunner"/>.
/// Bundles dependencies (License, build number, UI-language flag) and the
/// console I/O surface so tests can drive the runner without touching static
/// singletons, the host process's stdout/stderr, or WinForms.
/// </summary>
public sealed class CliEnvironment
{
    /// <summary>Build number string printed by the <c>version</c> subcommand.</summary>
    public string BuildNumber { get; init; } = "";

    /// <summary>License state. Default reads the on-disk license folder + UTC now.</summary>
    public Func<LicenseFeatures> License { get; init; } = DefaultLicense;

    /// <summary>Error/help text localization. Defaults to the current UI culture.</summary>
    public bool Japanese { get; init; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";

    /// <summary>
    /// Seed for the <see cref="CliRunOptions.MaxHits"/> default when `--max-hits` is
    /// not given. Reads `search_max_hits` from the shared ui_state.json so the CLI
    /// honors the same cap as the GUI. Injectable so tests
    /// don't touch the real roaming app-data file.
    /// </summary>
    public Func<int> DefaultMaxHits { get; init; } =
        () => CliSettings.ReadSearchMaxHits("SolneRelPro");

    /// <summary>
    /// Destination of the CLI's <c>--output json</c> bytes (and any binary output).
    /// CLI-only: the GUI never reads this; in-process CLI tests inject a MemoryStream.
    /// </summary>
    public required Stream StdOut { get; init; }

    /// <summary>Human diagnostics (help, errors, --stat summaries). CLI-only.</summary>
    public required TextWriter StdErr { get; init; }

    /// <summary>
    /// Injection seam for the GUI fallback (no-mode-flag invocation). Returns true if
    /// SolneRel.Pro.exe launched successfully. In-process CLI tests inject a stub so
    /// they never start a real GUI window. Null → no fallback.
    /// </summary>
    public Func<string, string, bool>? LaunchGui { get; init; }

    /// <summary>
    /// Recomputed on every call through the License delegate, so each read sees the current files
    /// and clock rather than a cached result. Tests replace the delegate to avoid disk access.
    /// </summary>
    public static LicenseFeatures DefaultLicense()
    {
        // The folder name matches the one DefaultMaxHits passes to CliSettings, so CLI and GUI
        // share one per-app location.
        var (entries, stamp) = LicenseFiles.Read(LicenseFiles.FolderFor("SolneRelPro"));
        // Only the features element of the decision is used; the other two results are discarded.
        // Passing UtcNow here, not inside Compute, keeps the time source in one visible place for
        // expiry checks.
        var (_, features, _) = LicenseDecision.Compute(entries, stamp, DateTimeOffset.UtcNow);
        return features;
    }
}
