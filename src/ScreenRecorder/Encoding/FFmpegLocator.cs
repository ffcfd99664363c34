namespace ScreenRecorder.Encoding;

/// <summary>
/// ffmpeg.exe ships beside the app rather than being looked up on PATH, so the build that
/// was tested is the build that encodes.
/// </summary>
public static class FFmpegLocator
{
    public static string ExpectedPath => Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");

    /// <summary>The path of ffmpeg.exe, or null when it is not there.</summary>
    public static string? Find() => File.Exists(ExpectedPath) ? ExpectedPath : null;
}
