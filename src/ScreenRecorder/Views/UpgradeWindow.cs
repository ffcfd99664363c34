using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ScreenRecorder.Services;
using ScreenRecorder.Services.Licensing;

namespace ScreenRecorder.Views;

/// <summary>
/// The upgrade page shows what Pro adds, a field for a licence key and a link to buy one.
///
/// When a key has no activations left, the page lists the PCs that already use it.
/// </summary>
public partial class UpgradeWindow : Window
{
    private readonly LicenseService _license;

    /// <summary>True when a key was accepted, so the caller can tell the user Pro is on.</summary>
    public bool KeyActivated { get; private set; }

    /// <summary>Single-flight guard: nothing to add if a check is already running, and trying again early helps no one.</summary>
    private bool _busy;

    public UpgradeWindow(LicenseService license)
    {
        InitializeComponent();
        _license = license;

        SupportEmailRun.Text = AppInfo.SupportEmail;
        BuyButton.Visibility = AppInfo.BuyUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A key that stopped working says so here, and gives the customer the key back
        // to retry with. One that was never there shows the plain upgrade page instead.
        if (license.Record is { } stored && license.Plan is Plan.Free)
        {
            IntroText.Text = stored.LastStatus == "expired"
                || stored.IsExpiredOn(DateTime.Now)
                ? "Your Pro license has expired, so Ixralix is on the free plan. Pro adds:"
                : "Pro is not active on this PC any more, so Ixralix is on the free plan. Pro adds:";
            KeyBox.Text = stored.Key;
        }

        // Straight into the key field, so pasting a licensed key needs no click.
        Loaded += (_, _) => KeyBox.Focus();
    }

    private async void OnActivateClick(object sender, RoutedEventArgs e) => await ActivateAsync();

    private async Task ActivateAsync()
    {
        if (_busy) return;
        _busy = true;
        ActivateButton.IsEnabled = false;
        KeyBox.IsEnabled = false;
        ShowResult("Checking the key…", "TextSecondary");

        var key = KeyBox.Text;
        ActivationResult result;
        try
        {
            result = await Task.Run(() => _license.ActivateAsync(key));
        }
        catch (Exception ex)
        {
            // ActivateAsync already turns failures into a result, so this catches only
            // the unexpected cases, such as a bug in the licensing code. A plain refusal
            // is better than a crash dialog when the licensing code itself has failed.
            result = new ActivationResult(ActivationOutcome.Refused, "Activation failed: " + ex.Message, Array.Empty<LicensedDevice>());
        }
        finally
        {
            _busy = false;
            ActivateButton.IsEnabled = true;
            KeyBox.IsEnabled = true;
        }

        if (result.Succeeded)
        {
            KeyActivated = true;
            ShowResult("✓ " + result.Message, "MeterFill");
            // Leave the note on screen long enough to read, then get out of the way.
            await Task.Delay(1200);
            Close();
        }
        else if (result.Outcome is ActivationOutcome.SlotsFull)
        {
            ShowSlotsFull(result);
        }
        else
        {
            ShowResult(result.Message, result.Outcome is ActivationOutcome.IncompleteKey or ActivationOutcome.Offline
                ? "WarningText" : "RecordRedHover");
            KeyBox.Focus();
        }
    }

    private void ShowResult(string message, string brushKey)
    {
        ResultText.Text = message;
        ResultText.Foreground = (Brush)FindResource(brushKey);
        ResultText.Visibility = Visibility.Visible;
    }

    /// <summary>The activation-limit page: the PCs already on this key, and either move one or retry.</summary>
    private void ShowSlotsFull(ActivationResult result)
    {
        var devices = result.Devices;
        SlotsTitle.Text = result.Message;
        SlotsIntro.Text = $"Your license covers {(devices.Count > 0 ? LicenseService.Pcs(devices.Count) : "a set number of PCs")}. "
            + $"This one, {DeviceIdentity.ThisPc.DeviceName}, is not one of them, so it needs a free slot.";

        DeviceList.ItemsSource = devices.Select(d => new
        {
            d.Name,
            Detail = string.Join(" · ", new[] { ShortWindows(d.Windows), d.Activated.Length > 0 ? "activated " + Day(d.Activated) : "" }
                .Where(p => p.Length > 0)),
            Used = d.LastSeen.Length > 0 ? "Used " + Ago(d.LastSeen) : "",
        }).ToList();

        OfferPanel.Visibility = Visibility.Collapsed;
        SlotsPanel.Visibility = Visibility.Visible;
        CopiedText.Visibility = Visibility.Collapsed;
    }

    /// <summary>"Microsoft Windows 11 Pro 24H2 (64-bit)" to "Microsoft Windows 11 Pro": the machine detail is for support, not for a button.</summary>
    private static string ShortWindows(string windows)
    {
        var parts = windows.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', parts.TakeWhile(w => !w.StartsWith('(') && !(w.Length == 4 && char.IsDigit(w[0]) && w.Contains('H'))));
    }

    private static string Day(string date) =>
        DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when)
            ? when.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture) : date;

    /// <summary>Turns "2026-05-09 12:23:35" into "18 days ago", because a list of dates does not tell the user which machine is the right one.</summary>
    private static string Ago(string date)
    {
        if (!DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when))
            return date;
        var days = (int)(DateTime.Today - when.Date).TotalDays;
        return days <= 0 ? "today" : days == 1 ? "yesterday" : $"{days} days ago";
    }

    /// <summary>After a PC was freed or reinstalled: back to the key field with it, and check again.</summary>
    private async void OnTryAgainClick(object sender, RoutedEventArgs e)
    {
        SlotsPanel.Visibility = Visibility.Collapsed;
        OfferPanel.Visibility = Visibility.Visible;
        await ActivateAsync();
    }

    private async void OnCopyEmailClick(object sender, RoutedEventArgs e)
    {
        // The clipboard gets busy with other processes right after a copy from another
        // one, which surfaces as a COM exception that a retry a tenth of a second later clears.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(AppInfo.SupportEmail, copy: true);
                CopiedText.Visibility = Visibility.Visible;
                return;
            }
            catch (System.Runtime.InteropServices.COMException) { await Task.Delay(50); }
        }
    }

    private async void OnBuyClick(object sender, RoutedEventArgs e)
    {
        var error = await ShellOpen.OpenAsync(ShellOpen.WebAddress(AppInfo.BuyUrl));
        if (error is not null) ShowResult(error, "WarningText");
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape closes, except while a key is being checked.
        if (e.Key is Key.Escape && !_busy)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
