namespace ScreenRecorder.Models;

/// <summary>
/// The Pro choices the free plan set aside, so they come back as they were once Pro is active.
/// </summary>
public sealed record ProPreferences(VideoResolution Resolution, bool CursorHighlightEnabled, bool HighlightClicks, RecordingSource Source);
