using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScreenRecorder.Capture;

/// <summary>
/// Captures a webcam through an ffmpeg child process: ffmpeg opens the
/// DirectShow device and its stdout is our stream of raw BGRA frames.
///
/// A camera that cannot be opened, or whose process stops producing frames,
/// is reported through <see cref="Error"/> / <see cref="ReaderStoppedReason"/>
/// rather than being swallowed.
/// </summary>
public sealed partial class WebcamSource : IDisposable
{
    private readonly string _ffmpegPath;
    private readonly string _deviceName;
    private readonly int? _scaleToHeight;
    private readonly string _requestedSize;
    private readonly bool _mirror;
    private readonly object _sync = new();

    // Swap-based double buffer: the reader fills the back buffer and
    // publishes it by swapping; the consumer takes the front buffer through
    // TryCopyLatest.
    private FrameBuffer _back = new();
    private FrameBuffer _ready = new();
    private bool _readyIsFresh;

    private System.Diagnostics.Process? _process;
    private Thread? _readThread;
    private volatile bool _running;
    private const int QuitTimeoutMs = 3000;

    // The open in progress; its log reader fills in the size and problems.
    private OpenAttempt? _attempt;


    private sealed class OpenAttempt
    {
        public readonly ManualResetEventSlim SizeKnown = new(false);
        public readonly List<string> Problems = new();
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Height the preview decodes the camera at. An open at this height is
    /// not pinned to an advertised mode.
    /// </summary>
    public const int OverlayHeight = 240;

    /// <summary>
    /// Backs ListModes so each device is enumerated once per process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<CameraMode>> ModeCache = new();

    /// <summary>
    /// Delays between retries of an open that failed because the camera is
    /// still held elsewhere.
    /// </summary>
    private static readonly int[] BusyRetryDelaysMs = { 300, 700, 1500 };

    /// <summary>
    /// Modes the device advertises. A non-empty answer is cached per device
    /// name.
    /// </summary>
    public static List<CameraMode> ListModes(string ffmpegPath, string deviceName)
    {
        if (ModeCache.TryGetValue(deviceName, out List<CameraMode>? cached))
        {
            return cached;
        }
        List<CameraMode> modes = new();
        try
        {
            modes = ParseModes(RunAndCapture(ffmpegPath,
                new[] { "-hide_banner", "-f", "dshow", "-list_options", "true",
                    "-i", "video=" + deviceName },
                timeoutMs: 8000));
        }
        catch (Exception)
        {
            // No camera, or ffmpeg could not be run: the caller falls back to an
            // unconstrained open and reports through Error.
        }
        if (modes.Count > 0)
        {
            ModeCache[deviceName] = modes;
        }
        return modes;
    }

    /// <summary>One distinct advertised mode of a device.</summary>
    public sealed record CameraMode(int Width, int Height, double Fps, bool Mjpeg)
    {
        public string Size => $"{Width}x{Height}";
    }

    public WebcamSource(string ffmpegPath, string deviceName) : this(ffmpegPath, deviceName, OverlayHeight, "", false)
    {
    }

    public WebcamSource(string ffmpegPath, string deviceName, int? scaleToHeight, string requestedSize, bool mirror)
    {
        _ffmpegPath = ffmpegPath;
        _deviceName = deviceName;
        _scaleToHeight = scaleToHeight;
        _requestedSize = requestedSize;
        _mirror = mirror;
    }

    public string DeviceName => _deviceName;

    /// <summary>
    /// The advertised mode the open requested, or null when no mode was
    /// chosen.
    /// </summary>
    public CameraMode? ChosenMode { get; private set; }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>True once the reader has published a frame.</summary>
    public bool HasFrame { get; private set; }

    /// <summary>Number of frames the reader has published over the session.</summary>
    public long FramesReceived { get; private set; }

    /// <summary>
    /// Why the camera could not deliver, from the problems ffmpeg reported.
    /// Null on success.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>Why the reader stopped publishing after a working start, or null.</summary>
    public string? ReaderStoppedReason { get; private set; }

    /// <summary>
    /// Start the camera, retrying only while the failure says the device is
    /// busy, with the delays in BusyRetryDelaysMs. Every other failure is
    /// stored in Error at once.
    /// </summary>
    public void Start()
    {
        int attempt = 0;
        while (true)
        {
            string? problem = TryOpen();
            if (problem is null)
            {
                return;
            }

            if (!IsBusyError(problem) || attempt >= BusyRetryDelaysMs.Length)
            {
                Error = problem;
                return;
            }

            Thread.Sleep(BusyRetryDelaysMs[attempt]);
            attempt++;
        }
    }

