using System.Drawing;

namespace ScreenRecorder.Capture;

/// <summary>
/// Anything the engine records pictures from: the screen through WGC or GDI, or a webcam.
/// Frames are BGRA; SurfaceOrigin is where the frame's top-left corner sits on the screen.
/// </summary>
public interface IFrameSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    Point SurfaceOrigin { get; }
    string Description { get; }

    /// <summary>True once a first frame has arrived.</summary>
    bool HasFrame { get; }

    void Start();

    /// <summary>Hands over the newest frame not yet taken; false when none is new.</summary>
    bool TryCopyLatest(FrameBuffer destination);
}
