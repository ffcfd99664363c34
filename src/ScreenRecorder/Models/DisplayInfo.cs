using System.Drawing;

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
