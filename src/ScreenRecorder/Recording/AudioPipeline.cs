using ScreenRecorder.Audio;
using ScreenRecorder.Encoding;
using ScreenRecorder.Models;

namespace ScreenRecorder.Recording;

/// <summary>
/// Timeline-driven audio. The timeline is the audio sample clock: we write as many frames
/// as the master clock says should exist by now — padding with silence when the devices fall
/// too far behind — so wall time cannot drift.
///
/// PTS is derived from the sample count itself, (samples written / 48000), so writing in batches
/// can never compress the timeline.
/// </summary>
public sealed class AudioPipeline
{
    private readonly AudioCaptureEngine _audio;
    private readonly FFmpegEncoderSession _encoder;
    private readonly MasterClock _clock;
    private readonly RecordingSettings _settings;

    // Reusable buffers, grown only when a larger batch arrives.
    private const int MaxFramesPerPass = 24000;           // 0.5 s
    private const int MaxLagFrames = 48000;
    private const double SettleSeconds = 2d;
    private float[] _mixBuffer = new float[48000];
    private byte[] _byteBuffer = new byte[192000];

    public long SamplesWritten { get; private set; }
    public long SamplesPadded { get; private set; }        // timeline filled with silence
    public long SamplesPaddedAtEnd { get; private set; }   // of those, silence added when finishing
    public double MaxLagMs { get; private set; }            // worst observed timeline-vs-audio gap
    public double AudioReadyAtMs { get; private set; }      // clock time when the encoder was ready for audio

    public AudioPipeline(AudioCaptureEngine audio, FFmpegEncoderSession encoder, MasterClock clock, RecordingSettings settings)
    { _audio = audio; _encoder = encoder; _clock = clock; _settings = settings; }

    public double TimelineSeconds => SamplesWritten / (double)AudioCaptureEngine.SampleRate;

    public void Run(CancellationToken token)
    {
        try
        {
            _encoder.WaitForAudioReady(TimeSpan.FromSeconds(15));
            // Measured after the wait, so it shows how long the encoder took to accept audio.
            AudioReadyAtMs = _clock.Elapsed.TotalMilliseconds;
            while (!token.IsCancellationRequested)
            {
                WritePending(allowPadding: false);
                Thread.Sleep(5);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            // Write out everything the clock still owes, padding with silence where needed.
            try { WritePending(allowPadding: true); } catch { /* ffmpeg already exited */ }
            // Runs even if the final write threw, so the audio stream is always completed.
            _encoder.CompleteAudio();
        }
    }

    /// <summary>
    /// Writes the frames the clock owes, at most one pass at a time. With padding allowed the whole
    /// owed amount is written; otherwise only what the devices have, plus silence once the backlog
    /// exceeds MaxLagFrames.
    /// </summary>
    private void WritePending(bool allowPadding)
    {
        while (true)
        {
            // Truncating to whole frames means a fraction of a frame is owed on the next pass
            // instead.
            long owed = (long)(_clock.ElapsedSeconds * AudioCaptureEngine.SampleRate) - SamplesWritten;
            if (owed <= 0) break;

            // Lag during the first SettleSeconds is left out of MaxLagMs.
            if (_clock.ElapsedSeconds > SettleSeconds)
                MaxLagMs = Math.Max(MaxLagMs, owed * 1000.0 / AudioCaptureEngine.SampleRate);

            long batch = Math.Min(owed, MaxFramesPerPass);

            long frames;
            if (allowPadding)
            {
                // Shutdown: keep the complete clock-owed audio count so the muxed duration cannot
                // undershoot the recorded wall time.
                frames = batch;
                long available = _audio.AvailableFrames;
                // The shortfall beyond what the devices hold is counted as end padding.
                if (frames > available) SamplesPaddedAtEnd += frames - available;
            }
            else
            {
                // Normal operation: write what the devices have; pad with silence only for the part
                // of the backlog beyond MaxLagFrames.
                long available = _audio.AvailableFrames;
                long backlogFloor = Math.Max(0L, owed - MaxLagFrames);
                // Writes at least the part of the backlog beyond MaxLagFrames, capped at one pass.
                // For example, owed 60000, available 1000: backlogFloor is 12000, so 12000 frames
                // are written and 11000 count as padding.
                frames = Math.Min(batch, Math.Max(available, Math.Min(backlogFloor, batch)));
                // Nothing is available and the backlog is within MaxLagFrames, so wait for the
                // next poll instead of padding.
                if (frames <= 0) break;
                if (frames > available) SamplesPadded += frames - available;
            }

            // The cast cannot overflow because frames never exceeds MaxFramesPerPass (24000).
            int floats = (int)frames * AudioCaptureEngine.Channels;
            EnsureCapacity(floats);

            _audio.ReadMixed(_mixBuffer, (int)frames, _settings.SystemVolume, _settings.MicrophoneVolume);
            Buffer.BlockCopy(_mixBuffer, 0, _byteBuffer, 0, floats * sizeof(float));

            _encoder.WriteAudio(_byteBuffer, floats * sizeof(float));
            SamplesWritten += frames;

            // Continue only while a full pass was written and more is still owed.
            if (frames >= owed || frames < MaxFramesPerPass) break;
        }
    }

    private void EnsureCapacity(int floats)
    {
        if (_mixBuffer.Length < floats) _mixBuffer = new float[floats];
        // Four bytes per float, so the initial 48000 floats match the 192000 bytes.
        if (_byteBuffer.Length < floats * sizeof(float)) _byteBuffer = new byte[floats * sizeof(float)];
    }
}
