/*
 * Gathers what a command-line run reads: output, error and input streams, a viewer launcher, a
 * display flag, providers for license features and the hit ceiling, and a Japanese-language flag,
 * all init-only. StdOut and StdErr are required, and the rest fall back to defaults or null.
 * DefaultLicense is the default License provider. It points the static FixedTrialKey at this
 * product and its folders, then returns both features when a shared key is present. Otherwise it
 * revalidates against the server, reads the stored license files and decides against the current
 * UTC time.
 */
using System.Globalization;
using System.IO;
using SolneRel.Core.Cli;

namespace SolneRel.Pro.Core.Investigation;

/// <summary>
/// Gathered-once, testable front-end context for <see cref="CliRunner"/>.
/// Bundles dependencies (License, build number, UI-language flag) and the
/// console I/O surface so tests can drive the runner without touching static
/// singletons, the host process's stdout/stderr, or WinForms.
/// </summary>
public sealed class CliEnvironment
{
    /// <summary>Human-readable build identifier shown by <c>-version</c>. Tests leave it
    /// empty; the GUI host fills it from its assembly version.</summary>
    public string BuildNumber { get; init; } = "";
    /// <summary>
    /// Required, so an object initializer that leaves it out fails to compile; being a Stream, it
    /// takes bytes directly rather than text.
    /// </summary>
    public required Stream StdOut { get; init; }
    public required TextWriter StdErr { get; init; }
    /// <summary>exact, lossless binary input stream (the ZCL envelope), supplied by the host;
    /// a test supplies a MemoryStream. Never System.Console.In: that text reader
    /// would translate CRLF and mangle JSON/binary.</summary>
    public Stream StdIn { get; init; }
    /// <summary>
    /// Injection seam for the GUI fallback (no-mode-flag invocation). Returns true if
    /// SolneRel.Pro.exe launched successfully. In-process CLI tests inject a stub so
    /// they never start a real GUI window. Null → no fallback.
    /// </summary>
    public System.Func<string, string, bool>? LaunchGui { get; init; }
    /// <summary>is the process without a display? Set by the host; a test can force false or true.
    /// `-|` uses it to separate "there is no display at all" (no seat to unlock on this
    /// machine → the plain missing-license text) from "a display is present but the worker is
    /// headless" (nobody is seated at it → open the grid-unlock page; docs/LoginView.md).</summary>
    public bool NoDisplay { get; init; }
    /// <summary>presence queries the license decision by default (via the persisted
    /// record, licensed bases shortcircuited). Tests and the zcl host inject their own.</summary>
    public System.Func<LicenseFeatures> License { get; init; } = DefaultLicense;
    /// <summary>
    /// Seed for the <see cref="CliRunOptions.MaxHits"/> default when `--max-hits` is
    /// not given. Reads `search_max_hits` from the shared ui_state.json so the CLI
    /// honors the same cap as the GUI. Injectable so tests
    /// don't touch the real roaming app-data file.
    /// </summary>
    public System.Func<int> DefaultMaxHits { get; init; } = () => CliSettings.ReadSearchMaxHits("SolneRelPro");
    /// <summary>
    /// Evaluated once per instance from the UI culture: "ja-JP" yields "ja", so this is true, while
    /// "en-US" yields false; an initializer can still override it.
    /// </summary>
    public bool Japanese { get; init; } = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";

    // Pro's decision is just the read + decide, process-local (docs/LoginView-Pro.md): no
    // companion worker or pipe anymore; the caller builds the real features once.
    public static LicenseFeatures DefaultLicense()
    {
        // The same folder feeds the seen-folders delegate, the server revalidation and the file
        // read below.
        string pro = LicenseFiles.FolderFor("SolneRelPro");
        // Static state, so every call resets the product for the whole process.
        FixedTrialKey.Product = FixedTrialProduct.Uvg;
        // Only installs a delegate when none exists, so one set earlier by a host or test is kept,
        // and the first call's folder stays captured afterwards.
        if (FixedTrialKey.SeenFolders == null) {
            FixedTrialKey.SeenFolders = () => new[] { pro, LicenseFiles.MarkerFolder(pro) };
        }
        // The online grid-registration revoke (docs/ServerBasedAuth.md) shortcircuits to licensed,
        // exactly like activation's Recover/4-recon read of the installed shared key: reading the
        // key needs no per-display connection (only a running GUI talks to the server — its boot
        // rewrites/deletes the key there).
        if (UvgTestLicense.SharedKeyPresent()) {
            // Grants both features at once, skipping the server refresh and the file read.
            return new LicenseFeatures(CanView: true, CanEdit: true);
        }
        // Refresh the UVG layer against the license server first (cached, background-wired by the
        // caller) so a grid unlock / expiry / revoke from ANOTHER machine reaches this CLI and the
        // GUI — else a still-valid positive grid license this machine got before the grid changed
        // would keep being used and the machine could never re-register. Its state markers (revoke +
        // the user-visible expiry note) ride the same decide via LicenseDecision.LoadStateInputs;
        // tolerant of no/old server → untouched.
        UvgLicenseRefresh.RevalidateIfDue(pro);
        // Runs after the refresh, so it sees whatever the revalidation left in the folder.
        var (entries, footer) = LicenseFiles.Read(pro);
        // Compute returns a pair, and only its second item is used; the result depends on the
        // moment of the call.
        return LicenseDecision.Compute(entries, footer, System.DateTimeOffset.UtcNow).Item2;
    }
}
