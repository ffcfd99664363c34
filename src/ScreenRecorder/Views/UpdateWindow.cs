using System.Windows;
using System.Windows.Input;
using ScreenRecorder.ViewModels;

namespace ScreenRecorder.Views;

/// <summary>
/// The updates sheet. Every button on it closes it. Closing it while a check or a
/// download is still running cancels that work.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateViewModel _updates;

    public UpdateWindow(UpdateViewModel updates)
    {
        InitializeComponent();
        _updates = updates;
        DataContext = updates;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_updates.State is UpdateState.Checking or UpdateState.Downloading)
            _updates.Cancel();
        base.OnClosed(e);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
