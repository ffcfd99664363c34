/*
 * Wraps a webcam capture object as a frame source. Size, status counters, frame copies and
 * disposal are forwarded straight to it. Start is the one member with its own logic: it starts the
 * camera, then turns any error the camera reports into an exception.
 */
using System.Drawing; 
 
namespace ScreenRecorder.Capture; 
 
/// <summary>
/// Adapter that exposes a webcam source as an <see cref="IFrameSource"/>.
/// </summary>
public sealed class WebcamFrameSource : IFrameSource 
{
    private readonly WebcamSource _capture;
 
    public WebcamFrameSource(WebcamSource camera) => _capture = camera; 
 
    public int Width => _capture.Width; 

    public int Height => _capture.Height; 

    public Point SurfaceOrigin => Point.Empty; 
 
    public string Description => "Webcam: " + _capture.DeviceName; 
 
    public bool HasFrame => _capture.HasFrame; 
    public string? Error => _capture.Error; 
	 public long FramesReceived => _capture.FramesReceived; 
	 public string? ReaderStoppedReason => _capture.ReaderStoppedReason; 
    public void Start() 
    { 
        _capture.Start(); 
        // Start's outcome is read back from Error afterwards, so a failed start reaches the caller
        // as an exception.
        if (_capture.Error != null) throw new InvalidOperationException("The webcam could not be started. " + _capture.Error); 
    } 

    public bool TryCopyLatest(FrameBuffer destination) => _capture.TryCopyLatest(destination); 
 
     public void Dispose() => _capture.Dispose(); 
 }
