using System.Drawing;
using System.Runtime.InteropServices;
using ScreenRecorder.Native;

namespace ScreenRecorder.Models;

/// <summary>
/// One monitor, in physical screen pixels.
/// </summary>
public sealed class DisplayInfo
{
    public Rectangle Bounds { get; init; }

    /// <summary>The bounds less the taskbar and docked bars.</summary>
    public Rectangle WorkArea { get; init; }

    /// <summary>The HMONITOR.</summary>
    public nint Handle { get; init; }

    /// <summary>Windows' name for it, such as \\.\DISPLAY1; stable while the monitor stays plugged in.</summary>
    public string DeviceName { get; init; } = "";

    /// <summary>What a person calls it: "Display 1".</summary>
    public string ShortName { get; init; } = "";

    public override string ToString() => $"{ShortName} · {Bounds.Width} × {Bounds.Height}";

    /// <summary>
    /// Every monitor now attached, the primary first (callers take the first as the default, and
    /// the primary is the one a person means by "the screen"), then in display-number order. ShortName takes the number at the end of
    /// \\.\DISPLAYn, which is the number Windows' display settings and "Identify" mostly show, so
    /// "Display 2" here is the screen a person knows as 2, and it stays the same when the
    /// primary changes.
    /// </summary>
    public static List<DisplayInfo> All()
    {
        var displays = new List<(DisplayInfo display, bool primary, int number)>();
        NativeMethods.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref NativeMethods.RECT _, nint _) =>
        {
            var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return true;

            string device = info.szDevice ?? "";
            int digits = device.Length;
            while (digits > 0 && char.IsAsciiDigit(device[digits - 1])) digits--;
            int number = int.TryParse(device[digits..], out var n) ? n : displays.Count + 1;
            displays.Add((new DisplayInfo
            {
                Bounds = ToRectangle(info.rcMonitor),
                WorkArea = ToRectangle(info.rcWork),
                Handle = monitor,
                DeviceName = device,
                ShortName = $"Display {number}",
            }, (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0, number));
            return true;
        }, 0);

        return displays.OrderByDescending(d => d.primary).ThenBy(d => d.number).Select(d => d.display).ToList();
    }

    /// <summary>The rectangle around every monitor, in physical pixels; its corner can be negative.</summary>
    public static Rectangle VirtualScreenBounds() => new(
        NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));

    static Rectangle ToRectangle(NativeMethods.RECT r) => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>
    /// The display holding most of the region, else the first one. Never null while the list has
    /// a display, so a region half off-screen still belongs somewhere.
    /// </summary>
    public static DisplayInfo ForRegion(Rectangle region, List<DisplayInfo> displays)
    {
        DisplayInfo best = displays[0];
        long bestArea = 0;

        foreach (var display in displays)
        {
            var overlap = Rectangle.Intersect(display.Bounds, region);
            long area = (long)overlap.Width * overlap.Height;
            if (area > bestArea)
            {
                best = display;
                bestArea = area;
            }
        }

        return best;
    }
}
