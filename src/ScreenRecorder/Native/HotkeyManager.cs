using System.Windows.Interop;
using ScreenRecorder.Models;

namespace ScreenRecorder.Native;

/// <summary>
/// The three global hotkeys, registered with RegisterHotKey on the main window so they work while
/// another program has the focus. WM_HOTKEY arrives on the window's UI thread, so the events are
/// raised there.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    const int StartStopId = 1, PauseResumeId = 2, SelectAreaId = 3;

    nint _hwnd;
    HwndSource? _source;
    RecordingSettings? _settings;
    readonly List<int> _registered = new();
    List<(string name, HotkeyGesture gesture)> _unavailable = new();

    public event Action? StartStopPressed, PauseResumePressed, SelectAreaPressed;

    /// <summary>
    /// The hotkeys the last Apply could not register, most likely because another program holds
    /// them. <c>name</c> is the setting's property name (nameof(RecordingSettings.StartStopHotkey)
    /// and so on), so a caller can tell which of its rows is taken.
    /// </summary>
    public IReadOnlyList<(string name, HotkeyGesture gesture)> Unavailable => _unavailable;

    /// <summary>True while the settings window reads a typed combination, so it does not fire.</summary>
    public bool IsSuspended { get; private set; }

    public void Attach(nint hwnd)
    {
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// Registers the settings' three hotkeys in place of the ones held before. Returns false when
    /// any could not be registered (see <see cref="Unavailable"/>). While suspended, or before
    /// <see cref="Attach"/>, it only remembers the settings for <see cref="Resume"/>.
    /// </summary>
    public bool Apply(RecordingSettings settings)
    {
        _settings = settings;
        if (IsSuspended || _hwnd == 0) return true;

        UnregisterAll();
        _unavailable = new();
        foreach (var (id, name, gesture) in new[]
                 {
                     (StartStopId, nameof(RecordingSettings.StartStopHotkey), settings.StartStopHotkey),
                     (PauseResumeId, nameof(RecordingSettings.PauseResumeHotkey), settings.PauseResumeHotkey),
                     (SelectAreaId, nameof(RecordingSettings.SelectAreaHotkey), settings.SelectAreaHotkey),
                 })
        {
            if (gesture is null) continue;
            if (NativeMethods.RegisterHotKey(_hwnd, id, gesture.Modifiers | NativeMethods.MOD_NOREPEAT, gesture.Key))
                _registered.Add(id);
            else
                _unavailable.Add((name, gesture));
        }
        return _unavailable.Count == 0;
    }

    /// <summary>Lets go of every hotkey, so the settings window can read a combination typed into it.</summary>
    public void Suspend()
    {
        IsSuspended = true;
        UnregisterAll();
    }

    /// <summary>Registers the remembered settings' hotkeys again; returns what Apply returns.</summary>
    public bool Resume()
    {
        IsSuspended = false;
        return _settings is null || Apply(_settings);
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
        _source = null;
    }

    void UnregisterAll()
    {
        foreach (var id in _registered) NativeMethods.UnregisterHotKey(_hwnd, id);
        _registered.Clear();
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != NativeMethods.WM_HOTKEY) return 0;

        var pressed = (int)wParam switch
        {
            StartStopId => StartStopPressed,
            PauseResumeId => PauseResumePressed,
            SelectAreaId => SelectAreaPressed,
            _ => null,
        };
        if (pressed is null) return 0;

        handled = true;
        pressed();
        return 0;
    }
}
