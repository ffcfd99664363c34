using ScreenRecorder.Common;
using ScreenRecorder.Models;

namespace ScreenRecorder.ViewModels;

/// <summary>
/// One item of the resolution picker. The free plan shows the Pro sizes locked rather than
/// hiding them, so a person sees what Pro adds.
/// </summary>
public sealed class ResolutionChoice(VideoResolution value, string label) : ObservableObject
{
    bool _isLocked;

    public VideoResolution Value { get; } = value;
    public string Label { get; } = label;

    public bool IsLocked { get => _isLocked; set => Set(ref _isLocked, value); }

    public override string ToString() => Label;
}
