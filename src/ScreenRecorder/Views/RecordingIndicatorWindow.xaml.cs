using ScreenRecorder.Native;
using ScreenRecorder.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace ScreenRecorder.Views;

/// <summary>
/// The small indicator shown while recording.
/// </summary>
public partial class RecordingIndicatorWindow : Window
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    private readonly MainViewModel _viewModel;

    public bool AllowClose { get; set; }

    public RecordingIndicatorWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        MouseLeftButtonDown += OnDragStart;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var work = SystemParameters.WorkArea;
        // ActualWidth is known only after layout, so placement waits for Loaded. With a work area
        // ending at 1920 and a 200-wide window, Left is 1696.
        Left = work.Right - ActualWidth - 24;
        Top = work.Top + 24;
    }

    /// <summary>
    /// The window handle exists only from this point on, so the capture exclusion cannot be applied
    /// in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The indicator still works on older Windows; it just isn't hidden from recordings.
        NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_EXCLUDEFROMCAPTURE);
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // The mouse button was no longer pressed; nothing to move.
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close is refused only while recording and only when AllowClose is unset.
        if (!AllowClose && _viewModel.IsRecording)
        {
            // The owning window controls the lifecycle during a recording.
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }
}
