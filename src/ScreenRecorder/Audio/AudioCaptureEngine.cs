/*
 * Captures a playback device's loopback stream and a microphone stream, each held in a Source
 * whose DataAvailable handler pushes raw bytes into a two-second buffer and whose sample-provider
 * chain turns them into 48 kHz stereo float when read. A failure on either side during Start
 * leaves that source null and sets an error message instead of throwing; without Start, ReadMixed
 * yields only silence. ReadMixed pulls the same number of samples from each source under _sync,
 * adds them with per-source volume, clamps the sum and records each source's peak. DiscardBuffered
 * and Dispose take the same lock, so they never interleave with a mix.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ScreenRecorder.Audio;

/// <summary>
/// Captures system audio (WASAPI loopback) and microphone (WASAPI input),
/// converts each to 48 kHz stereo float and mixes them on demand.
/// </summary>
public sealed class AudioCaptureEngine : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    private readonly object _sync = new();
    private Source? _system;
    private Source? _microphone;
    private SilentPlaybackKeepAlive? _keepAlive;

    public string? SystemAudioError { get; private set; }
    public string? MicrophoneError { get; private set; }

    public bool HasSystemAudio => _system != null;
    public bool HasMicrophone => _microphone != null;
    /// <summary>Peak magnitude of the most recently mixed system chunk, 0..1.</summary>
    public float SystemPeak => _system?.Peak ?? 0f;
    /// <summary>Peak magnitude of the most recently mixed microphone chunk, 0..1.</summary>
    public float MicrophonePeak => _microphone?.Peak ?? 0f;

    /// <summary>
    /// The larger of the two sources is reported; reading that many frames still works for the
    /// smaller one because its buffer pads the shortfall with zeros.
    /// </summary>
    public int AvailableFrames
    {
        get
        {
            lock (_sync)
            {
                var a = _system?.AvailableFrames ?? 0;
                var b = _microphone?.AvailableFrames ?? 0;
                return Math.Max(a, b);
            }
        }
    }

    public void Start(bool captureSystemAudio, bool captureMicrophone, string? microphoneDeviceId, string? systemDeviceId = null)
    {
        if (captureSystemAudio)
        {
            // Loopback only sees what is rendering, so keep the render pipeline awake first.
            _keepAlive = new SilentPlaybackKeepAlive(systemDeviceId);
            _keepAlive.Start();

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = AudioDevices.OpenPlaybackDevice(enumerator, systemDeviceId);
                var loopback = new WasapiLoopbackCapture(device);
                // The source and its DataAvailable handler are built before StartRecording, so the
                // first packet already has somewhere to go.
                _system = BuildSource(loopback);
                loopback.StartRecording();
            }
            catch (Exception ex)
            {
                SystemAudioError = "System audio could not be captured: " + ex.Message;
                _system?.Dispose();
                _system = null;
            }
        }

        if (captureMicrophone)
        {
            try
            {
                WasapiCapture capture;
                // A null or empty id falls back to NAudio's default capture endpoint.
                if (!string.IsNullOrEmpty(microphoneDeviceId))
                {
                    using var enumerator = new MMDeviceEnumerator();
                    var device = enumerator.GetDevice(microphoneDeviceId);
                    capture = new WasapiCapture(device);
                }
                else
                {
                    capture = new WasapiCapture();
                }
                _microphone = BuildSource(capture);
                capture.StartRecording();
            }
            catch (Exception ex)
            {
                MicrophoneError = "Microphone could not be captured: " + ex.Message;
                _microphone?.Dispose();
                _microphone = null;
            }
        }
    }

    private Source BuildSource(IWaveIn capture)
    {
        // The buffer holds bytes in the device's own format; when two seconds are queued, extra
        // incoming bytes are dropped rather than throwing, and reads are padded with zeros to the
        // requested length.
        var buffered = new BufferedWaveProvider(capture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        ISampleProvider chain = buffered.ToSampleProvider();
        // Mono is duplicated, 5.1 and 7.1 are folded down, and any other layout wider than stereo
        // keeps only its first two channels; stereo passes through unchanged.
        if (chain.WaveFormat.Channels == 1)
            chain = new MonoToStereoSampleProvider(chain);
        else if (chain.WaveFormat.Channels is 6 or 8)
            chain = new SurroundToStereoSampleProvider(chain);
        else if (chain.WaveFormat.Channels > 2)
            chain = new MultiplexingSampleProvider(new[] { chain }, Channels);
        // Resampling happens after the channel conversion, so it always works on two channels, for
        // example 44.1 kHz to 48 kHz.
        if (chain.WaveFormat.SampleRate != SampleRate)
            chain = new WdlResamplingSampleProvider(chain, SampleRate);

        var source = new Source { Capture = capture, Buffer = buffered, Chain = chain };
        // Never let a capture error tear down the recording pipeline.
        capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded <= 0) return;
            try { source.Buffer.AddSamples(e.Buffer, 0, e.BytesRecorded); }
            catch (Exception) { }
        };
        return source;
    }

    /// <summary>
    /// Reads up to <paramref name="sampleFrames"/> stereo frames, mixing whatever audio is
    /// buffered. Silence (zeros) is produced when nothing is available so that video and
    /// audio timestamps always stay aligned.
    /// </summary>
    public void ReadMixed(float[] destination, int sampleFrames, double systemVolume, double microphoneVolume)
    {
        // For example, 960 frames (20 ms at 48 kHz) become 1920 floats; destination must hold at
        // least that many.
        var samples = sampleFrames * Channels;
        // MixInto adds into destination, so it has to start at zero.
        Array.Clear(destination, 0, samples);

        lock (_sync)
        {
            MixInto(destination, samples, _system, (float)systemVolume);
            MixInto(destination, samples, _microphone, (float)microphoneVolume);
        }

        // Two loud sources can sum past full scale, for example 0.8 + 0.6 = 1.4, which is clamped
        // to 1.0.
        for (var i = 0; i < samples; i++)
        {
            var v = destination[i];
            if (v > 1f) destination[i] = 1f;
            else if (v < -1f) destination[i] = -1f;
        }
    }

    private static void MixInto(float[] destination, int samples, Source? source, float volume)
    {
        if (source is null) return;
        // Scratch only grows and is reused across calls.
        if (source.Scratch.Length < samples) source.Scratch = new float[samples];
        // Any positions past read keep the zeros written by ReadMixed.
        var read = source.Chain.Read(source.Scratch, 0, samples);
        // The peak is measured before volume is applied, so the meters show input level regardless
        // of the volume setting.
        var peak = 0f;
        for (var i = 0; i < read; i++)
        {
            var v = source.Scratch[i];
            var a = Math.Abs(v);
            if (a > peak) peak = a;
            destination[i] += v * volume;
        }
        source.Peak = peak;
    }

    public void DiscardBuffered()
    {
        lock (_sync)
        {
            // The next ReadMixed then starts from audio that arrives after this call.
            try { _system?.Buffer.ClearBuffer(); } catch { }
            try { _microphone?.Buffer.ClearBuffer(); } catch { }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // The captures are stopped under the lock before the keep-alive render stream is
            // released.
            _system?.Dispose();
            _microphone?.Dispose();
            _system = null;
            _microphone = null;
        }

        try { _keepAlive?.Dispose(); } catch { }
        _keepAlive = null;
    }

    private sealed class Source : IDisposable
    {
        public required IWaveIn Capture { get; init; }
        public required BufferedWaveProvider Buffer { get; init; }
        public required ISampleProvider Chain { get; init; }
        /// <summary>
        /// Scratch and Peak are written only by MixInto under _sync; Peak is read by SystemPeak and
        /// MicrophonePeak without the lock.
        /// </summary>
        public float[] Scratch = Array.Empty<float>();
        public float Peak;

        /// <summary>
        /// Buffered frames, converted to the output sample rate.
        /// </summary>
        public int AvailableFrames
        {
            get
            {
                var fmt = Buffer.WaveFormat;
                // For example, stereo 32-bit float gives 8 bytes per frame; Max guards against a
                // zero divisor.
                var bytesPerFrame = Math.Max(1, fmt.Channels * (fmt.BitsPerSample / 8));
                long frames = Buffer.BufferedBytes / bytesPerFrame;
                // For example, 44100 buffered frames at 44.1 kHz give 44100 × 48000 / 44100 =
                // 48000; the product is computed in long to avoid overflow.
                return fmt.SampleRate == SampleRate ? (int)frames : (int)(frames * SampleRate / Math.Max(1, fmt.SampleRate));
            }
        }

        public void Dispose()
        {
            // Each step has its own try, so a failing StopRecording still lets Dispose run.
            try { Capture.StopRecording(); } catch { }
            try { Capture.Dispose(); } catch { }
        }
    }
}

/// <summary>
/// Folds 5.1 (FL FR FC LFE SL SR) or 7.1 (FL FR FC LFE BL BR SL SR) into stereo, so the centre
/// (speech in films and games) and the surrounds are kept; the LFE is left out, as downmixes do.
/// </summary>
public sealed class SurroundToStereoSampleProvider(ISampleProvider source) : ISampleProvider
{
    /// <summary>
    /// 0.7071 is about 1/√2, a −3 dB weight for channels shared between or added to both sides.
    /// </summary>
    private const float Side = 0.7071f;
    private readonly int _channels = source.WaveFormat.Channels;
    private float[] _buffer = Array.Empty<float>();

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);

    public int Read(float[] buffer, int offset, int count)
    {
        // For example, count 1920 is 960 stereo frames, which needs 5760 input samples for 6
        // channels.
        int needed = count / 2 * _channels;
        if (_buffer.Length < needed) _buffer = new float[needed];
        int frames = source.Read(_buffer, 0, needed) / _channels;
        for (int f = 0; f < frames; f++)
        {
            int i = f * _channels;
            // Index 2 is the centre, added to both sides; index 3, the LFE, is skipped.
            float left = _buffer[i] + Side * _buffer[i + 2], right = _buffer[i + 1] + Side * _buffer[i + 2];
            // Pairs from index 4 are 4–5 for 5.1, and 4–5 and 6–7 for 7.1, each going to its own
            // side.
            for (int ch = 4; ch < _channels; ch += 2)
            {
                left += Side * _buffer[i + ch];
                right += Side * _buffer[i + ch + 1];
            }
            buffer[offset + 2 * f] = left;
            buffer[offset + 2 * f + 1] = right;
        }
        // The integer division above drops any trailing partial input frame, and the count
        // returned is in stereo samples.
        return frames * 2;
    }
}
