using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ScreenRecorder.Audio;

/// <summary>
/// WASAPI loopback delivers no packets when nothing is rendering through the device's
/// audio engine. Holding one tiny silent render stream open keeps the engine running,
/// which gives the loopback client something to tap.
/// </summary>
public sealed class SilentPlaybackKeepAlive : IDisposable
{
    private readonly string? _deviceId;
    private WasapiOut? _output;
    private MMDevice? _device;

    public SilentPlaybackKeepAlive(string? deviceId = null) => _deviceId = deviceId;

    public string? Error { get; private set; }
    public bool IsRunning => _output != null;

    public void Start()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Shared mode with the device's native format: exclusive mode would block the
            // very applications we are trying to tap.
            _device = AudioDevices.OpenPlaybackDevice(enumerator, _deviceId);
            _output = new WasapiOut(_device, AudioClientShareMode.Shared, false, 100);
            _output.Init(new SilenceProvider(_output.OutputWaveFormat));
            _output.Play();
        }
        catch (Exception ex)
        {
            Error = "Could not keep the audio output active: " + ex.Message;
            Stop();
        }
    }

    private void Stop()
    {
        try { _output?.Stop(); } catch { }
        try { _output?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _output = null;
        _device = null;
    }

    public void Dispose() => Stop();
}
