using System.Globalization;
using ScreenRecorder.Models;

namespace ScreenRecorder.Services;

/// <summary>
/// Names recordings "Recording 2026-12-10.mp4", then "Recording 2026-12-10 (2).mp4" and so on.
/// The window's preview and the engine use the same rule, so the name shown is the name
/// written, and an existing file is never overwritten.
/// </summary>
public static class OutputPathBuilder
{
    /// <summary>The file name the next recording gets.</summary>
    public static string Preview(RecordingSettings settings) => Path.GetFileName(Next(settings.OutputFolder));

    /// <summary>The full path for a recording that starts now, with its folder created.</summary>
    public static string Build(RecordingSettings settings)
    {
        Directory.CreateDirectory(settings.OutputFolder);
        return Next(settings.OutputFolder);
    }

    static string Next(string folder)
    {
        string stem = "Recording " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        for (int n = 1; ; n++)
        {
            string path = Path.Combine(folder, n == 1 ? stem + ".mp4" : $"{stem} ({n}).mp4");
            if (!File.Exists(path)) return path;
        }
    }
}
