using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenRecorder.Capture;
using ScreenRecorder.Common;

namespace ScreenRecorder.ViewModels;

/// <summary>
/// The live camera image on the webcam-only card. A camera can be held by one process at a
/// time, so every change is queued on one worker: each step opens whatever the newest request
/// asks for, after the camera before it has been released, and the recording can wait for the
/// queue to empty before it opens the camera itself.
/// </summary>
public sealed class WebcamPreview : ObservableObject, IDisposable
{
    public sealed record Request(string Ffmpeg, string Device, string Size, bool Mirror, bool Show);

    static readonly Request Off = new("", "", "", false, false);

    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    readonly DispatcherTimer _timer;
    readonly FrameBuffer _frame = new();
    readonly object _lock = new();
    Task _queue = Task.CompletedTask;
    Request _wanted = Off;
    bool _retry;
    bool _disposed;

    // Worker only: the request the camera was last opened for.
    Request _running = Off;

    // Set by the worker, read by the UI timer.
    volatile WebcamSource? _source;

    WriteableBitmap? _image;
    string _error = "";
    bool _isOpening;

    public WebcamPreview()
    {
        // About 25 frames a second is plenty for a preview and keeps the UI thread light.
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
        _timer.Tick += OnTick;
    }

    /// <summary>The camera's latest frame, or null when the preview is off.</summary>
    public ImageSource? Image => _image;

    /// <summary>Why the camera could not be shown, for the card's Retry line; "" when it is fine.</summary>
    public string Error { get => _error; private set => Set(ref _error, value); }

    public bool IsOpening { get => _isOpening; private set => Set(ref _isOpening, value); }

    /// <summary>The sizes a camera offers (device, sizes), raised on the UI thread each time it is opened.</summary>
    public event Action<string, List<string>>? SizesKnown;

    public Task SetAsync(Request request)
    {
        lock (_lock)
        {
            _wanted = request;
            return Enqueue();
        }
    }

    /// <summary>Completes once the camera has been released, so a recording can open it.</summary>
    public Task StopAsync() => SetAsync(Off);

    /// <summary>Opens the camera again for the request in force, after a failure.</summary>
    public void Retry()
    {
        lock (_lock)
        {
            _retry = true;
            _ = Enqueue();
        }
    }

    Task Enqueue() => _queue = _queue.ContinueWith(_ => Apply(), CancellationToken.None,
        TaskContinuationOptions.None, TaskScheduler.Default);

    /// <summary>Runs on the worker: releases the camera, then opens it for the newest request if that asks for it.</summary>
    void Apply()
    {
        Request wanted;
        bool retry;
        lock (_lock)
        {
            wanted = _disposed ? Off : _wanted;
            retry = _retry && wanted.Show;
            _retry = false;
        }

        // Several changes queued in a row all land on the newest one; the later steps find nothing to do.
        if (wanted == _running && !retry) return;

        if (_source is { } old)
        {
            _source = null;
            old.Dispose(); // waits for ffmpeg to quit, so the camera is free again
        }

        _running = wanted;
        OnUi(() =>
        {
            _timer.Stop();
            Error = "";
            IsOpening = wanted.Show;
            if (!wanted.Show && _image is not null)
            {
                _image = null;
                OnPropertyChanged(nameof(Image));
            }
        });
        if (!wanted.Show) return;

        // Asked before the camera opens, so no second ffmpeg touches it while it streams.
        var sizes = WebcamSource.ListSizes(wanted.Ffmpeg, wanted.Device);
        if (sizes.Count > 0) OnUi(() => SizesKnown?.Invoke(wanted.Device, sizes));

        var source = new WebcamSource(wanted.Ffmpeg, wanted.Device, WebcamSource.OverlayHeight, wanted.Size, wanted.Mirror);
        source.Start();

        if (source.Error is { } error)
        {
            source.Dispose();
            OnUi(() => { IsOpening = false; Error = "The camera could not be opened. " + error; });
            return;
        }

        _source = source;
        OnUi(() => { IsOpening = false; _timer.Start(); });
    }

    /// <summary>Copies the newest frame into the bitmap, and says so when the camera has stopped.</summary>
    void OnTick(object? sender, EventArgs e)
    {
        if (_source is not { } source) return;

        if ((source.Error ?? source.ReaderStoppedReason) is { } problem)
        {
            _timer.Stop();
            Error = "The camera stopped: " + problem;
            return;
        }

        if (!source.TryCopyLatest(_frame)) return;

        if (_image is null || _image.PixelWidth != _frame.Width || _image.PixelHeight != _frame.Height)
        {
            _image = new WriteableBitmap(_frame.Width, _frame.Height, 96, 96, PixelFormats.Bgr32, null);
            OnPropertyChanged(nameof(Image));
        }

        _image.WritePixels(new Int32Rect(0, 0, _frame.Width, _frame.Height), _frame.Data, _frame.Stride, 0);
    }

    void OnUi(Action action) => _dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _ = Enqueue();
        }

        _timer.Stop();

        // Closing the app does not wait for ffmpeg's goodbye.
        _source?.Abort();
    }
}
