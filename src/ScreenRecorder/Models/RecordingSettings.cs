using System.Drawing;
using System.Text.Json.Serialization;
using ScreenRecorder.Common;

namespace ScreenRecorder.Models;

/// <summary>
/// Everything the user chooses about a recording. One instance is shared by the main window,
/// the settings window and the engine; SettingsStore saves it as JSON. Every property raises
/// PropertyChanged, which the view model's guards and summaries listen to.
/// </summary>
public sealed class RecordingSettings : ObservableObject
{
    RecordingSource _source = RecordingSource.Screen;
    Rectangle _region = Rectangle.Empty;
    CaptureMode _captureMode = CaptureMode.FullScreen;
    VideoResolution _resolution = VideoResolution.P720;
    int _frameRate = 30;
    EncoderChoice _encoder = EncoderChoice.Auto;
    int _videoBitrateKbps = 8000;
    int _audioBitrateKbps = 192;
    bool _recordSystemAudio = true;
    bool _recordMicrophone;
    string? _systemAudioDeviceId;
    string? _microphoneDeviceId;
    double _systemVolume = 1.0;
    double _microphoneVolume = 1.0;
    bool _showCursor = true;
    bool _cursorHighlightEnabled;
    string _cursorHighlightColor = "#FFD43B";
    int _cursorHighlightSize = 48;
    double _cursorHighlightOpacity = 0.35;
    CursorHighlightStyle _cursorHighlightStyle = CursorHighlightStyle.Ring;
    bool _highlightClicks;
    bool _webcamEnabled;
    string? _webcamDeviceName;
    WebcamPosition _webcamPosition = WebcamPosition.BottomRight;
    double _webcamScale = 0.2;
    double _webcamCustomX = 0.75;
    double _webcamCustomY = 0.7;
    bool _webcamMirror;
    string _webcamOnlySize = "";
    string _outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ScreenRecorder");
    bool _minimizeOnRecord = true;
    bool _showFloatingIndicator = true;
    bool _showGuideOnStart = true;
    HotkeyGesture _startStopHotkey = new(HotkeyGesture.Control | HotkeyGesture.Shift, 0x52);   // Ctrl+Shift+R
    HotkeyGesture _pauseResumeHotkey = new(HotkeyGesture.Control | HotkeyGesture.Shift, 0x50); // Ctrl+Shift+P
    HotkeyGesture _selectAreaHotkey = new(HotkeyGesture.Control | HotkeyGesture.Shift, 0x41);  // Ctrl+Shift+A
    ProPreferences? _proStash;
    DateTime? _lastUpdateCheck;

    public RecordingSource Source { get => _source; set => Set(ref _source, value); }

    /// <summary>The chosen area in screen pixels. Kept for this session only: monitors move between runs.</summary>
    [JsonIgnore]
    public Rectangle Region { get => _region; set { if (Set(ref _region, value)) OnPropertyChanged(nameof(HasRegion)); } }

    [JsonIgnore]
    public bool HasRegion => _region.Width > 0 && _region.Height > 0;

    public CaptureMode CaptureMode { get => _captureMode; set => Set(ref _captureMode, value); }

    public VideoResolution Resolution { get => _resolution; set => Set(ref _resolution, value); }
    public int FrameRate { get => _frameRate; set => Set(ref _frameRate, value); }
    public EncoderChoice Encoder { get => _encoder; set => Set(ref _encoder, value); }
    public int VideoBitrateKbps { get => _videoBitrateKbps; set => Set(ref _videoBitrateKbps, value); }
    public int AudioBitrateKbps { get => _audioBitrateKbps; set => Set(ref _audioBitrateKbps, value); }

    public bool RecordSystemAudio { get => _recordSystemAudio; set => Set(ref _recordSystemAudio, value); }
    public bool RecordMicrophone { get => _recordMicrophone; set => Set(ref _recordMicrophone, value); }
    public string? SystemAudioDeviceId { get => _systemAudioDeviceId; set => Set(ref _systemAudioDeviceId, value); }
    public string? MicrophoneDeviceId { get => _microphoneDeviceId; set => Set(ref _microphoneDeviceId, value); }
    public double SystemVolume { get => _systemVolume; set => Set(ref _systemVolume, value); }
    public double MicrophoneVolume { get => _microphoneVolume; set => Set(ref _microphoneVolume, value); }

