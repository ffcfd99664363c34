using System.Globalization;
using System.Windows;
using System.Windows.Input;

using ScreenRecorder.Models;
using ScreenRecorder.Services;

namespace ScreenRecorder.Views;

/// <summary>What a finished recording wrote and where, with the ways to open it.</summary>
public partial class SummaryWindow : Window
{
    readonly string _file;
    readonly string _folder;

    public SummaryWindow(RecordingSummary summary)
    {
        InitializeComponent();

        // The caller shows this without an owner; the main window, once shown, keeps it centred and in front.
        if (Application.Current?.MainWindow is { IsVisible: true } main) Owner = main;

        _file = summary.FilePath;
        _folder = Path.GetDirectoryName(summary.FilePath) ?? "";

        FileText.Text = Path.GetFileName(summary.FilePath);
        FolderText.Text = _folder;

        // Total hours, so a recording past a day does not read as a short one.
        var d = summary.Duration;
        DurationText.Text = $"{(int)d.TotalHours:00}:{d.Minutes:00}:{d.Seconds:00}";

        SizeText.Text = (summary.FileSizeBytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        FrameText.Text = $"{summary.Width} × {summary.Height}";

        if (summary.Warnings.Count > 0)
        {
            WarningsText.Text = string.Join("\n", summary.Warnings);
            WarningsText.Visibility = Visibility.Visible;
        }
    }

    async void OnOpenFileClick(object sender, RoutedEventArgs e) => Report(await ShellOpen.OpenAsync(_file));

    async void OnOpenFolderClick(object sender, RoutedEventArgs e) => Report(await ShellOpen.OpenFolderAsync(_folder));

    void Report(string? problem)
    {
        if (problem is not null && IsLoaded)
        {
            System.Windows.MessageBox.Show(this, problem, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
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
