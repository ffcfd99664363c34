/*
 * Drives RecordingEngine end to end with an in-memory frame source and real ffmpeg and ffprobe
 * taken from PATH, then reads the file back. Other tests check the engine's failure paths when
 * ffmpeg is absent or cannot run. Static helpers are covered too: encoder probing, frame sizing,
 * NV12 conversion, fitted drawing and camera mode parsing. Finally, WebcamSource runs executable
 * /bin/sh scripts written to the temporary folder as its ffmpeg path, so those tests need a Unix
 * host.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using ScreenRecorder.Capture;
using ScreenRecorder.Encoding;
using ScreenRecorder.Models;
using ScreenRecorder.Recording;
using Xunit;

namespace ScreenRecorder.Tests;

public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test's folder apart. Dispose checks that the folder exists
    /// first, because only some tests create it.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "recordangle-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>Paints a different colour on every frame it hands over.</summary>
    sealed class PaintedSource(int width, int height) : IFrameSource
    {
        /// <summary>
        /// Counts the copies made so far, so each frame gets a new fill level.
        /// </summary>
        int _count;
        public int Width => width;
        public int Height => height;
        public Point SurfaceOrigin => Point.Empty;
        public string Description => "Test pattern";
        /// <summary>
        /// Always reports a frame ready, and Start does nothing, so the engine never waits on this
        /// source.
        /// </summary>
        public bool HasFrame => true;
        public bool Disposed { get; private set; }
        public void Start() { }
        /// <summary>
        /// Tests read Disposed to learn whether the engine closed the source.
        /// </summary>
        public void Dispose() => Disposed = true;

        public bool TryCopyLatest(FrameBuffer destination)
        {
            destination.EnsureSize(width, height);
            // Wraps every 32 frames: frame 3 fills 24, 231 and 128, while frame 32 gives 256,
            // which the byte cast turns into 0.
            byte level = (byte)(_count++ * 8);
            ImageOps.Fill(destination, level, (byte)(255 - level), 128);
            destination.HasContent = true;
            return true;
        }
    }

    [Fact]
    public async Task RecordsVideoAndPaddedSilenceForTheClockTimeOnly()
    {
        // Audio is asked for, but no sound device opens here: the track is the silence the pipeline pads with.
        var settings = new RecordingSettings { OutputFolder = _folder, RecordSystemAudio = true, FrameRate = 30 };
        // Passing "ffmpeg" lets the process be found on PATH, instead of at the path beside the
        // app that the two-argument constructor uses.
        var engine = new RecordingEngine(settings, new PaintedSource(333, 222), "ffmpeg");

        // About 1.0 s recording, 0.7 s paused and 1.0 s more, so the summary should be near 2.0 s.
        await engine.StartAsync(new CaptureTarget { Mode = CaptureMode.FullScreen });
        Thread.Sleep(1000);
        engine.Pause();
        Assert.Equal(RecordingState.Paused, engine.State);
        Thread.Sleep(700);
        engine.Resume();
        Thread.Sleep(1000);
        var summary = await engine.StopAsync();
        engine.Dispose();

        Assert.NotNull(summary);
        Assert.InRange(summary.Duration.TotalSeconds, 1.9, 2.5); // the paused 0.7 s is not in it
        // The odd width 333 is cut to the even 332 for the encoder; 222 is already even.
        Assert.Equal((332, 222), (summary.Width, summary.Height));

        var probe = Probe(summary.FilePath);
        var streams = probe.GetProperty("streams").EnumerateArray().ToList();
        Assert.Equal(2, streams.Count);
        var video = streams.Single(s => s.GetProperty("codec_type").GetString() == "video");
        var audio = streams.Single(s => s.GetProperty("codec_type").GetString() == "audio");
        Assert.Equal("h264", video.GetProperty("codec_name").GetString());
        Assert.Equal((332, 222), (video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32()));
        // The encoder is expected to tag BT.709 colour and limited ("tv") range.
        Assert.Equal(("bt709", "tv"), (video.GetProperty("color_space").GetString(), video.GetProperty("color_range").GetString()));
        Assert.Equal("aac", audio.GetProperty("codec_name").GetString());
        // Each stream, audio included, must end within 0.15 s of the summary's clock duration, so
        // the padded silence matches the video length.
        foreach (var stream in streams)
            Assert.InRange(Seconds(stream) - summary.Duration.TotalSeconds, -0.15, 0.15);
    }

    static JsonElement Probe(string file)
    {
        // ArgumentList passes each argument on its own, so a file path with spaces reaches ffprobe
        // whole.
        var start = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "-v", "error", "-show_entries", "stream=codec_type,codec_name,width,height,duration,color_space,color_range", "-of", "json", file })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot block ffprobe from
        // exiting.
        string json = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>
    /// ffprobe gives duration as a JSON string, which is parsed invariantly so a comma-decimal
    /// culture cannot misread it.
    /// </summary>
    static double Seconds(JsonElement stream) =>
        double.Parse(stream.GetProperty("duration").GetString()!, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task AMissingFfmpegFailsTheStartWithASentenceAndClosesTheSource()
    {
        // Audio is off, so the failure can only come from ffmpeg itself.
        var settings = new RecordingSettings { OutputFolder = _folder, RecordSystemAudio = false };
        var target = new CaptureTarget { Mode = CaptureMode.FullScreen };

        // Not beside the app (as in the tests).
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new RecordingEngine(settings, new PaintedSource(64, 64)).StartAsync(target));
        // The two-argument constructor looks for ffmpeg.exe at FFmpegLocator.ExpectedPath, and no
        // such file exists in the test output.
        Assert.Equal($"ffmpeg.exe was not found at {FFmpegLocator.ExpectedPath}. Put it back there to record.", error.Message);

        // A path that does not run: found only when the encoder starts, after the source was opened.
        var source = new PaintedSource(64, 64);
        // The path does not exist, so the failure comes only when the encoder process is launched.
        var engine = new RecordingEngine(settings, source, Path.Combine(_folder, "no-ffmpeg"));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(target));
        Assert.StartsWith("ffmpeg could not be started: ", error.Message);
        // Even when the failure comes after the source was opened, the engine disposes the source
        // and falls back to Stopped.
        Assert.True(source.Disposed);
        Assert.Equal(RecordingState.Stopped, engine.State);
    }

    [Fact]
    public void ProbeHereOffersAutoAndSoftwareAndAutoIsLibx264()
    {
        // On this machine only Auto and Software are offered. A saved Nvenc choice still resolves
        // to libx264 here.
        Assert.Equal([EncoderChoice.Auto, EncoderChoice.Software], EncoderProbe.AvailableChoices("ffmpeg"));
        Assert.Equal("libx264", EncoderProbe.CodecFor(EncoderChoice.Auto, "ffmpeg"));
        Assert.Equal("libx264", EncoderProbe.CodecFor(EncoderChoice.Nvenc, "ffmpeg")); // a choice from another PC
    }

    /// <summary>
    /// For 3440x1440 at 1080p, 1440 × 1920 / 3440 ≈ 803.7 gives 804. Portrait 1080x1920 at 720p
    /// makes the height the limit: 1080 × 720 / 1920 = 405, which goes down to an even 404. 801x601
    /// is smaller than 720p, so it is not enlarged, only evened down to 800x600.
    /// </summary>
    [Theory]
    [InlineData(VideoResolution.Native, 1001, 777, 1000, 776)]
    [InlineData(VideoResolution.P1080, 2560, 1440, 1920, 1080)]
    [InlineData(VideoResolution.P1080, 3440, 1440, 1920, 804)]
    [InlineData(VideoResolution.P720, 1920, 1080, 1280, 720)]
    [InlineData(VideoResolution.P720, 1080, 1920, 404, 720)]
    [InlineData(VideoResolution.P720, 801, 601, 800, 600)]
    public void FrameSizeFitsTheResolutionWithEvenSides(VideoResolution resolution, int width, int height, int expectedWidth, int expectedHeight)
    {
        Assert.Equal(new Size(expectedWidth, expectedHeight), RecordingEngine.FrameSize(width, height, resolution));
    }

    [Fact]
    public void Nv12HasVideoRangeLumaForBlackAndWhite()
    {
        var frame = new FrameBuffer();
        frame.EnsureSize(4, 2);
        ImageOps.Fill(frame, 255, 255, 255);
        // With 4 bytes a pixel, 8 bytes is two pixels; the second row starts at Stride, not at 16.
        Array.Clear(frame.Data, 0, 8);           // first two pixels of each row black
        Array.Clear(frame.Data, frame.Stride, 8);
        var nv12 = new byte[ImageOps.Nv12Length(4, 2)];

        ImageOps.BgraToNv12(frame, nv12);

        // The first 8 bytes of NV12 for a 4x2 frame are its luma plane: black maps to 16 and white
        // to 235, the limited-range ends.
        Assert.Equal(new byte[] { 16, 16, 235, 235, 16, 16, 235, 235 }, nv12[..8]);
    }

    [Fact]
    public void AFittedPictureOnePixelShortLeavesNoStaleRow()
    {
        // 1366x770 at 720p: a 1276x720 frame, the picture 1276x719.
        var screen = new FrameBuffer();
        screen.EnsureSize(1366, 770);
        ImageOps.Fill(screen, 200, 200, 200);
        var frame = new FrameBuffer();
        frame.EnsureSize(1276, 720);
        // The frame is filled so that a row the drawing does not cover keeps 255 in its third
        // byte.
        ImageOps.Fill(frame, 0, 0, 255); // what the last frame left there, a highlight say

        ImageOps.DrawFitted(screen, new Rectangle(0, 0, 1366, 770), frame);

        // Reads the third byte of pixel 600 on row 719, the last frame row, which lies below the
        // 719-row picture: offset 719·Stride + 2400 + 2.
        Assert.NotEqual(255, frame.Data[719 * frame.Stride + 600 * 4 + 2]);
    }

    [Fact]
    public void CameraModesAreParsedAndTheBestForASizeChosen()
    {
        const string listOptions = """
            [dshow @ 0000] DirectShow video device options (from video devices)
            [dshow @ 0000]  Pin "Capture" (alternative pin name "0")
            [dshow @ 0000]   vcodec=mjpeg  min s=1920x1080 fps=5 max s=1920x1080 fps=30
            [dshow @ 0000]   vcodec=mjpeg  min s=1280x720 fps=5 max s=1280x720 fps=60
            [dshow @ 0000]   pixel_format=yuyv422  min s=1280x720 fps=5 max s=1280x720 fps=10
            [dshow @ 0000]   pixel_format=yuyv422  min s=640x480 fps=5 max s=640x480 fps=30
            [dshow @ 0000]   vcodec=h264  min s=2560x1440 fps=5 max s=2560x1440 fps=30
            [dshow @ 0000]   vcodec=mjpeg  min s=640x480 fps=5 max s=640x480 fps=30
            """;

        var modes = WebcamSource.ParseModes(listOptions);

        // Five of the six mode lines are kept; the h264 line is dropped.
        Assert.Equal(5, modes.Count); // the h264 line is not a mode we can read
        // At 1280x720 the 60 fps line beats the 10 fps one. At 640x480 both lines give 30 fps and
        // the mode flagged false wins. A size no line has, 800x600, gets 1920x1080, and an empty
        // list gives null.
        Assert.Equal(new WebcamSource.CameraMode(1280, 720, 60, true), WebcamSource.ChooseMode(modes, "1280x720"));
        Assert.Equal(new WebcamSource.CameraMode(640, 480, 30, false), WebcamSource.ChooseMode(modes, "640x480"));
        Assert.Equal("1920x1080", WebcamSource.ChooseMode(modes, "800x600")!.Size);
        Assert.Null(WebcamSource.ChooseMode([], ""));
    }

    [Fact]
    public void StoppingAStreamingCameraIsNotReportedAsTheCameraStopping()
    {
        // Stands in for ffmpeg: it reports a 32x24 output stream and streams black frames.
        WebcamSource source = StartCamera("echo 'Output #0, rawvideo, to pipe:' >&2\necho '  Stream #0:0: Video: rawvideo, bgra, 32x24' >&2\nexec cat /dev/zero\n", 1);
        // The script writes the output-stream line the source reads the frame size from, then
        // streams zeros until the source is aborted.
        source.Abort();

        Assert.Null(source.ReaderStoppedReason);
    }

    [Fact]
    public void DisposingAStreamingCameraLetsFfmpegQuitOnItsQ()
    {
        // Stands in for ffmpeg on a camera: Debian's ffmpeg streams a test pattern, and the
        // line after it is written only if ffmpeg returned by itself rather than being killed.
        string exited = Path.Combine(_folder, "exited.txt");
        // Waits for 20 frames so ffmpeg is streaming steadily before Dispose.
        WebcamSource source = StartCamera("ffmpeg -hide_banner -f lavfi -i testsrc=size=64x48:rate=30 -pix_fmt bgra -f rawvideo -\n"
            + $"echo \"exit $?\" > '{exited}'\n", 20);
        // The exit file is written only if ffmpeg returned on its own after Dispose asked it to
        // quit, not if it was killed.
        source.Dispose();

        Assert.True(File.Exists(exited), "ffmpeg was killed rather than quitting on its q");
        Assert.Null(source.ReaderStoppedReason);
    }

    /// <summary>
    /// Starts a WebcamSource on a shell script standing in for ffmpeg, once it has read the given frames.
    /// </summary>
    private WebcamSource StartCamera(string script, int frames)
    {
        // The script goes into the per-test folder, so Dispose removes it.
        Directory.CreateDirectory(_folder);
        string camera = Path.Combine(_folder, "camera.sh");
        File.WriteAllText(camera, "#!/bin/sh\n" + script);
        // The shebang and the owner execute bit let the script be started directly as a program.
        File.SetUnixFileMode(camera, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var source = new WebcamSource(camera, "Camera");
        source.Start();
        Assert.Null(source.Error);
        // Waits up to 5000 ms for the frames; on a timeout SpinUntil returns false and the test
        // fails here instead of hanging.
        Assert.True(SpinWait.SpinUntil(() => source.FramesReceived >= frames, 5000));
        return source;
    }
}