    public bool ShowCursor { get => _showCursor; set => Set(ref _showCursor, value); }
    public bool CursorHighlightEnabled { get => _cursorHighlightEnabled; set => Set(ref _cursorHighlightEnabled, value); }

    /// <summary>"#RRGGBB".</summary>
    public string CursorHighlightColor { get => _cursorHighlightColor; set => Set(ref _cursorHighlightColor, value); }

    /// <summary>Diameter in pixels.</summary>
    public int CursorHighlightSize { get => _cursorHighlightSize; set => Set(ref _cursorHighlightSize, value); }

    /// <summary>0 to 1.</summary>
    public double CursorHighlightOpacity { get => _cursorHighlightOpacity; set => Set(ref _cursorHighlightOpacity, value); }

    public CursorHighlightStyle CursorHighlightStyle { get => _cursorHighlightStyle; set => Set(ref _cursorHighlightStyle, value); }
    public bool HighlightClicks { get => _highlightClicks; set => Set(ref _highlightClicks, value); }

    public bool WebcamEnabled { get => _webcamEnabled; set => Set(ref _webcamEnabled, value); }
    public string? WebcamDeviceName { get => _webcamDeviceName; set => Set(ref _webcamDeviceName, value); }
    public WebcamPosition WebcamPosition { get => _webcamPosition; set => Set(ref _webcamPosition, value); }

    /// <summary>The overlay's width as a fraction of the frame's width.</summary>
    public double WebcamScale { get => _webcamScale; set => Set(ref _webcamScale, value); }

    /// <summary>The overlay's top-left corner as fractions of the frame, for WebcamPosition.Custom.</summary>
    public double WebcamCustomX { get => _webcamCustomX; set => Set(ref _webcamCustomX, value); }
    public double WebcamCustomY { get => _webcamCustomY; set => Set(ref _webcamCustomY, value); }

    public bool WebcamMirror { get => _webcamMirror; set => Set(ref _webcamMirror, value); }

    /// <summary>The camera size for a webcam-only recording: "" for the camera's default, else "WxH".</summary>
    public string WebcamOnlySize { get => _webcamOnlySize; set => Set(ref _webcamOnlySize, value ?? ""); }

    public string OutputFolder { get => _outputFolder; set => Set(ref _outputFolder, value); }

    public bool MinimizeOnRecord { get => _minimizeOnRecord; set => Set(ref _minimizeOnRecord, value); }
    public bool ShowFloatingIndicator { get => _showFloatingIndicator; set => Set(ref _showFloatingIndicator, value); }
    public bool ShowGuideOnStart { get => _showGuideOnStart; set => Set(ref _showGuideOnStart, value); }

    public HotkeyGesture StartStopHotkey { get => _startStopHotkey; set => Set(ref _startStopHotkey, value); }
    public HotkeyGesture PauseResumeHotkey { get => _pauseResumeHotkey; set => Set(ref _pauseResumeHotkey, value); }
    public HotkeyGesture SelectAreaHotkey { get => _selectAreaHotkey; set => Set(ref _selectAreaHotkey, value); }

    /// <summary>The Pro choices the free plan set aside; null when there are none.</summary>
    public ProPreferences? ProStash { get => _proStash; set => Set(ref _proStash, value); }

    /// <summary>When an update check last got an answer; the startup check asks at most once a day.</summary>
    public DateTime? LastUpdateCheck { get => _lastUpdateCheck; set => Set(ref _lastUpdateCheck, value); }

    /// <summary>
    /// Raises PropertyChanged for a value that did not change, so a control that showed
    /// something else (a list that was replaced, a choice that was refused) shows it again.
    /// </summary>
    public void Reannounce(string name) => OnPropertyChanged(name);
}
