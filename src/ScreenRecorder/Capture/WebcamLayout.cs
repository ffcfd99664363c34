using ScreenRecorder.Models;

namespace ScreenRecorder.Capture;

/// <summary>
/// Single home for where the webcam picture-in-picture lives in the output frame.
/// Positions are computed from the output frame itself rather than a fixed
/// pixel offset, so the camera keeps the same proportions at every resolution.
/// </summary>
public static class WebcamLayout
{
    /// <summary>Gap from the relevant edge, as a fraction of the frame width.</summary>
    private const double MarginFraction = 0.015;

    public static System.Drawing.Rectangle Compute(int frameWidth, int frameHeight,
        int cameraWidth, int cameraHeight, RecordingSettings settings)
    {
        if (cameraWidth <= 0 || cameraHeight <= 0)
            return System.Drawing.Rectangle.Empty;

        int width = Math.Max(16, (int)(frameWidth * settings.WebcamScale));
        int height = Math.Max(16, (int)(width * cameraHeight / (double)cameraWidth));

        int margin = Math.Max(4, (int)(frameWidth * MarginFraction));
        int x, y;
        switch (settings.WebcamPosition)
        {
            case WebcamPosition.TopLeft:
                (x, y) = (margin, margin);
                break;
            case WebcamPosition.TopRight:
                (x, y) = (frameWidth - width - margin, margin);
                break;
            case WebcamPosition.BottomLeft:
                (x, y) = (margin, frameHeight - height - margin);
                break;
            case WebcamPosition.BottomRight:
                (x, y) = (frameWidth - width - margin, frameHeight - height - margin);
                break;
            default: // Custom: placed at the chosen fraction of the frame
                (x, y) = ((int)Math.Round(frameWidth * settings.WebcamCustomX),
                    (int)Math.Round(frameHeight * settings.WebcamCustomY));
                break;
        }

        x = Math.Clamp(x, 0, Math.Max(0, frameWidth - width));
        y = Math.Clamp(y, 0, Math.Max(0, frameHeight - height));
        return new System.Drawing.Rectangle(x, y, width, height);
    }
}
