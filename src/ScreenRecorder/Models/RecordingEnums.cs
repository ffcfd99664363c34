namespace ScreenRecorder.Models;

/// <summary>What a recording records: a screen area, or a webcam on its own.</summary>
public enum RecordingSource { Screen, Webcam }

/// <summary>The output size: the captured size, or fitted within 1920x1080 or 1280x720.</summary>
public enum VideoResolution { Native, P1080, P720 }

/// <summary>Which H.264 encoder ffmpeg uses; Auto takes the first hardware one that works.</summary>
public enum EncoderChoice { Auto, Nvenc, QuickSync, Amf, Software }

/// <summary>Where the webcam overlay sits; Custom uses WebcamCustomX/Y.</summary>
public enum WebcamPosition { TopLeft, TopRight, BottomLeft, BottomRight, Custom }

/// <summary>How the cursor highlight is drawn: an outline ring or a filled disc.</summary>
public enum CursorHighlightStyle { Ring, Filled }

/// <summary>How much of the screen a recording captures.</summary>
public enum CaptureMode { FullScreen, Region, Window }
