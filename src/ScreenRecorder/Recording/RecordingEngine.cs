using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using ScreenRecorder.Audio;
using ScreenRecorder.Capture;
using ScreenRecorder.Encoding;
using ScreenRecorder.Models;
using ScreenRecorder.Native;
using ScreenRecorder.Services;

namespace ScreenRecorder.Recording;

public enum RecordingState { Idle, Recording, Paused, Stopped }

/// <summary>
/// One recording: a frame source, an optional webcam overlay and audio, composed on one clock
/// and handed to one ffmpeg process. The clock is the only time reference: video writes one
/// frame per 1/frame-rate of clock time and audio writes the samples the clock owes, so the
/// two stay together and paused time is in neither.
/// </summary>
public sealed class RecordingEngine : IDisposable
{
    const double RippleSeconds = 0.5;

    readonly RecordingSettings _settings;
    readonly IFrameSource? _givenSource;
    readonly string? _givenFfmpeg;
    readonly MasterClock _clock = new();
    readonly CancellationTokenSource _stop = new();
    readonly List<string> _warnings = [];
    readonly FrameBuffer _latest = new(), _frame = new(), _cameraFrame = new();
    readonly List<(int X, int Y, double Start)> _ripples = [];

    IFrameSource? _source;
    WebcamSource? _camera;
    FFmpegEncoderSession? _encoder;
    Thread? _videoThread, _audioThread;
    byte[] _nv12 = [];
    string _outputPath = "";
    Rectangle? _region;
    bool _webcamOnly, _leftDown, _rightDown, _cameraStopped, _disposed;
    int _faulted;

    /// <summary>The source and ffmpeg path are for tests; by default the engine opens the real ones.</summary>
    public RecordingEngine(RecordingSettings settings, IFrameSource? source = null, string? ffmpegPath = null)
    {
        _settings = settings;
        _givenSource = source;
        _givenFfmpeg = ffmpegPath;
    }

    /// <summary>Names each step of the start, for the status line.</summary>
    public event Action<string>? Progress;

    /// <summary>Raised once, from a worker thread, when the recording cannot go on.</summary>
    public event Action<string>? Faulted;

    public RecordingState State { get; private set; }

    /// <summary>Recorded time: the clock's, which stands still while paused.</summary>
    public TimeSpan Elapsed => _clock.Elapsed;

    public string CaptureDescription => _source?.Description ?? "";

    /// <summary>What did not work but did not stop the recording (fallback capture, a camera, a sound device).</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>The sound capture, for the level meters; null when no audio is recorded.</summary>
    public AudioCaptureEngine? Audio { get; private set; }

    /// <summary>
    /// The output size for a captured size: Native keeps it, P1080 and P720 scale it down (never
    /// up) to fit within 1920x1080 or 1280x720 keeping its shape; both sides even, as 4:2:0 needs.
    /// </summary>
    public static Size FrameSize(int width, int height, VideoResolution resolution)
    {
        var (maxWidth, maxHeight) = resolution switch
        {
            VideoResolution.P1080 => (1920, 1080),
            VideoResolution.P720 => (1280, 720),
            _ => (width, height),
        };
        double scale = Math.Min(1, Math.Min(maxWidth / (double)width, maxHeight / (double)height));
        return new Size(Math.Max(2, (int)Math.Round(width * scale) & ~1), Math.Max(2, (int)Math.Round(height * scale) & ~1));
    }

    /// <summary>
    /// Opens everything and starts recording. Throws with a sentence for the user when it cannot,
    /// with everything it opened closed again.
    /// </summary>
    public Task StartAsync(CaptureTarget target)
    {
        if (State != RecordingState.Idle) throw new InvalidOperationException("This recording has already been started.");

        return Task.Run(() =>
        {
            try
            {
                Start(target);
            }
            catch (Exception ex)
            {
                Dispose();
                if (ex is InvalidOperationException) throw;
                throw new InvalidOperationException("The recording could not start: " + ex.Message, ex);
            }
        });
    }

