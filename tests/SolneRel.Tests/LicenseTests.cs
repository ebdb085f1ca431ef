/*
 * The licence: the decision over stored rows, the window's licence service (first run, legacy key,
 * activation and removal) against the refusing stand-in server, the command line's revalidation
 * and its reading of the folder the window writes. Each test points the per-user folders
 * (XDG_CONFIG_HOME, XDG_DATA_HOME) and the licence server (UVG_LICENSE_SERVER) at its own temp
 * folder and a stand-in on 127.0.0.1.
 */
using System.Net;
using System.Text.Json.Nodes;
using SolneRel.Pro.App.Services;
using SolneRel.Pro.Core;
using SolneRel.Pro.Core.Investigation;
using SolneRel.Services;
using SolneRel.Stubs;

namespace SolneRel.Tests;

/// <summary>
/// Every test here changes process-wide environment variables and shared folders, so the collection
/// runs one test at a time.
/// </summary>
[CollectionDefinition("Licence", DisableParallelization = true)]
public class LicenceCollection;

[Collection("Licence")]
public sealed class LicenseTests : IDisposable
{
    private static readonly string[] Vars = ["XDG_CONFIG_HOME", "XDG_DATA_HOME", UvgLicenseIds.ServerVariable];
    /// <summary>
    /// Values are taken before the constructor body changes them; an unset variable is saved as
    /// null, and Dispose restores it as unset.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("uvg-licence-").FullName;
    /// <summary>
    /// A new refusing server per test, so its request count starts from zero in each.
    /// </summary>
    private readonly RefusingLicenseServer _server = RefusingLicenseServer.Start();

