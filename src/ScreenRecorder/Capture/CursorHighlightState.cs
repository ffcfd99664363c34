using System.Runtime.InteropServices;
using ScreenRecorder.Models;
using ScreenRecorder.Native;

namespace ScreenRecorder.Capture;

/// <summary>
/// One frozen reading of the cursor-highlight preference plus the mouse position
/// it should be drawn at.
/// </summary>
public readonly record struct CursorHighlightState(bool Visible, int ScreenX, int ScreenY,
    int Diameter, double Opacity, CursorHighlightStyle Style,
    byte Blue, byte Green, byte Red)
{
    private const int CursorShowing = 1;

    /// <summary>
    /// Its Visible is false, so Draw does nothing for it.
    /// </summary>
    public static readonly CursorHighlightState None = default;

    /// <summary>
    /// Read the current cursor position and the user's highlight settings. Returns
    /// <see cref="None"/> when the effect is off, when the cursor cannot be read,
    /// or when Windows reports the cursor as hidden.
    /// </summary>
    public static CursorHighlightState Read(RecordingSettings settings)
    {
        if (!settings.CursorHighlightEnabled)
            return None;

        // GetCursorInfo requires cbSize to be set before the call, or it fails.
        var cursorInfo = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref cursorInfo))
            return None;
        if ((cursorInfo.flags & CursorShowing) == 0)
            return None;

        var (b, g, r) = ParseColor(settings.CursorHighlightColor);
        return new CursorHighlightState(
            Visible: true,
            ScreenX: cursorInfo.ptScreenPos.X,
            ScreenY: cursorInfo.ptScreenPos.Y,
            Diameter: settings.CursorHighlightSize,
            Opacity: settings.CursorHighlightOpacity,
            Style: settings.CursorHighlightStyle,
            Blue: b, Green: g, Red: r);
    }

    /// <summary>Parse <c>#RRGGBB</c> into BGR bytes; falls back to yellow on anything unreadable.</summary>
    public static (byte B, byte G, byte R) ParseColor(string? hex)
    {
        // The result is returned in B, G, R order to match the BGRA canvas.
        if (TryParse(hex, out var colour) || TryParse("#FFD43B", out colour))
            return (colour.B, colour.G, colour.R);

        return (0x3B, 0xD4, 0xFF);
    }

    private static bool TryParse(string? hex, out System.Drawing.Color colour)
    {
        colour = System.Drawing.Color.Empty;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        var trimmed = hex.Trim().TrimStart('#');
        // Only exactly six hex digits are accepted, so three-digit shorthand and eight-digit ARGB
        // fall back to yellow.
        if (trimmed.Length != 6 || !int.TryParse(trimmed, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return false;

        colour = System.Drawing.Color.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        return true;
    }

    /// <summary>
    /// Draw the highlight into a BGRA canvas at a position already expressed in
    /// canvas pixels. <paramref name="canvasX"/>/<paramref name="canvasY"/> is
    /// the cursor's hotspot location on the canvas; <paramref name="scale"/>
    /// scales the configured diameter to the canvas.
    /// </summary>
    public void Draw(FrameBuffer canvas, double canvasX, double canvasY, double scale)
    {
        if (!Visible) return;

        var radius = Diameter / 2.0 * scale;
        if (Style == CursorHighlightStyle.Ring)
        {
            // Ring width is 22% of the radius but never under 2 px. Diameter 40 at scale 1.5 gives
            // radius 30, width 6.6 and inner radius 23.4. Opacity is raised 1.6x and capped at 1,
            // so 0.5 becomes 0.8, keeping the thinner ring as visible as a fill.
            var ringWidth = Math.Max(2.0, radius * 0.22);
            ImageOps.BlendCircle(canvas, canvasX, canvasY, radius, radius - ringWidth,
                Blue, Green, Red, Math.Min(1.0, Opacity * 1.6));
        }
        else
        {
            ImageOps.BlendCircle(canvas, canvasX, canvasY, radius, 0, Blue, Green, Red, Opacity);
        }
    }
}
