using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenRecorder.Services;

/// <summary>A newer version the update server offers, with the checksum its installer must match.</summary>
public sealed record UpdateInfo(string Version, string DownloadUrl, string Sha256, string Notes);

/// <summary>
/// Asks the licensing web app whether a newer version exists, downloads its installer and starts it.
/// The check posts JSON as LicenseClient does; an installer whose SHA-256 differs from the one the
/// server published is deleted, never run.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = CreateClient();

    private readonly string _apiUrl;
    private readonly string _productCode;

    public UpdateService(string apiUrl, string productCode, string currentVersion)
    {
        _apiUrl = apiUrl.Trim();
        _productCode = productCode.Trim();
        CurrentVersion = currentVersion;
    }

    /// <summary>The service for the build that is running.</summary>
    public static UpdateService ForThisApp() => new(AppInfo.UpdateUrl, AppInfo.ProductCode, AppInfo.Version);

    public string CurrentVersion { get; }

    /// <summary>Whether the build names a product and an absolute http(s) endpoint, as LicenseClient asks.</summary>
    public bool IsConfigured =>
        _productCode.Length > 0 &&
        Uri.TryCreate(_apiUrl, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// The newer version on offer, or null when this one is current. A request that fails throws
    /// (HttpRequestException with a sentence for the user): not knowing is not "up to date".
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken cancel = default)
    {
        if (!IsConfigured) throw new InvalidOperationException("Update checks are not available in this copy of " + AppInfo.Name + ".");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(Licensing.LicenseClient.RequestTimeout);
        int status;
        string text;
        try
        {
            var body = new Dictionary<string, string>
            {
                ["action"] = "check_update",
                ["product_code"] = _productCode,
                ["app_version"] = CurrentVersion,
            };
            using var content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(_apiUrl, content, timeout.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false) : "";
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new HttpRequestException("The update server did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestException("Could not reach the update server. Check your internet connection.", ex);
        }
        if (status is < 200 or > 299)
            throw new HttpRequestException($"The update server answered with error {status}.");

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            string Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

            if (!Version.TryParse(Text("version"), out var offered) || !Version.TryParse(CurrentVersion, out var current))
                throw new JsonException("no version");
            if (Full(offered) <= Full(current)) return null;

            var sha = Text("sha256").ToLowerInvariant();
            if (!Uri.TryCreate(Text("download_url"), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https")
                || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                throw new JsonException("no download");
            return new UpdateInfo(Text("version"), url.AbsoluteUri, sha, Text("notes"));
        }
        catch (JsonException ex)
        {
            throw new HttpRequestException("The update server sent an answer this version cannot read.", ex);
        }
    }

    /// <summary>
    /// Downloads the installer to a temporary file, reporting the fraction done (0 to 1) when the
    /// size is known, and returns its path once its SHA-256 matches. A failed, cancelled or
    /// mismatching download leaves no file behind.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var name = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), $"{AppInfo.Name}-{update.Version}-{(name.Length > 0 ? name : "setup.exe")}");
        try
        {
            using var response = await Http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The download failed: the server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

            var total = response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }

            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded installer is not the one the update server published, so it was deleted. Try again later.");
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Starts the downloaded installer; it replaces this program, so the caller closes the app next.</summary>
    public static void StartInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>"1.2" and "1.2.0" are the same version; System.Version alone ranks the first lower.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static HttpClient CreateClient()
    {
        // No whole-lifetime timeout: the check caps itself, and a large download may take minutes.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.Name + "/" + AppInfo.Version);
        return http;
    }
}