    public LicenseTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable(UvgLicenseIds.ServerVariable, _server.BaseUrl);
    }

    public void Dispose()
    {
        // ClientFactory is static; one test sets it, so it is reset before the next test.
        UvgLicenseRefresh.ClientFactory = null;
        _server.Dispose();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// With the variables above, this resolves under _root, the same folder as the settings file.
    /// </summary>
    private static string Folder => LicenseStore.Folder;

    private static LicenseEntryData Row(string key, LicenseTier tier, string status, DateTimeOffset? expires = null,
        string activation = "act-1") =>
        new(key, activation, tier, status, expires?.UtcTicks ?? 0, DateTime.UtcNow.Ticks, null);

    private (LicenseInfo Info, LicenseFeatures Features) Decide(params LicenseEntryData[] rows)
    {
        // Rows go to their own GUID-named folder, so they never mix with the store Folder or with
        // another Decide call.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "rows-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var r in rows) LicenseFileStore.Upsert(folder, r);
        var (entries, first) = LicenseFiles.Read(folder);
        return LicenseDecision.Compute(entries, first, DateTimeOffset.UtcNow);
    }

    [Fact]
    public void NoFilesMeansLockedForTheCommandLine()
    {
        Assert.Equal(LicenseFeatures.Locked, CliEnvironment.DefaultLicense());
        // Reaching Locked makes no request to the server.
        Assert.Equal(0, _server.Requests);
    }

    [Fact]
    public void DecisionOverStoredRows()
    {
        var now = DateTimeOffset.UtcNow;
        // A View row sets only the first flag and an EditUpgrade row only the second.
        Assert.Equal(new LicenseFeatures(true, false), Decide(Row("UVP-A", LicenseTier.View, "granted")).Features);
        Assert.Equal(new LicenseFeatures(false, true), Decide(Row("UVPE-B", LicenseTier.EditUpgrade, "granted")).Features);
        var trial = Decide(Row("UVPT-C", LicenseTier.Trial, "granted", now.AddDays(3)));
        // A trial with three days left gives both flags.
        Assert.Equal((new LicenseInfo(ProLicenseState.Trial, true), new LicenseFeatures(true, true)), trial);

        // One minute past expiry already counts as expired and locks everything.
        var expired = Decide(Row("UVPT-C", LicenseTier.Trial, "granted", now.AddMinutes(-1)));
        Assert.Equal((new LicenseInfo(ProLicenseState.Expired, false), LicenseFeatures.Locked), expired);
        Assert.Equal(ProLicenseState.Revoked, Decide(Row("UVP-A", LicenseTier.View, "revoked")).Info.State);
        Assert.Equal(ProLicenseState.Invalid, Decide(Row("X-1", LicenseTier.None, UvgLicenseIds.WrongProductStatus)).Info.State);
        // A "dev" row and a fixed-trial row (placeholder hashes) never count, whatever they say.
        Assert.Equal(LicenseFeatures.Locked, Decide(Row("UVP-D", LicenseTier.View, "granted", activation: "dev")).Features);
        Assert.Equal(LicenseFeatures.Locked,
            Decide(Row("UVGT-AB12-C34", LicenseTier.Trial, "granted", now.AddDays(1), FixedTrialKey.ActivationId)).Features);

        // The first-run window: viewing for 7 days from the first run, nothing after.
        Assert.Equal(new LicenseFeatures(true, false), LicenseDecision.Compute([], now.AddDays(-6).UtcTicks, now).Features);
        Assert.Equal(LicenseFeatures.Locked, LicenseDecision.Compute([], now.AddDays(-8).UtcTicks, now).Features);
    }

    [Fact]
    public void TamperedSealIsRefused()
    {
        LicenseFileStore.Upsert(Folder, Row("UVP-A", LicenseTier.View, "granted", DateTimeOffset.UtcNow.AddDays(-1)));
        var path = Path.Combine(Folder, LicenseFileStore.FileName);
        var rows = JsonNode.Parse(File.ReadAllText(path))!.AsArray();
        // Setting the expiry to 0 (no expiry) without resealing makes the read mark the row
        // "unsealed", and the decision asks for a recheck and locks.
        rows[0]!["ExpiresUtcTicks"] = 0;
        File.WriteAllText(path, rows.ToJsonString());

        var (entries, first) = LicenseFiles.Read(Folder);
        Assert.Equal("unsealed", Assert.Single(entries).LastStatus);
        Assert.Equal((new LicenseInfo(ProLicenseState.NeedsRecheck, false), LicenseFeatures.Locked),
            LicenseDecision.Compute(entries, first, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void FirstRunRecordsAnEndedTrialAndImportsTheLegacyKey()
    {
        var settings = new AppSettings();
        settings.License.Key = "UVP-LEGACY-1";
        settings.License.ActivationId = "act-legacy";
        var service = new LicenseService(settings);

        var entry = Assert.Single(service.Entries);
        // The legacy key from the settings becomes a row with no tier and no status.
        Assert.Equal(("UVP-LEGACY-1", LicenseTier.None, (string?)null), (entry.Key, entry.Tier, entry.LastStatus));
        Assert.Equal(LicenseFeatures.Locked, service.Features);
        Assert.NotEqual(ProLicenseState.Trial, service.Current.State);
        // The first run is written eight days back, in the settings file and in the marker folder.
        var first = AppSettings.Load().License.FirstRunUtcTicks;
        // The range 7.9 to 8.1 days allows for the time the test takes.
        Assert.InRange(DateTime.UtcNow - new DateTime(first), TimeSpan.FromDays(7.9), TimeSpan.FromDays(8.1));
        Assert.Equal(first, LicenseFiles.Read(Folder).FirstRunUtcTicks);

        // A second start keeps the recorded start even when the settings lost it.
        File.Delete(AppSettings.FilePath);
        // With the settings file deleted, the first-run time is read from the marker folder and
        // written back to the settings.
        var again = new LicenseService(new AppSettings());
        Assert.Equal(first, AppSettings.Load().License.FirstRunUtcTicks);
        Assert.Equal(LicenseFeatures.Locked, again.Features);
    }

    [Fact]
    public async Task RefusingServerLeavesTheStoreUnchanged()
    {
        var service = new LicenseService(new AppSettings(), new PolarLicenseClient("org", null, _server.BaseUrl));
        // The refusing server rejects the activation; the error carries its detail and nothing is
        // stored.
        var (ok, error) = await service.ActivateAsync("UVP-1234-5678", "test device");
        Assert.False(ok);
        Assert.Contains(RefusingLicenseServer.Detail, error);
        Assert.Empty(LicenseStore.Load());

        // A fixed trial key is checked offline and refused (its hashes are placeholders).
        (ok, error) = await service.ActivateAsync("UVGT-AB12-C34", "test device");
        Assert.False(ok);
        Assert.NotNull(error);
        // Still one request: the fixed trial key never reached the server.
        Assert.Equal(1, _server.Requests);

        // Removal asks the server first; its refusal keeps the key.
        LicenseFileStore.Upsert(Folder, Row("UVP-A", LicenseTier.View, "granted"));
        service = new LicenseService(new AppSettings(), new PolarLicenseClient("org", null, _server.BaseUrl));
        Assert.Contains(RefusingLicenseServer.Detail, await service.RemoveAsync("UVP-A"));
        Assert.Single(LicenseStore.Load());
        Assert.True(service.Features.CanView);
    }

    [Fact]
    public async Task RemovalAfterTheServerReportsTheActivationMissing()
    {
        LicenseFileStore.Upsert(Folder, Row("UVP-A", LicenseTier.View, "granted"));
        var settings = new AppSettings();
        settings.License.Key = "UVP-A";
        // NotFoundHandler answers every request, so nothing is sent to this address.
        var service = new LicenseService(settings, new PolarLicenseClient("org", new NotFoundHandler(), "http://127.0.0.1:9"));

        // The first removal returns a message and keeps the row; only the second removes it,
        // clears the settings key and locks.
        Assert.NotNull(await service.RemoveAsync("UVP-A"));
        Assert.Single(LicenseStore.Load());
        Assert.Null(await service.RemoveAsync("UVP-A"));
        Assert.Empty(LicenseStore.Load());
        Assert.Null(AppSettings.Load().License.Key);
        Assert.Equal(LicenseFeatures.Locked, service.Features);
    }

    [Fact]
    public void StatusAfterTheTrialEndedAndBothWereBought()
    {
        var now = DateTimeOffset.UtcNow;
        LicenseFileStore.Upsert(Folder, Row("UVPT-C", LicenseTier.Trial, "granted", now.AddDays(-1), "act-t"));
        LicenseFileStore.Upsert(Folder, Row("UVP-A", LicenseTier.View, "granted"));
        LicenseFileStore.Upsert(Folder, Row("UVPE-B", LicenseTier.EditUpgrade, "granted", activation: "act-e"));
        var service = new LicenseService(new AppSettings());
        // The expired trial is reported as ended while the bought view and edit rows give the full
        // label.
        Assert.True(service.TrialExpired);
        Assert.True(service.PurchasedComplete);
        Assert.Equal("License active (view + edit)", service.StatusLabel(ja: false));
    }

    [Fact]
    public void RevalidateIfDueCallsTheServerOnlyWhenDue()
    {
        UvgLicenseRefresh.ClientFactory = () => new PolarLicenseClient("org", null, _server.BaseUrl);
        LicenseFileStore.Upsert(Folder, Row("UVP-A", LicenseTier.View, "granted"));
        // A row validated just now is not due: no request and no stamp file.
        UvgLicenseRefresh.RevalidateIfDue(Folder);
        Assert.Equal(0, _server.Requests);
        Assert.False(File.Exists(Path.Combine(Folder, UvgLicenseRefresh.StampFile)));

        // The same key and activation replace the earlier row; eight days old makes it due.
        var old = Row("UVP-A", LicenseTier.View, "granted") with { LastValidatedUtcTicks = DateTime.UtcNow.AddDays(-8).Ticks };
        LicenseFileStore.Upsert(Folder, old);
        UvgLicenseRefresh.RevalidateIfDue(Folder);
        Assert.Equal(1, _server.Requests);
        // The refusal leaves the row as it was.
        Assert.Equal(old.LastValidatedUtcTicks, Assert.Single(LicenseFiles.Read(Folder).Entries).LastValidatedUtcTicks);
    }

    [Fact]
    public void CommandLineReadsWhatTheWindowWrites()
    {
        // Upsert returns null on success.
        Assert.Null(LicenseStore.Upsert(new LicenseKeyEntry("UVP-A", "act-1", LicenseTier.View, "granted", 0, DateTime.UtcNow.Ticks, null)));
        Assert.Equal(Path.GetDirectoryName(AppSettings.FilePath), LicenseStore.Folder);
        Assert.Equal(new LicenseFeatures(true, false), CliEnvironment.DefaultLicense());
    }

    /// <summary>Answers every request as Polar does for an unknown activation (no network).</summary>
    private sealed class NotFoundHandler : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets 404 with the JSON error body, so the test needs no network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)
            {
                Content = new StringContent("{\"error\":\"ResourceNotFound\",\"detail\":\"Not found\"}"),
            });
    }
}
