using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using ScreenRecorder.Models;
using ScreenRecorder.Native;
using ScreenRecorder.ViewModels;

namespace ScreenRecorder.Views;

/// <summary>
/// The settings the main window's cards leave out. Edits go straight into the shared settings,
/// so there is nothing to apply or cancel. While a hotkey box has the keyboard focus the global
/// hotkeys are suspended, so a combination typed into it is read here instead of firing.
/// </summary>
public partial class SettingsWindow : Window
{
    readonly MainViewModel _viewModel;
    readonly HotkeyManager _hotkeys;

    public SettingsWindow(MainViewModel viewModel, HotkeyManager hotkeys)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _hotkeys = hotkeys;
        DataContext = viewModel;

        // A hotkey already refused at startup is what brings many people here.
        ShowTaken();
    }

    void OnHotkeyBoxFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        _hotkeys.Suspend();
        Note("Press the new combination with Ctrl, Alt or Win. Esc leaves it as it is.", "TextSecondary");
    }

    /// <summary>Also runs when the window loses the focus, so the hotkeys never stay off while another app is in use.</summary>
    void OnHotkeyBoxLeft(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_hotkeys.Resume()) Note("", "TextSecondary");
        else ShowTaken();
    }

    /// <summary>Reads a typed combination into the hotkey setting named by the box's Tag.</summary>
    void OnHotkeyBoxKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        // Tab and Shift+Tab still move between controls.
        if (key == Key.Tab && (modifiers & ~ModifierKeys.Shift) == 0) return;

        e.Handled = true;
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            DoneButton.Focus();
            return;
        }

        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

        // Without Ctrl, Alt or Win the key would stop typing in every other app.
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
        {
            Note("Hold Ctrl, Alt or Win with the key.", "WarningText");
            return;
        }

        // ModifierKeys' Alt, Control, Shift and Windows bits are Win32's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.
        var gesture = new HotkeyGesture((uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
        var name = (string)((FrameworkElement)sender).Tag;

        // RegisterHotKey would refuse the second use and blame another app, so it is said here.
        foreach (var (other, does) in Rows)
        {
            if (other != name && Get(other) == gesture)
            {
                Note($"{gesture.DisplayName} already {does} — choose another.", "WarningText");
                return;
            }
        }

        Set(name, gesture);
        Note("", "TextSecondary");
    }

    static readonly (string Name, string Does)[] Rows =
    [
        (nameof(RecordingSettings.StartStopHotkey), "starts and stops recording"),
        (nameof(RecordingSettings.PauseResumeHotkey), "pauses and resumes"),
        (nameof(RecordingSettings.SelectAreaHotkey), "selects an area"),
    ];

    HotkeyGesture Get(string name) => name switch
    {
        nameof(RecordingSettings.StartStopHotkey) => _viewModel.Settings.StartStopHotkey,
        nameof(RecordingSettings.PauseResumeHotkey) => _viewModel.Settings.PauseResumeHotkey,
        _ => _viewModel.Settings.SelectAreaHotkey,
    };

    void Set(string name, HotkeyGesture gesture)
    {
        var settings = _viewModel.Settings;
        switch (name)
        {
            case nameof(RecordingSettings.StartStopHotkey): settings.StartStopHotkey = gesture; break;
            case nameof(RecordingSettings.PauseResumeHotkey): settings.PauseResumeHotkey = gesture; break;
            default: settings.SelectAreaHotkey = gesture; break;
        }
    }

    void ShowTaken() =>
        Note(string.Join("\n", _hotkeys.Unavailable.Select(u => u.gesture.DisplayName + " is in use by another app — choose another.")),
            "WarningText");

    void Note(string text, string brush)
    {
        HotkeyNote.Text = text;
        HotkeyNote.Foreground = (Brush)FindResource(brush);
        HotkeyNote.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Escape closes the dialog. It is read as the key bubbles up, so an open drop-down and a
    /// hotkey box (where it leaves the box) take it first.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Closing with a hotkey box focused must not leave the hotkeys off. A hotkey still taken is
    /// said on the main window's status line, as at startup, since this window's note goes with it;
    /// once every hotkey is registered, that line is cleared.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_hotkeys.IsSuspended) _hotkeys.Resume();

        if (_hotkeys.Unavailable.Count > 0)
        {
            _viewModel.StatusText = "Hotkey " + string.Join(", ", _hotkeys.Unavailable.Select(u => u.gesture.DisplayName))
                + " is in use by another app — choose another in Settings";
        }
        else
        {
            _viewModel.StatusText = "";
        }

        base.OnClosed(e);
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
