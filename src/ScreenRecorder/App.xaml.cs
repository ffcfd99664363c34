using System.Windows;
using ScreenRecorder.Views;

namespace ScreenRecorder;

/// <summary>
/// The start: turns on the keyboard focus cues for every window, then opens the recorder.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        FocusCues.Register();
        new MainWindow().Show();
    }
}
