using System.Windows;
using System.Windows.Input;

using ScreenRecorder.Models;

namespace ScreenRecorder.Views;

/// <summary>The hotkeys as they are set now, and the way to the settings that change them.</summary>
public partial class ShortcutsWindow : Window
{
    readonly Action _openSettings;

    public ShortcutsWindow(RecordingSettings settings, Action openSettings)
    {
        InitializeComponent();
        DataContext = settings;
        _openSettings = openSettings;
    }

    /// <summary>Closes first: the settings open as a dialog of the main window, not on top of this one.</summary>
    void OnOpenSettingsClick(object sender, RoutedEventArgs e)
    {
        Close();
        _openSettings();
    }

    /// <summary>Escape closes the dialog.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
