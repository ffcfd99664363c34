using System.Reflection;

namespace ScreenRecorder.Services;

/// <summary>
/// Facts about this build that the windows, the licence client and the update check share.
/// The maker's own details are not known to this build and stay empty; the windows hide
/// empty rows.
/// </summary>
public static class AppInfo
{
    public const string Name = "Recordangle";

    public const string Tagline = "Record an area of your screen with sound, microphone, webcam and cursor highlight.";

    public const string Publisher = "";
    public const string Copyright = "";
    public const string Website = "";
    public const string SupportEmail = "";
    public const string BuyUrl = "";

    /// <summary>The product code the licensing web app knows this program by.</summary>
    public const string ProductCode = "recordangle";

    /// <summary>"1.2.3", from the assembly's informational version without its build suffix.</summary>
    public static string Version { get; } =
        (typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? "0.0.0").Split('+')[0];

    /// <summary>When this build was made, as the project stamps it; null when it does not.</summary>
    public static DateTime? BuildDate { get; } =
        typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value is { } stamp
        && DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var when)
            ? when.ToLocalTime()
            : null;

    /// <summary>
    /// The licensing and update web app. It comes from SCREENRECORDER_API_URL, as the licence
    /// file's place comes from SCREENRECORDER_LICENSE_FILE; without it licensing and updates
    /// say they are not available.
    /// </summary>
    public static string UpdateUrl => Environment.GetEnvironmentVariable("SCREENRECORDER_API_URL")?.Trim() ?? "";

    public static string NoticesPath => Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    /// <summary>%AppData%\ScreenRecorder, beside license.dat.</summary>
    public static string SettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ScreenRecorder");
}
