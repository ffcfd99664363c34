using System.Runtime.InteropServices;
using System.Text;
using ScreenRecorder.Models;
using ScreenRecorder.Services.Licensing;

namespace ScreenRecorder.Services;

/// <summary>
/// The text a person pastes into a message to support: enough to tell which build, which
/// Windows and which hardware without asking back and forth.
/// </summary>
public static class Diagnostics
{
    public static string Build(List<DisplayInfo> displays, string encoder, List<string> encoders, string updates, string plan)
    {
        var text = new StringBuilder();
        string built = AppInfo.BuildDate is { } when ? $" (built {when:yyyy-MM-dd HH:mm})" : "";

        text.AppendLine($"{AppInfo.Name} {AppInfo.Version}{built}, {RuntimeInformation.ProcessArchitecture}");
        text.AppendLine($"Windows: {DeviceIdentity.DescribeWindows()}");
        text.AppendLine($".NET: {RuntimeInformation.FrameworkDescription}");

        text.AppendLine($"Displays: {displays.Count}");
        foreach (var d in displays)
            text.AppendLine($"  {d.ShortName} ({d.DeviceName}): {d.Bounds.Width} × {d.Bounds.Height} at {d.Bounds.X}, {d.Bounds.Y}; work area {d.WorkArea.Width} × {d.WorkArea.Height}");

        text.AppendLine($"Encoder: {encoder} (available: {string.Join(", ", encoders)})");
        text.AppendLine($"Updates: {updates}");
        text.AppendLine($"Plan: {plan}");
        return text.ToString();
    }
}
