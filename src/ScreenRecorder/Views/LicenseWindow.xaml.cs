/*
 * Fills a read-only dialog from a license record and a device identity: plan, key, customer,
 * expiry, device count, last check time and device details. The key is shown masked, and the full
 * key is kept so it can be copied. The copy buttons write to the clipboard with retries and show a
 * note on success. Escape or the Close button dismisses the window.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

using ScreenRecorder.Services;
using ScreenRecorder.Services.Licensing;

namespace ScreenRecorder.Views;

/// <summary>
/// Read-only view of the registered license and of this device.
/// </summary>
public partial class LicenseWindow : Window
{
    /// <summary>
    /// The full, unmasked key, used only by the copy button.
    /// </summary>
    readonly string _key;


    public LicenseWindow(LicenseRecord record, DeviceIdentity device)
    {
        InitializeComponent();

        _key = record.Key;

        // Known types map to fixed labels, and any other type is lower-cased into the label; for
        // example, "Trial" gives "Pro · trial license".
        PlanText.Text = record.LicenseType.ToUpperInvariant() switch
        {
            "PERPETUAL" or "LIFETIME" => "Pro · lifetime license",
            "YEARLY" => "Pro · yearly license",
            "MONTHLY" => "Pro · monthly license",
            "" => "Pro · license",
            _ => $"Pro · {record.LicenseType.ToLowerInvariant()} license",
        };

        KeyText.Text = Mask(record.Key);

        NameText.Text = record.CustomerName;
        NameRow.Visibility = record.CustomerName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // An empty expiry means no end date. A value that cannot be parsed is shown as it stands
        // instead of failing.
        ExpiryText.Text = record.Expiry.Length == 0
            ? "Never"
            : DateTime.TryParse(record.Expiry, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
                ? expiry.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)
                : record.Expiry;

        DevicesText.Text = $"{record.ActiveDevices} of {record.MaxDevices} in use";
        // Hidden unless MaxDevices is positive.
        DevicesRow.Visibility = record.MaxDevices > 0 ? Visibility.Visible : Visibility.Collapsed;

        // A check from today shows only the time; an older check shows both date and time.
        CheckedText.Text = record.LastCheckedAt is { } checkedAt
            ? checkedAt.Date == DateTime.Today
                ? $"Today, {checkedAt.ToString("t", CultureInfo.CurrentCulture)}"
                : checkedAt.ToString("g", CultureInfo.CurrentCulture)
            : "Not yet";

        PcNameText.Text = device.DeviceName;
        WindowsText.Text = device.WindowsVersion;
        DeviceIdText.Text = device.DeviceId;
        SupportEmailRun.Text = AppInfo.SupportEmail;
    }

    /// <summary>
    /// Shows the key's shape without printing it in full. Groups keep their lengths; only the
    /// first and last group stay readable.
    /// </summary>
    public static string Mask(string key)
    {
        var parts = key.Split('-');
        // "ABCD-EFGH-IJKL" becomes "ABCD-••••-IJKL". With fewer than three groups, a key longer
        // than 8 characters keeps its first and last four, so a 12-character key shows 4 dots. A
        // key of 8 or fewer characters is returned unmasked.
        return parts.Length < 3
            ? key.Length > 8 ? key[..4] + new string('•', key.Length - 8) + key[^4..] : key
            : string.Join("-", parts.Select((p, i) => i == 0 || i == parts.Length - 1 ? p : new string('•', p.Length)));
    }

    async void OnCopyKeyClick(object sender, RoutedEventArgs e) => await CopyAsync(_key, "License key copied.");

    async void OnCopyEmailClick(object sender, RoutedEventArgs e)
        => await CopyAsync(AppInfo.SupportEmail, "Support email copied.");

    /// <summary>
    /// The clipboard can be held by another process, so this retries quietly a few times
    /// rather than raising an error.
    /// </summary>
    async Task CopyAsync(string text, string note)
    {
        // Up to five attempts, 50 ms apart. If every attempt fails, no note appears and no error
        // is raised.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy: true keeps the text on the clipboard after the application exits.
                Clipboard.SetDataObject(text, copy: true);
                CopiedText.Text = note;
                CopiedText.Visibility = Visibility.Visible;
                return;
            }
            catch (COMException)
            {
                await Task.Delay(50);
            }
        }
    }

    /// <summary>Escape closes the dialog.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so the key press goes no further once the dialog is closing.
            e.Handled = true;
            Close();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