    /// <summary>
    /// Only graph-run, in-use and device I/O failures count as a camera that
    /// another process still holds.
    /// </summary>
    public static bool IsBusyError(string? error)
        => error is not null
           && (error.Contains("Could not run graph", StringComparison.OrdinalIgnoreCase)
               || error.Contains("already in use", StringComparison.OrdinalIgnoreCase)
               || error.Contains("I/O error", StringComparison.OrdinalIgnoreCase));

    private string? TryOpen()
    {
        ProcessStartInfo startInfo = new(_ffmpegPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        List<string> args = new()
        {
            "-hide_banner", "-loglevel", "info",
            "-f", "dshow",
            "-rtbufsize", "64M"
        };

        // Away from the preview height the open is pinned to an advertised
        // mode; otherwise only the requested size, if any, is passed on.
        CameraMode? mode = _scaleToHeight != OverlayHeight
            ? ChooseMode(ListModes(_ffmpegPath, _deviceName), _requestedSize)
            : null;
        if (mode is not null)
        {
            ChosenMode = mode;
            if (mode.Mjpeg)
            {
                args.AddRange(new[] { "-vcodec", "mjpeg" });
            }

            args.AddRange(new[] { "-video_size", mode.Size, "-framerate",
                mode.Fps.ToString("0.###", CultureInfo.InvariantCulture) });
        }
        else if (_requestedSize.Length > 0)
        {
            args.AddRange(new[] { "-video_size", _requestedSize });
        }
        args.AddRange(new[] { "-i", "video=" + _deviceName });
        List<string> filters = new()
        {
            // Scale to the given height with an even width; without one,
            // round both dimensions down to even.
            _scaleToHeight.HasValue
                ? $"scale=-2:{_scaleToHeight.Value}"
                : "scale=trunc(iw/2)*2:trunc(ih/2)*2"
        };
        if (_mirror)
        {
            filters.Add("hflip");
        }
        args.AddRange(new[]
        {
            "-vf", string.Join(",", filters),
            "-pix_fmt", "bgra", "-f", "rawvideo", "-"
        });
        foreach (string a in args)
        {
            startInfo.ArgumentList.Add(a);
        }

        OpenAttempt attempt = new();
        _attempt = attempt;

        try
        {
            _process = System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            return "Could not start the webcam: " + ex.Message;
        }
        if (_process is null)
        {
            return "Could not start the webcam.";
        }

        StartLogReader(_process, attempt);

        // The size comes from ffmpeg's log before a frame exists to measure.
        if (!attempt.SizeKnown.Wait(TimeSpan.FromSeconds(12))
            || attempt.Width <= 0 || attempt.Height <= 0)
        {
            Close(gracefully: false);
            lock (attempt.Problems)
            {
                return attempt.Problems.Count > 0
                    ? string.Join(" ", attempt.Problems.Take(3))
                    : "The webcam did not report a usable video format.";
            }
        }

        Width = attempt.Width;
        Height = attempt.Height;

        _running = true;
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "Webcam reader" };
        _readThread.Start();
        return null;
    }

