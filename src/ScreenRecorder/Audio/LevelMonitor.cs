using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ScreenRecorder.Audio;

/// <summary>
/// Drives the sound meters with the same sources the recorder watches, but only while
/// the app is idle. Opening a loopback capture attaches one more client to the endpoint,
/// so this never runs once a recording has started — measuring is not allowed to change
/// what is being measured.
/// </summary>
public sealed class LevelMonitor : IDisposable
{
    private readonly object _queueLock = new();
    private Task _queue = Task.CompletedTask;

    private IWaveIn? _system;
    private IWaveIn? _microphone;
    private (bool System, string? SystemDevice, bool Microphone, string? MicrophoneDevice) _current;
    private float _systemPeak;
    private float _microphonePeak;

    public bool SystemOpen => Volatile.Read(ref _system) != null;
    public bool MicrophoneOpen => Volatile.Read(ref _microphone) != null;

    public float TakeSystemPeak() => Interlocked.Exchange(ref _systemPeak, 0f);
    public float TakeMicrophonePeak() => Interlocked.Exchange(ref _microphonePeak, 0f);

    public Task ApplyAsync(bool system, string? systemDeviceId, bool microphone, string? microphoneDeviceId)
        => Enqueue(() => Apply((system, systemDeviceId, microphone, microphoneDeviceId)));

    public Task StopAsync() => Enqueue(() => Apply((false, null, false, null)));

    private Task Enqueue(Action work)
    {
        lock (_queueLock)
        {
            _queue = _queue.ContinueWith(_ => work(),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return _queue;
        }
    }

    private void Apply((bool System, string? SystemDevice, bool Microphone, string? MicrophoneDevice) wanted)
    {
        if (wanted.System != _current.System || wanted.SystemDevice != _current.SystemDevice)
        {
            Close(ref _system);
            _systemPeak = 0f;
            if (wanted.System)
                _system = Open(() =>
                {
                    using var enumerator = new MMDeviceEnumerator();
                    return new WasapiLoopbackCapture(AudioDevices.OpenPlaybackDevice(enumerator, wanted.SystemDevice));
                }, peak => Max(ref _systemPeak, peak));
        }

        if (wanted.Microphone != _current.Microphone || wanted.MicrophoneDevice != _current.MicrophoneDevice)
        {
            Close(ref _microphone);
            _microphonePeak = 0f;
            if (wanted.Microphone)
                _microphone = Open(() =>
                {
                    if (string.IsNullOrEmpty(wanted.MicrophoneDevice)) return new WasapiCapture();
                    using var enumerator = new MMDeviceEnumerator();
                    return new WasapiCapture(enumerator.GetDevice(wanted.MicrophoneDevice));
                }, peak => Max(ref _microphonePeak, peak));
        }

        _current = wanted;
    }

    private static IWaveIn? Open(Func<IWaveIn> create, Action<float> report)
    {
        IWaveIn? device = null;
        try
        {
            device = create();
            var format = device.WaveFormat;
            // Peak only — no decode to stereo, resample or encode happens here. This runs on
            // the user's interactive desktop next to a screen recorder, and has to stay cheap.
            device.DataAvailable += (_, e) => report(Peak(e.Buffer, e.BytesRecorded, format));
            device.StartRecording();
            return device;
        }
        catch (Exception)
        {
            try { device?.Dispose(); } catch { }
            return null;
        }
    }

    private static void Close(ref IWaveIn? capture)
    {
        var local = capture;
        capture = null;
        if (local is null) return;
        try { local.StopRecording(); } catch { }
        try { local.Dispose(); } catch { }
    }

    /// <summary>
    /// Cheapest possible level: scan the samples for the largest magnitude. Covers
    /// the formats WASAPI actually delivers (IEEE float and 16/32-bit integer PCM).
    /// </summary>
    private static float Peak(byte[] buffer, int bytes, WaveFormat format)
    {
        var peak = 0f;

        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible ext && ext.ToStandardWaveFormat().Encoding == WaveFormatEncoding.IeeeFloat);

        if (isFloat && format.BitsPerSample == 32)
        {
            for (var i = 0; i + 4 <= bytes; i += 4)
            {
                var v = Math.Abs(BitConverter.ToSingle(buffer, i));
                if (v > peak) peak = v;
            }
        }
        else if (format.BitsPerSample == 16)
        {
            for (var i = 0; i + 2 <= bytes; i += 2)
            {
                var v = Math.Abs(BitConverter.ToInt16(buffer, i) / 32768f);
                if (v > peak) peak = v;
            }
        }
        else if (format.BitsPerSample == 32)
        {
            for (var i = 0; i + 4 <= bytes; i += 4)
            {
                var v = Math.Abs(BitConverter.ToInt32(buffer, i) / 2147483648f);
                if (v > peak) peak = v;
            }
        }

        return Math.Min(1f, peak);
    }

    private static void Max(ref float target, float value)
    {
        float seen;
        do
        {
            seen = Volatile.Read(ref target);
            if (value <= seen) return;
        }
        while (Interlocked.CompareExchange(ref target, value, seen) != seen);
    }

    public void Dispose() => _ = StopAsync();
}