    void Start(CaptureTarget target)
    {
        Progress?.Invoke("Finding ffmpeg");
        string ffmpeg = _givenFfmpeg ?? FFmpegLocator.Find()
            ?? throw new InvalidOperationException($"ffmpeg.exe was not found at {FFmpegLocator.ExpectedPath}. Put it back there to record.");

        _webcamOnly = _settings.Source == RecordingSource.Webcam;
        Progress?.Invoke(_webcamOnly ? "Opening the webcam" : "Opening the screen capture");
        if (_givenSource is null)
        {
            _source = OpenSource(target, ffmpeg);
        }
        else
        {
            _source = _givenSource;
            _source.Start();
        }

        Progress?.Invoke("Waiting for the first frame");
        var waited = Stopwatch.StartNew();
        while (!_source.TryCopyLatest(_latest))
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(10))
                throw new InvalidOperationException("The capture gave no picture within 10 seconds. Try again, or choose another area.");
            Thread.Sleep(10);
        }

        // A region is cut out of the captured surface, which starts at SurfaceOrigin on the screen.
        _region = !_webcamOnly && target.Mode == CaptureMode.Region ? target.Region : null;
        var crop = Crop();
        if (crop.Width < 2 || crop.Height < 2)
            throw new InvalidOperationException("The chosen area is not on the captured display. Choose the area again.");
        var size = FrameSize(crop.Width, crop.Height, _webcamOnly ? VideoResolution.Native : _settings.Resolution);
        _frame.EnsureSize(size.Width, size.Height);
        _nv12 = new byte[ImageOps.Nv12Length(size.Width, size.Height)];

        if (!_webcamOnly && _settings.WebcamEnabled) OpenOverlay(ffmpeg);

        bool withAudio = _settings.RecordSystemAudio || _settings.RecordMicrophone;
        if (withAudio)
        {
            Progress?.Invoke("Starting audio");
            Audio = new AudioCaptureEngine();
            Audio.Start(_settings.RecordSystemAudio, _settings.RecordMicrophone, _settings.MicrophoneDeviceId, _settings.SystemAudioDeviceId);
            if (Audio.SystemAudioError is { } systemError) _warnings.Add(systemError);
            if (Audio.MicrophoneError is { } microphoneError) _warnings.Add(microphoneError);
        }

        Progress?.Invoke("Starting the encoder");
        string codec = EncoderProbe.CodecFor(_settings.Encoder, ffmpeg);
        _outputPath = OutputPathBuilder.Build(_settings);
        _encoder = new FFmpegEncoderSession(ffmpeg, _outputPath, size.Width, size.Height, _settings.FrameRate,
            codec, _settings.VideoBitrateKbps, withAudio, _settings.AudioBitrateKbps);

        // Sound heard while the encoder started is dropped, so the track starts with the picture.
        Audio?.DiscardBuffered();
        _clock.Start();
        State = RecordingState.Recording;
        _videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "Recording video" };
        _videoThread.Start();

        if (Audio is not null)
        {
            var pipeline = new AudioPipeline(Audio, _encoder, _clock, _settings);
            _audioThread = new Thread(() =>
            {
                try { pipeline.Run(_stop.Token); }
                catch (Exception) { /* ffmpeg has gone; the video loop reports it */ }
            }) { IsBackground = true, Name = "Recording audio" };
            _audioThread.Start();
        }
    }

    /// <summary>The screen through WGC (else GDI), or the camera for a webcam-only recording.</summary>
    IFrameSource OpenSource(CaptureTarget target, string ffmpeg)
    {
        if (_webcamOnly)
        {
            var camera = new WebcamFrameSource(new WebcamSource(ffmpeg, _settings.WebcamDeviceName ?? "", null,
                _settings.WebcamOnlySize, _settings.WebcamMirror));
            camera.Start();
            return camera;
        }

        var source = FrameSourceFactory.Create(target, _settings.FrameRate, _settings.ShowCursor, out string? fallbackReason);
        if (fallbackReason is not null) _warnings.Add(fallbackReason);
        if (source is WgcFrameSource wgc)
        {
            wgc.Closed += () => Fault("The window or display being recorded has closed.");
            wgc.CaptureError += ex => { lock (_warnings) _warnings.Add("A frame could not be captured: " + ex.Message); };
        }
        return source;
    }

    /// <summary>The overlay camera; one that fails is a warning, and the recording goes on without it.</summary>
    void OpenOverlay(string ffmpeg)
    {
        Progress?.Invoke("Opening the webcam");
        if (string.IsNullOrWhiteSpace(_settings.WebcamDeviceName))
        {
            _warnings.Add("No webcam was found, so the recording has no webcam overlay.");
            return;
        }

        _camera = new WebcamSource(ffmpeg, _settings.WebcamDeviceName, WebcamSource.OverlayHeight, "", _settings.WebcamMirror);
        _camera.Start();
        if (_camera.Error is not { } error) return;

        _warnings.Add("The webcam could not be used, so the recording has no webcam overlay: " + error);
        _camera.Dispose();
        _camera = null;
    }

    /// <summary>
    /// The part of the captured surface that is recorded: the region, or all of it, within the
    /// picture and with even sides, so Native copies it pixel for pixel.
    /// </summary>
    Rectangle Crop()
    {
        var crop = new Rectangle(0, 0, _latest.Width, _latest.Height);
        if (_region is { } region)
        {
            var origin = _source!.SurfaceOrigin;
            crop.Intersect(new Rectangle(region.X - origin.X, region.Y - origin.Y, region.Width, region.Height));
        }

        return new Rectangle(crop.X, crop.Y, crop.Width & ~1, crop.Height & ~1);
    }

    /// <summary>
    /// Writes frame n once the clock reaches n/frame-rate, repeating the last picture when no new
    /// one came. ffmpeg takes its inputs in time order, so while audio lags it holds video back
    /// and the loop falls behind: each slot still gets a fresh picture, unless it is more than two
    /// seconds behind (ffmpeg encoding slower than real time), when the missed slots repeat one
    /// picture. Either way the file's timeline is the clock's.
    /// </summary>
    void VideoLoop()
    {
        int rate = _settings.FrameRate;
        long written = 0;

        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (_encoder!.HasExited)
                {
                    Fault(EncoderStopped());
                    return;
                }

                if (_source is WebcamFrameSource { ReaderStoppedReason: { } why })
                    Fault("The webcam stopped recording: " + why + ".");

                // The overlay camera stopping is said once; the recording goes on with its last picture.
                if (!_cameraStopped && _camera is { ReaderStoppedReason: { } cameraWhy })
                {
                    _cameraStopped = true;
                    lock (_warnings) _warnings.Add("The webcam overlay stopped during the recording: " + cameraWhy + ".");
                }

                double now = _clock.ElapsedSeconds;
                long due = (long)(now * rate) + 1;
                if (_clock.IsPaused || written >= due)
                {
                    Thread.Sleep(_clock.IsPaused ? 10 : Math.Clamp((int)((written / (double)rate - now) * 1000), 1, 10));
                    continue;
                }

                Compose(now);
                ImageOps.BgraToNv12(_frame, _nv12);
                _encoder.WriteVideo(_nv12);
                if (due - ++written > 2 * rate)
                    for (; written < due; written++) _encoder.WriteVideo(_nv12);
            }

            // The slots up to the clock's last moment get the last picture.
            for (long end = (long)(_clock.ElapsedSeconds * rate) + 1; written < end; written++) _encoder!.WriteVideo(_nv12);
        }
        catch (Exception ex)
        {
            Fault(_encoder!.HasExited || ex is IOException ? EncoderStopped() : "The recording stopped: " + ex.Message);
        }
    }

    string EncoderStopped() =>
        _encoder!.LastError is { Length: > 0 } error ? "The encoder stopped: " + error : "The encoder stopped unexpectedly.";

    /// <summary>The newest picture fitted into the frame, then the webcam, cursor highlight and click ripples over it.</summary>
    void Compose(double now)
    {
        _source!.TryCopyLatest(_latest); // keeps the last picture when none is new
        var crop = Crop();
        var fitted = ImageOps.DrawFitted(_latest, crop, _frame);

        if (_camera is not null)
        {
            _camera.TryCopyLatest(_cameraFrame);
            ImageOps.DrawOverlay(_cameraFrame, _frame,
                WebcamLayout.Compute(_frame.Width, _frame.Height, _cameraFrame.Width, _cameraFrame.Height, _settings));
        }

        if (_webcamOnly || fitted.IsEmpty) return;

        // Screen pixels to frame pixels.
        double scale = fitted.Width / (double)crop.Width;
        var origin = _source.SurfaceOrigin;
        double X(int screenX) => fitted.X + (screenX - origin.X - crop.X) * scale;
        double Y(int screenY) => fitted.Y + (screenY - origin.Y - crop.Y) * scale;

        var cursor = CursorHighlightState.Read(_settings);
        cursor.Draw(_frame, X(cursor.ScreenX), Y(cursor.ScreenY), scale);

        if (!_settings.HighlightClicks) return;

        bool left = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LBUTTON) & 0x8000) != 0;
        bool right = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RBUTTON) & 0x8000) != 0;
        if ((left && !_leftDown) || (right && !_rightDown))
        {
            var info = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
            if (NativeMethods.GetCursorInfo(ref info)) _ripples.Add((info.ptScreenPos.X, info.ptScreenPos.Y, now));
        }
        (_leftDown, _rightDown) = (left, right);

        // Each click: a ring that grows from within the highlight to beyond it, fading as it goes.
        _ripples.RemoveAll(ripple => now - ripple.Start > RippleSeconds);
        var (blue, green, red) = CursorHighlightState.ParseColor(_settings.CursorHighlightColor);
        foreach (var (x, y, start) in _ripples)
        {
            double progress = (now - start) / RippleSeconds;
            int outer = (int)(_settings.CursorHighlightSize * (0.2 + 0.6 * progress) * scale);
            ImageOps.BlendRing(_frame, (int)X(x), (int)Y(y), outer, outer - Math.Max(2, (int)(3 * scale)),
                blue, green, red, 0.8 * (1 - progress));
        }
    }

    void Fault(string message)
    {
        if (_stop.IsCancellationRequested || Interlocked.Exchange(ref _faulted, 1) == 1) return;
        Faulted?.Invoke(message);
    }

    /// <summary>Stops the clock and the writing; the file keeps none of the paused time.</summary>
    public void Pause()
    {
        if (State != RecordingState.Recording) return;
        _clock.Pause();
        State = RecordingState.Paused;
    }

    /// <summary>Sound heard while paused is dropped, so the file goes on from where it paused.</summary>
    public void Resume()
    {
        if (State != RecordingState.Paused) return;
        Audio?.DiscardBuffered();
        _clock.Resume();
        State = RecordingState.Recording;
    }

    /// <summary>
    /// Ends the recording and lets ffmpeg finish the file. Returns what was written, or null
    /// when no playable file came of it.
    /// </summary>
    public Task<RecordingSummary?> StopAsync()
    {
        if (State is not (RecordingState.Recording or RecordingState.Paused)) return Task.FromResult<RecordingSummary?>(null);

        // The recording ends now, however long the file then takes to finish.
        State = RecordingState.Stopped;
        _clock.Stop();
        _stop.Cancel();
        return Task.Run(FinishFile);
    }

    RecordingSummary? FinishFile()
    {
        // Video ends first: audio still owed may be waiting for ffmpeg to take video up to the same time.
        // A thread stuck writing to an ffmpeg that no longer reads is freed by stopping ffmpeg.
        bool joined = Join(_videoThread);
        _encoder!.CompleteVideo();
        joined &= Join(_audioThread);
        bool finished = joined && _encoder.Finish(TimeSpan.FromSeconds(30));
        Dispose();

        var file = new FileInfo(_outputPath);
        List<string> warnings;
        lock (_warnings) warnings = _warnings.ToList();
        return finished && file.Exists && file.Length > 0
            ? new RecordingSummary(_outputPath, _clock.Elapsed, file.Length, _frame.Width, _frame.Height, warnings)
            : null;
    }

    bool Join(Thread? thread)
    {
        if (thread is null || thread.Join(TimeSpan.FromSeconds(10))) return true;
        _encoder!.Dispose();
        thread.Join();
        return false;
    }

    /// <summary>Stops everything at once; a file not yet finished is left unfinished.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        State = RecordingState.Stopped;

        _clock.Stop();
        _stop.Cancel();
        _encoder?.Dispose();
        _videoThread?.Join(TimeSpan.FromSeconds(2));
        _audioThread?.Join(TimeSpan.FromSeconds(2));
        _source?.Dispose();
        _camera?.Dispose();
        Audio?.Dispose();
    }
}
