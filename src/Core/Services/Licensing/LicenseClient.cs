/*
 * Sends a license key and this device's identity as a JSON POST to the configured endpoint and
 * reads the reply into a LicenseAnswer. Verify and activate differ only in the action name and the
 * reason sent. One shared HttpClient has no timeout of its own, so each call is capped at
 * RequestTimeout through a linked token. A missing configuration, a non-success status, HTTP
 * errors, the timeout and unparseable JSON all yield null, while the caller's own cancellation is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// Verifies and activates a license key against the licensing web app,
/// which hands back the binding, status and expiry as JSON.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Applied per request in PostAsync, because the shared client is built with an infinite
    /// timeout.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Created once when the type is initialised and shared by every instance.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private readonly string _apiUrl;
    private readonly string _productCode;

    public LicenseClient(string apiUrl, string productCode)
    {
        // Trimmed once here, so IsConfigured and PostAsync both see the same values.
        _apiUrl = apiUrl.Trim();
        _productCode = productCode.Trim();
    }

    /// <summary>The client for the build that is running.</summary>
    public static LicenseClient ForThisApp() =>
        new(AppInfo.UpdateUrl, AppInfo.ProductCode);

    /// <summary>
    /// Whether the build names a product and an absolute http(s) endpoint.
    /// </summary>
    public bool IsConfigured =>
        _productCode.Length > 0 &&
        Uri.TryCreate(_apiUrl, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Sends reason "startup", while ActivateAsync sends "activate"; both return null when
    /// IsConfigured is false.
    /// </summary>
    public Task<LicenseAnswer?> VerifyAsync(
        string key, DeviceIdentity device, string previousDeviceId,
        CancellationToken cancel = default) =>
        PostAsync("verify_license", key, device, previousDeviceId, LicenseReason.Startup, cancel);

    public Task<LicenseAnswer?> ActivateAsync(
        string key, DeviceIdentity device, string previousDeviceId,
        CancellationToken cancel = default) =>
        PostAsync("activate_license", key, device, previousDeviceId, LicenseReason.Activate, cancel);

    /// <summary>
    /// The body the endpoint expects.
    /// </summary>
    public Dictionary<string, string> BuildBody(
        string action, string key, DeviceIdentity device,
        string previousDeviceId, LicenseReason reason)
    {
        // Keys are sent verbatim as the wire names, so renaming one changes what the endpoint
        // receives. The language value is a two-letter code such as "en".
        var body = new Dictionary<string, string>
        {
            ["action"] = action,
            ["LicenseKey"] = key,
            ["product_code"] = _productCode,
            ["device_id"] = device.DeviceId,
            ["device_name"] = device.DeviceName,
            ["hw_board"] = device.BoardHash,
            ["hw_model"] = device.ModelHash,
            ["hw_install"] = device.InstallHash,
            ["app_version"] = AppInfo.Version,
            ["os"] = device.WindowsVersion,
            ["language"] = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            ["reason"] = reason == LicenseReason.Startup ? "startup" : "activate",
        };

        // Only sent when there really is an old id to move from.
        if (previousDeviceId.Length > 0 && previousDeviceId != device.DeviceId)
            body["previous_device_id"] = previousDeviceId;

        return body;
    }

    private async Task<LicenseAnswer?> PostAsync(
        string action, string key, DeviceIdentity device,
        string previousDeviceId, LicenseReason reason,
        CancellationToken cancel)
    {
        // Returns before any network call when the product code is empty or the URL is not
        // absolute http(s).
        if (!IsConfigured) return null;

        // Linked so that either the caller's token or the 12-second cap cancels the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(RequestTimeout);

        try
        {
            var body = BuildBody(action, key, device, previousDeviceId, reason);
            using var content = new StringContent(
                JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            using var response = await Http
                .PostAsync(_apiUrl, content, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // Uses the same token, so a slow body counts against the same 12-second budget.
            var text = await response.Content.ReadAsStringAsync(timeout.Token)
                                     .ConfigureAwait(false);
            // Parse throws JsonException on malformed text or a root that is not an object, and
            // the second catch turns that into null.
            return LicenseAnswer.Parse(text);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Rethrown only when the caller asked to cancel, so callers can tell their own
            // cancellation from a failed check.
            throw;
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or HttpRequestException or JsonException)
        {
            // Reached by the timeout firing while the caller's token is still live, by HTTP
            // failures and by bad JSON.
            return null;
        }
    }

    private static HttpClient CreateClient()
    {
        // No whole-lifetime timeout: PostAsync caps each check at RequestTimeout.
        var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // Every request carries the app version in its User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Ixralix/" + AppInfo.Version);
        return http;
    }
}

/// <summary>
/// What an activation reported back.
/// </summary>
public sealed record ActivationResult(
    ActivationOutcome Outcome, string Message, IReadOnlyList<LicensedDevice> Devices)
{
    /// <summary>Whether the outcome is an activation.</summary>
    public bool Succeeded => Outcome == ActivationOutcome.Activated;
}
