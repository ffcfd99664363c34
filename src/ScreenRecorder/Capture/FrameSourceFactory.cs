/*
 * Picks a frame source for a capture target and starts it. The Windows.Graphics.Capture source is
 * used when the OS reports support and creation succeeds; otherwise the timer-driven GDI source is
 * used. fallbackReason is set to a user-facing message exactly when the GDI path is taken.
 */
using System.Drawing;
using ScreenRecorder.Models;
using ScreenRecorder.Native;

namespace ScreenRecorder.Capture;

public static class FrameSourceFactory
{
    /// <summary>
    /// Prefers Windows.Graphics.Capture and falls back to the GDI BitBlt loop
    /// when it is not supported or cannot be started for the target.
    /// </summary>
    public static IFrameSource Create(CaptureTarget target, int frameRate, bool showCursor, out string? fallbackReason)
    {
        fallbackReason = null;

        if (WgcFrameSource.IsSupported)
        {
            try
            {
                // An exception from item creation or from Start lands in the catch below, and its
                // message is put into the fallback text.
                return CreateWgc(target, showCursor);
            }
            catch (Exception ex)
            {
                fallbackReason = $"Hardware capture was unavailable for this target ({ex.Message.Trim()}); using the compatibility capture path.";
            }
        }
        else
        {
            fallbackReason = "This version of Windows does not support hardware screen capture; using the compatibility capture path.";
        }

        return CreateGdi(target, frameRate, showCursor);
    }

    private static IFrameSource CreateWgc(CaptureTarget target, bool showCursor)
    {
        if (target.Mode == CaptureMode.Window)
        {
            var window = new WindowInfo { Handle = target.WindowHandle, Title = target.DisplayName, ProcessName = "" };
            // For windows the origin callback re-reads the window bounds on each call, so the
            // reported origin follows the window as it moves.
            var source = new WgcFrameSource(WinRtCaptureInterop.CreateItemForWindow(target.WindowHandle),
                () => window.GetBounds().Location, showCursor, $"Window: {target.DisplayName}");
            source.Start();
            return source;
        }

        var item = WinRtCaptureInterop.CreateItemForMonitor(target.MonitorHandle);
        // Region and display both create a capture item for the monitor; the origin is read once
        // here, so the closure returns a fixed point.
        var origin = target.SurfaceOrigin;
        var description = target.Mode == CaptureMode.Region
            ? $"Region {target.Region.Width}x{target.Region.Height} on {target.DisplayName}"
            : $"Display: {target.DisplayName}";
        var display = new WgcFrameSource(item, () => origin, showCursor, description);
        display.Start();
        return display;
    }

    private static IFrameSource CreateGdi(CaptureTarget target, int frameRate, bool showCursor)
    {
        // The GDI source calls this provider on every tick. Window bounds are re-queried each
        // time, a region stays fixed, and a display pairs its origin with the monitor size.
        Func<Rectangle> provider = target.Mode switch
        {
            CaptureMode.Window => () =>
            {
                var bounds = new WindowInfo { Handle = target.WindowHandle, Title = "", ProcessName = "" }.GetBounds();
                // An empty rectangle becomes 1x1 at (0,0), so the source keeps capturing instead
                // of skipping every tick.
                return bounds.IsEmpty ? new Rectangle(0, 0, 1, 1) : bounds;
            },
            CaptureMode.Region => () => target.Region,
            _ => () => new Rectangle(target.SurfaceOrigin, GetMonitorSize(target))
        };

        var description = target.Mode switch
        {
            CaptureMode.Window => $"Window (compatibility): {target.DisplayName}",
            CaptureMode.Region => $"Region (compatibility) {target.Region.Width}x{target.Region.Height}",
            _ => $"Display (compatibility): {target.DisplayName}"
        };
        var source = new GdiFrameSource(provider, frameRate, showCursor, description);
        source.Start();
        return source;
    }

    private static Size GetMonitorSize(CaptureTarget target)
    {
        // If no display matches the monitor handle, the size of the whole virtual screen is used
        // instead.
        var display = DisplayInfo.All().FirstOrDefault(d => d.Handle == target.MonitorHandle);
        return display?.Bounds.Size ?? DisplayInfo.VirtualScreenBounds().Size;
    }
}
