namespace ScreenRecorder.Models;

/// <summary>An audio endpoint as the device lists show it; IsDefault marks Windows' default one.</summary>
public sealed record AudioDeviceInfo(string Id, string Name)
{
    public bool IsDefault { get; init; }

    public override string ToString() => IsDefault ? Name + " (default)" : Name;
}
