using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;

namespace ScreenRecorder.Encoding;

/// <summary>
/// One ffmpeg process writing one MP4. Video goes in as raw NV12 on stdin at a constant frame
/// rate, so a frame's time is its index; audio goes in as 48 kHz stereo float through a named
/// pipe of its own. ffmpeg takes the two in time order, holding one back while the other lags,
/// so each must be written from its own thread, and video ended before waiting on audio.
/// </summary>
public sealed class FFmpegEncoderSession : IDisposable
{
    readonly Process _process;
    readonly Stream _video;
    readonly NamedPipeServerStream? _audio;
    readonly Task _log;
    readonly CancellationTokenSource _ended = new();
    volatile string _lastError = "";
    int _audioCompleted;

    /// <summary>Starts ffmpeg; it creates the file once the first frames arrive.</summary>
    public FFmpegEncoderSession(string ffmpeg, string outputPath, int width, int height, int frameRate,
        string codec, int videoBitrateKbps, bool withAudio, int audioBitrateKbps)
    {
        string pipe = "recordangle-" + Guid.NewGuid().ToString("N");

        // ImageOps.BgraToNv12 writes BT.709 video range. The input says so, so no ffmpeg converts it,
        // and the file says so, so players do not take a small picture for BT.601.
        string[] bt709 = ["-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-color_range", "tv"];
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-nostats",
            "-f", "rawvideo", "-pix_fmt", "nv12", "-video_size", $"{width}x{height}",
            "-framerate", frameRate.ToString(CultureInfo.InvariantCulture),
        };
        args.AddRange([.. bt709, "-i", "-"]);

        if (withAudio)
        {
            // On Unix .NET makes the pipe a socket in the temp folder, which ffmpeg reads through unix:.
            // A small probe lets ffmpeg start on the first audio rather than after a second of it.
            _audio = new NamedPipeServerStream(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            args.AddRange(["-f", "f32le", "-ar", "48000", "-ac", "2", "-probesize", "32", "-i",
                OperatingSystem.IsWindows() ? @"\\.\pipe\" + pipe : "unix:" + Path.GetTempPath() + "CoreFxPipe_" + pipe]);
        }

        args.AddRange(["-map", "0:v", "-c:v", codec, "-b:v", videoBitrateKbps + "k", "-pix_fmt", "yuv420p", .. bt709]);
        if (codec == "libx264") args.AddRange(["-preset", "veryfast"]); // keeps up in real time on ordinary CPUs
        if (withAudio) args.AddRange(["-map", "1:a", "-c:a", "aac", "-b:a", audioBitrateKbps + "k"]);
        args.AddRange(["-y", outputPath]);

        var start = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        try
        {
            _process = Process.Start(start) ?? throw new InvalidOperationException("no process");
        }
        catch (Exception ex)
        {
            _audio?.Dispose();
            throw new InvalidOperationException("ffmpeg could not be started: " + ex.Message, ex);
        }

        _video = _process.StandardInput.BaseStream;
        _log = Task.Run(ReadLogAsync);
    }

    /// <summary>True once ffmpeg has exited (or is being stopped).</summary>
    public bool HasExited => _log.IsCompleted;

    /// <summary>ffmpeg's last error line ("" when it said nothing), after giving its log a moment to be read.</summary>
    public string LastError
    {
        get
        {
            _log.Wait(TimeSpan.FromSeconds(1));
            return _lastError;
        }
    }

    async Task ReadLogAsync()
    {
        try
        {
            while (await _process.StandardError.ReadLineAsync() is { } line)
                if (line.Trim().Length > 0) _lastError = line.Trim();
        }
        catch (Exception) { /* the process is gone */ }

        _ended.Cancel();
    }

    /// <summary>Writes one NV12 frame; throws IOException once ffmpeg has gone.</summary>
    public void WriteVideo(byte[] nv12) => _video.Write(nv12);

    /// <summary>
    /// Waits until ffmpeg has opened the audio input. It opens its inputs in order, reading some
    /// video first, so the video must already be flowing. Throws IOException when it never does.
    /// </summary>
    public void WaitForAudioReady(TimeSpan timeout)
    {
        if (_audio is null) return;

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_ended.Token);
        wait.CancelAfter(timeout);
        try
        {
            _audio.WaitForConnectionAsync(wait.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException("ffmpeg did not open the audio input. " + _lastError, ex);
        }
    }

    public void WriteAudio(byte[] buffer, int count) => _audio!.Write(buffer, 0, count);

    /// <summary>Ends the audio input, once everything written has been read.</summary>
    public void CompleteAudio()
    {
        if (_audio is null || Interlocked.Exchange(ref _audioCompleted, 1) == 1) return;

        try
        {
            if (OperatingSystem.IsWindows() && _audio.IsConnected) _audio.WaitForPipeDrain();
        }
        catch (Exception) { /* ffmpeg already exited */ }

        _audio.Dispose();
    }

    /// <summary>Ends the video input, so ffmpeg flushes its encoder.</summary>
    public void CompleteVideo()
    {
        try { _process.StandardInput.Close(); } catch (Exception) { /* ffmpeg already exited */ }
    }

    /// <summary>
    /// Ends both inputs and waits for ffmpeg to finish the file. True when it exited cleanly;
    /// a process still running after the timeout is killed.
    /// </summary>
    public bool Finish(TimeSpan timeout)
    {
        CompleteVideo();
        CompleteAudio();

        if (_process.WaitForExit(timeout)) return _process.ExitCode == 0;

        Dispose();
        return false;
    }

    /// <summary>Stops ffmpeg at once if it is still running.</summary>
    public void Dispose()
    {
        _ended.Cancel();
        try { _process.Kill(entireProcessTree: true); } catch (Exception) { /* already exited */ }
        CompleteAudio();
        _process.Dispose();
    }
}
