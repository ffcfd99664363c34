using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// The local record of the saved license, encrypted at rest.
///
/// Two things force the encryption rather than make it optional:
///  1. the *last answer the server gave* and *when we asked* — without protection, those could be
///     edited by hand;
///  2. the license key, against casual copying between machines.
///
/// DPAPI, not a machine-derived pad: a hand-rolled key left beside the data is a cipher the customer
/// can compute.
/// </summary>
public sealed class LicenseStore
{
    public LicenseStore(string path) { FilePath = path; }

    public static LicenseStore ForThisApp()
    {
        var overridden = Environment.GetEnvironmentVariable("SCREENRECORDER_LICENSE_FILE");
        var path = overridden is { Length: > 0 }
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ScreenRecorder", "license.dat");
        return new LicenseStore(path);
    }

    public string FilePath { get; }

    /// <summary>Protected data cannot be read outside this user account — that *is* the encryption.</summary>
    private static readonly byte[] Entropy = "Recordangle.License.v1"u8.ToArray();

    public LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseRecord>(clear) is { Key.Length: > 0 } record
                ? record
                : null;
        }
        // Unreadable → no license → Free tier. Never refuse to start the app over this.
        catch (Exception) { return null; }
    }

    public void Save(LicenseRecord record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(record), Entropy,
                DataProtectionScope.CurrentUser);
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, FilePath, overwrite: true);
        }
        // A full disk or read-only folder must never crash the app — losing the licence state is recoverable
        // (the next launch re-verifies), but an uncaught exception here tears the whole process down.
        catch (Exception) { }
    }

    public void Delete()
    {
        try { File.Delete(FilePath); } catch (Exception) { }
    }
}

/// <summary>
/// Everything saved about this PC's license. Mirrors the slice of a seat the app needs and nothing more.
/// </summary>
public sealed record LicenseRecord
{
    /// <summary>The license key, with whitespace removed.</summary>
    public string Key { get; init; } = "";

    /// <summary>Last status the server reported: "valid", "expired", "invalid", …</summary>
    public string LastStatus { get; init; } = "";

    /// <summary>When the saved status last changed.</summary>
    public DateTime? LastStatusAt { get; init; }

    /// <summary>When the key was last checked against the server.</summary>
    public DateTime? LastCheckedAt { get; init; }

    /// <summary>yyyy-mm-dd from the server; "" = lifetime.</summary>
    public string Expiry { get; init; } = "";

    public string LicenseType { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public int ActiveDevices { get; init; }
    public int MaxDevices { get; init; }

    /// <summary>This PC's identifier at last verification.</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>
    /// Consecutive rejections from the server. A single rejection may be a transient server fault,
    /// so it alone does not mark the licence invalid.
    /// </summary>
    public int RejectCount { get; init; }

    public bool IsExpiredOn(DateTime today) =>
        DateTime.TryParse(Expiry, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var end) && end.Date < today.Date;
}
