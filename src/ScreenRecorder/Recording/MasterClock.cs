using System.Diagnostics;

namespace ScreenRecorder.Recording;

/// <summary>
/// Single latency/time reference for audio + video, built on Stopwatch (high perf counter).
/// PTS logic derives from monotonic real time rather than relative scaling of GPU frame intervals.
/// </summary>
public sealed class MasterClock
{
    private readonly Stopwatch _stopwatch = new();
    private readonly object _sync = new();
    private TimeSpan _completed = TimeSpan.Zero;

    public void Start()
    {
        lock (_sync)
        {
            _completed = TimeSpan.Zero;
            _stopwatch.Restart();
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (!_stopwatch.IsRunning) return;
            _stopwatch.Stop();
            _completed += _stopwatch.Elapsed;
            _stopwatch.Reset();
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_stopwatch.IsRunning) return;
            _stopwatch.Restart();
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_stopwatch.IsRunning)
            {
                _completed += _stopwatch.Elapsed;
                _stopwatch.Reset();
            }
        }
    }

    public bool IsPaused { get { lock (_sync) return !_stopwatch.IsRunning; } }

    public TimeSpan Elapsed { get { lock (_sync) return _completed + _stopwatch.Elapsed; } }

    public double ElapsedSeconds => Elapsed.TotalSeconds;
}