    private void StartLogReader(System.Diagnostics.Process process, OpenAttempt attempt)
    {
        // Reads stderr line by line until the process ends, so an old
        // attempt's reader is gone once its process is.
        _ = Task.Run(async () =>
        {
            bool inOutputSection = false;
            try
            {
                while (true)
                {
                    string? line = await process.StandardError.ReadLineAsync();
                    if (line is null)
                    {
                        break;
                    }

                    if (line.Contains("Output #", StringComparison.Ordinal))
                    {
                        inOutputSection = true;
                    }
                    // The first stream line of the output section carries
                    // the negotiated size.
                    if (inOutputSection && !attempt.SizeKnown.IsSet
                        && line.Contains("Stream #", StringComparison.Ordinal))
                    {
                        var sizeMatch = FrameSizeRegex().Match(line);
                        if (sizeMatch.Success
                            && int.TryParse(sizeMatch.Groups[1].Value, out int negotiatedWidth)
                            && int.TryParse(sizeMatch.Groups[2].Value, out int negotiatedHeight)
                            && negotiatedWidth > 0 && negotiatedHeight > 0)
                        {
                            attempt.Width = negotiatedWidth;
                            attempt.Height = negotiatedHeight;
                            attempt.SizeKnown.Set();
                        }
                    }

                    if (line.Contains("error", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("Could not", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (attempt.Problems)
                        {
                            attempt.Problems.Add(line.Trim());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // A camera that negotiated a size but ended without a frame
            // reports the problems ffmpeg printed.
            if (ReferenceEquals(_attempt, attempt) && attempt.SizeKnown.IsSet && FramesReceived == 0)
            {
                lock (attempt.Problems)
                {
                    if (attempt.Problems.Count > 0 && Error is null)
                    {
                        Error = string.Join(" ", attempt.Problems.Take(3));
                    }
                }
            }
            attempt.SizeKnown.Set();
        });
    }

    /// <summary>
    /// A WIDTHxHEIGHT pair, as in the negotiated size on ffmpeg's stream line.
    /// </summary>
    [GeneratedRegex(@"\b(\d{2,5})x(\d{2,5})\b", RegexOptions.CultureInvariant)]
    private static partial Regex FrameSizeRegex();

    private void ReadLoop()
    {
        int frameBytes = Width * Height * 4;
        byte[] scratch = new byte[frameBytes];
        Stream stdout = _process!.StandardOutput.BaseStream;

        while (_running)
        {
            int filled = 0;
            try
            {
                while (filled < frameBytes && _running)
                {
                    int read = stdout.Read(scratch, filled, frameBytes - filled);
                    if (read <= 0)
                    {
                        // A stop we asked for (Close clears _process first) is not the camera stopping.
                        if (_process is not null)
                        {
                            ReaderStoppedReason = FramesReceived == 0
                                ? "the camera produced no frames"
                                : $"the camera stopped after {FramesReceived} frames";
                        }
                        return;
                    }
                    filled += read;
                }
            }
            catch (Exception e)
            {
                if (_process is not null)
                {
                    ReaderStoppedReason = e.Message;
                }
                break;
            }

            if (filled < frameBytes)
            {
                return; // camera stopped
            }

            _back.EnsureSize(Width, Height);
            Buffer.BlockCopy(scratch, 0, _back.Data, 0, frameBytes);
            _back.HasContent = true;
            FramesReceived++;
            lock (_sync)
            {
                (_ready, _back) = (_back, _ready);
                _readyIsFresh = true;
            }
            HasFrame = true;
        }
    }

    /// <summary>
    /// Hands the latest unread frame to the caller by swapping buffers.
    /// Returns false when no new frame has arrived.
    /// </summary>
    public bool TryCopyLatest(FrameBuffer destination)
    {
        lock (_sync)
        {
            if (!_readyIsFresh || !_ready.HasContent)
            {
                return false; // destination keeps its last frame
            }
            destination.SwapWith(_ready);
            _readyIsFresh = false;
            return true;
        }
    }

    /// <summary>
    /// Stops the ffmpeg child that holds the webcam: asked to quit with q when
    /// graceful, killed otherwise or when it does not quit in time.
    /// </summary>
    private void Close(bool gracefully)
    {
        System.Diagnostics.Process? process = _process;
        _process = null;
        if (process is not null)
        {
            try
            {
                if (!process.HasExited && gracefully)
                {
                    process.StandardInput.Write('q');
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(QuitTimeoutMs))
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                else if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
            process.Dispose();
        }

        _running = false;
        _readThread?.Join(1500);
        _readThread = null;
    }

    public void Dispose()
    {
        // Let ffmpeg quit on its own so the camera is released cleanly.
        Close(gracefully: true);
    }

    /// <summary>
    /// Stops the camera at once, without waiting for ffmpeg to quit.
    /// </summary>
    public void Abort()
    {
        Close(gracefully: false);
    }

    [GeneratedRegex(@"\]\s+""(.+)""\s+\(video\)", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceNameRegex();

    /// <summary>
    /// One advertised mode line of dshow's list_options output.
    /// </summary>
    [GeneratedRegex(@"(vcodec|pixel_format)=(\S+)\s+min s=\d+x\d+ fps=[\d.]+ max s=(\d{2,5})x(\d{2,5}) fps=([\d.]+)",
        RegexOptions.CultureInvariant)]
    private static partial Regex ModeRegex();

    public static List<string> ListDevices(string ffmpegPath)
    {
        List<string> devices = new();
        try
        {
            string output = RunAndCapture(ffmpegPath,
                new[] { "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy" },
                timeoutMs: 8000);
            foreach (string line in output.Split('\n'))
            {
                if (line.Contains("DirectShow audio devices", StringComparison.OrdinalIgnoreCase))
                {
                    // Audio devices follow the video ones and are not cameras.
                    break;
                }
                var m = DeviceNameRegex().Match(line);
                if (m.Success)
                {
                    devices.Add(m.Groups[1].Value);
                }
            }
        }
        catch (Exception)
        {
            // No camera, or ffmpeg could not be run: report no cameras.
        }
        return devices.Distinct().ToList();
    }

    /// <summary>
    /// Distinct sizes the device advertises, largest first. An empty
    /// enumeration returns no sizes.
    /// </summary>
    public static List<string> ListSizes(string ffmpegPath, string deviceName)
    {
        return ListModes(ffmpegPath, deviceName)
            .OrderByDescending(m => m.Width * m.Height)
            .ThenByDescending(m => m.Width)
            .Select(m => m.Size)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Parses DirectShow list_options output. ffmpeg prints one line per
    /// geometry combination with its min and max frame rate, e.g.
    ///   pixel_format=nv12  min s=1920x1080 fps=0 max s=1920x1080 fps=60
    ///   vcodec=mjpeg  min s=1920x1080 fps=0 max s=1920x1080 fps=30
    /// vcodec lines for codecs other than mjpeg are skipped.
    /// </summary>
    public static List<CameraMode> ParseModes(string listOptionsOutput)
    {
        List<CameraMode> modes = new();
        foreach (System.Text.RegularExpressions.Match m in ModeRegex().Matches(listOptionsOutput))
        {
            if (!int.TryParse(m.Groups[3].Value, out int width) ||
                !int.TryParse(m.Groups[4].Value, out int height) ||
                !double.TryParse(m.Groups[5].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fps))
            {
                continue;
            }
            bool mjpeg = m.Groups[1].Value == "vcodec" &&
                         m.Groups[2].Value.Equals("mjpeg", StringComparison.OrdinalIgnoreCase);
            if (m.Groups[1].Value == "vcodec" && !mjpeg)
            {
                continue;
            }
            if (width <= 0 || height <= 0)
            {
                continue;
            }
            modes.Add(new CameraMode(width, height, fps, mjpeg));
        }
        return modes.Distinct().ToList();
    }

    /// <summary>
    /// Choose the mode to request: the requested size at the highest
    /// rounded fps, preferring the uncompressed pixel format at equal rate.
    /// A requested size the device does not offer falls back to the largest
    /// advertised size. Null means there is no list to choose from and the
    /// open is left unconstrained.
    /// </summary>
    public static CameraMode? ChooseMode(IReadOnlyList<CameraMode> modes, string size)
    {
        if (modes.Count == 0)
        {
            return null;
        }

        List<CameraMode> sameSize = size.Length > 0
            ? modes.Where(m => m.Size == size).ToList()
            : new();
        if (sameSize.Count == 0)
        {
            // The requested size is not on offer (or there is none): fall back
            // to the largest advertised one rather than failing the open.
            CameraMode largest = modes
                .OrderByDescending(m => m.Width * m.Height)
                .First();
            sameSize = modes.Where(m => m.Size == largest.Size).ToList();
        }

        return sameSize
            .OrderByDescending(m => Math.Round(m.Fps))
            .ThenBy(m => m.Mjpeg)
            .First();
    }

    /// <summary>
    /// Runs ffmpeg to completion and returns its combined output, with a hard
    /// timeout: a mistyped device must not wedge anything, and reading only one
    /// of the two pipes risks stalling the child.
    /// </summary>
    private static string RunAndCapture(string exePath, string[] args, int timeoutMs)
    {
        ProcessStartInfo startInfo = new(exePath)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (string a in args)
        {
            startInfo.ArgumentList.Add(a);
        }

        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo)!;
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMs))
        {
            try { process.Kill(true); } catch { }
        }
        return stderr.GetAwaiter().GetResult() + stdout.GetAwaiter().GetResult();
    }
}
