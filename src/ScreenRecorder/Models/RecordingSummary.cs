namespace ScreenRecorder.Models;

/// <summary>What a finished recording wrote, for the summary window.</summary>
public sealed record RecordingSummary(
    string FilePath, TimeSpan Duration, long FileSizeBytes, int Width, int Height, IReadOnlyList<string> Warnings);
