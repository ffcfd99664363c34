using System.Windows;

using ScreenRecorder.Services;
using ScreenRecorder.ViewModels;

namespace ScreenRecorder.Views;

/// <summary>Version, links and notices.</summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Supplied by the opener and invoked only after this dialog has closed.
    /// </summary>
    readonly Action _checkForUpdates;

    public AboutWindow(UpdateViewModel updates, Action checkForUpdates)
    {
        InitializeComponent();
        DataContext = updates;
        _checkForUpdates = checkForUpdates;

        Title = $"About {AppInfo.Name}";

        TaglineText.Visibility = Shown(AppInfo.Tagline);

        // Empty when there is no build date, so the version line then ends at "64-bit". Invariant
        // culture keeps the month abbreviation the same on every system.
        string built = AppInfo.BuildDate is { } when
            ? $" · built {when.ToString("d MMM yyyy, HH:mm",
                System.Globalization.CultureInfo.InvariantCulture)}"
            : "";

        VersionLine.Text = $"Version {AppInfo.Version} · 64-bit{built}";

        PublisherRow.Visibility = Shown(AppInfo.Publisher);
        CopyrightRow.Visibility = Shown(AppInfo.Copyright);
        WebsiteRow.Visibility = Shown(AppInfo.Website);

        // The summed length is zero only when all three strings are empty, which matches the three
        // row checks above.
        PublisherBox.Visibility = AppInfo.Publisher.Length + AppInfo.Copyright.Length + AppInfo.Website.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    static Visibility Shown(string value) => value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Closes this dialog and then checks for updates.</summary>
    void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
        // Closing first means the callback runs with this dialog already gone.
        Close();
        _checkForUpdates();
    }

    async void OnWebsiteClick(object sender, RoutedEventArgs e)
        => Report(await ShellOpen.OpenAsync(ShellOpen.WebAddress(AppInfo.Website)));

    async void OnNoticesClick(object sender, RoutedEventArgs e)
        => Report(await ShellOpen.OpenAsync(AppInfo.NoticesPath));

    async void OnSettingsFolderClick(object sender, RoutedEventArgs e)
        => Report(await ShellOpen.OpenFolderAsync(AppInfo.SettingsFolder));

    void Report(string? problem)
    {
        // IsLoaded skips the warning if the window was closed while the open call was being
        // awaited.
        if (problem is not null && IsLoaded)
        {
            System.Windows.MessageBox.Show(this, problem, AppInfo.Name,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
