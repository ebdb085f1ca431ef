/*
 * The program's client for Polar's customer-portal licence-key API, which needs no sign-in and is
 * meant for desktop programs: POST {base}/v1/customer-portal/license-keys/activate, /validate and
 * /deactivate with the key, the organization id and (after activation) the activation id. Every
 * call gives a result record instead of throwing: Ok false with a message when the server refuses
 * (its "detail" text when it sends one), cannot be reached, or answers something unreadable.
 * egress is the HTTP handler the requests go through (null: the default one); baseUrl is chosen by
 * the caller (UvgLicenseIds.BaseUrl / PolarConfig.BaseUrl).
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneRel.Pro.Core;

/// <summary>Deactivation result: NotFound when the server has no such activation.</summary>
public sealed record PolarDeactivateResult(bool Ok, bool NotFound, string? Error);

public sealed class PolarLicenseClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private readonly string _organizationId;
    private readonly HttpClient _http;
    private readonly Uri _base;

    public PolarLicenseClient(string organizationId, HttpMessageHandler? egress = null, string? baseUrl = null)
    {
        _organizationId = organizationId;
        _http = egress is null ? new HttpClient() : new HttpClient(egress, disposeHandler: false);
        _http.Timeout = Timeout;
        _base = new Uri((baseUrl ?? UvgLicenseIds.BaseUrl).TrimEnd('/') + "/v1/customer-portal/license-keys/");
    }

    /// <summary>この PC をキーの登録先として有効化し、activation id を受け取る。</summary>
    public async Task<PolarActivateResult> ActivateAsync(string key, string deviceLabel)
    {
        var (status, body, error) = await PostAsync("activate", new JsonObject
        {
            ["key"] = key,
            ["organization_id"] = _organizationId,
            ["label"] = deviceLabel,
        }, default).ConfigureAwait(false);
        if (error is not null) return new PolarActivateResult(false, "", error);
        if (status == HttpStatusCode.OK && Text(body, "id") is { Length: > 0 } id)
            return new PolarActivateResult(true, id, "");
        return new PolarActivateResult(false, "", Refusal(status, body));
    }

    /// <summary>キー（と activation id）を確かめ、状態・期限・ベネフィット id を受け取る。</summary>
    public async Task<PolarValidateResult> ValidateAsync(string key, string? activationId, CancellationToken ct = default)
    {
        var request = new JsonObject { ["key"] = key, ["organization_id"] = _organizationId };
        if (!string.IsNullOrEmpty(activationId)) request["activation_id"] = activationId;
        var (status, body, error) = await PostAsync("validate", request, ct).ConfigureAwait(false);
        if (error is not null) return new PolarValidateResult(false, "", null, null, error);
        if (status != HttpStatusCode.OK || Text(body, "status") is not { Length: > 0 } state)
            return new PolarValidateResult(false, "", null, null, Refusal(status, body));
        DateTimeOffset? expires = Text(body, "expires_at") is { } at
            && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;
        return new PolarValidateResult(true, state, expires, Text(body, "benefit_id"), null,
            Text(body, "product_id"));
    }

    /// <summary>有効化を外す。外せたとき true。</summary>
    public async Task<bool> DeactivateAsync(string key, string activationId) =>
        (await DeactivateDetailedAsync(key, activationId).ConfigureAwait(false)).Ok;

    /// <summary>有効化を外し、サーバーに登録がなかった（NotFound）かも返す。</summary>
    public async Task<PolarDeactivateResult> DeactivateDetailedAsync(string key, string activationId)
    {
        var (status, body, error) = await PostAsync("deactivate", new JsonObject
        {
            ["key"] = key,
            ["organization_id"] = _organizationId,
            ["activation_id"] = activationId,
        }, default).ConfigureAwait(false);
        if (error is not null) return new PolarDeactivateResult(false, false, error);
        if (status is HttpStatusCode.NoContent or HttpStatusCode.OK) return new PolarDeactivateResult(true, false, null);
        return new PolarDeactivateResult(false, status == HttpStatusCode.NotFound, Refusal(status, body));
    }

    /// <summary>
    /// Posts the JSON and gives the status and the parsed reply (null when it is not JSON), or an
    /// error message when no reply came.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonNode? Body, string? Error)> PostAsync(
        string action, JsonObject request, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_base, action), request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? body;
            try { body = text.Length > 0 ? JsonNode.Parse(text) : null; }
            catch (JsonException) { body = null; }
            return (response.StatusCode, body, null);
        }
        catch (HttpRequestException ex)
        {
            return (default, null, LicenseText.T(
                $"ライセンスの窓口（{_base.Host}）につながりませんでした（{ex.Message}）",
                $"Could not reach the license server ({_base.Host}): {ex.Message}"));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (default, null, LicenseText.T(
                $"ライセンスの窓口（{_base.Host}）から時間内に返事がありませんでした",
                $"The license server ({_base.Host}) did not answer in time"));
        }
    }

    private static string? Text(JsonNode? body, string name) =>
        body is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The message for a refusal: the server's own detail text when it gives one.</summary>
    private static string Refusal(HttpStatusCode status, JsonNode? body)
    {
        var detail = Text(body, "detail");
        return status switch
        {
            HttpStatusCode.NotFound => LicenseText.T("キーが見つかりません", "License key not found")
                                       + (detail is null ? "" : $" ({detail})"),
            HttpStatusCode.Forbidden when detail is null => LicenseText.T(
                "このキーは使えません（有効化の台数の上限か、使えない状態です）",
                "This key cannot be used (activation limit reached, or not allowed)"),
            _ => detail ?? LicenseText.T($"ライセンスの窓口がエラーを返しました（HTTP {(int)status}）",
                $"The license server returned an error (HTTP {(int)status})"),
        };
    }
}
