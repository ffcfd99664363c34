using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenRecorder.Models;

namespace ScreenRecorder.Services;

/// <summary>
/// Keeps the settings between runs as JSON in AppInfo.SettingsFolder. A missing, damaged or
/// unreadable file gives the defaults, and a failed save is dropped: settings are never a
/// reason for the recorder not to start.
/// </summary>
public static class SettingsStore
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath => Path.Combine(AppInfo.SettingsFolder, "settings.json");

    public static RecordingSettings Load(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<RecordingSettings>(File.ReadAllText(path), Options) ?? new RecordingSettings();
        }
        catch (Exception)
        {
            // Damaged or unreadable: start from the defaults.
        }

        return new RecordingSettings();
    }

    public static void Save(RecordingSettings settings, string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // Written beside and moved over, so a crash mid-write leaves the old file whole.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            // A full disk or a read-only folder loses this save, not the recording.
        }
    }
}
