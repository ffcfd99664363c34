using System.Drawing;

namespace ScreenRecorder.Models;

/// <summary>
/// What one recording captures: a monitor, an area of one, or a window. Region and
/// SurfaceOrigin are in screen pixels; SurfaceOrigin is where the captured surface's top-left
/// corner sits on the screen, so the area can be cropped out of it.
/// </summary>
public sealed class CaptureTarget
{
    public CaptureMode Mode { get; init; }
    public nint MonitorHandle { get; init; }
    public nint WindowHandle { get; init; }
    public string DisplayName { get; init; } = "";
    public Rectangle Region { get; init; }
    public Point SurfaceOrigin { get; init; }
}
