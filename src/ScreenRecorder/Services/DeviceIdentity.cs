using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// Η ταυτότητα του υπολογιστή για την άδεια.
///
/// Προτιμάται η UUID της μητρικής (SMBIOS). Αν δεν είναι χρήσιμη, χρησιμοποιούνται
/// οι σειριακοί αριθμοί. Αν λείπουν κι αυτοί, χρησιμοποιείται ο κωδικός εγκατάστασης
/// των Windows και τελικά το όνομα του υπολογιστή.
///
/// Τα αναγνωριστικά φεύγουν από τον υπολογιστή μόνο ως SHA-256 (οι πρώτοι 40
/// δεκαεξαδικοί χαρακτήρες) και ποτέ αυτούσια.
/// </summary>
public sealed record DeviceIdentity(string DeviceId, string Source,
    string BoardHash, string ModelHash, string InstallHash,
    string DeviceName, string WindowsVersion)
{
    /// <summary>
    /// Η ταυτότητα αυτού του υπολογιστή. Υπολογίζεται μία φορά, στην πρώτη χρήση,
    /// και ξαναχρησιμοποιείται σε όλα τα νήματα.
    /// </summary>
    public static DeviceIdentity ThisPc => Current.Value;

    private static readonly Lazy<DeviceIdentity> Current =
        new(Read, LazyThreadSafetyMode.ExecutionAndPublication);

    public static DeviceIdentity Read()
    {
        var smbios = SmbiosReader.Read();
        var installation = RegistryText(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")
            .Trim('{', '}').ToLowerInvariant();
        var model = ModelString(smbios);

        var uuid = IsUsableUuid(smbios.SystemUuid) ? smbios.SystemUuid : "";
        var serials = string.Join("|",
            new[] { smbios.BoardSerial, smbios.SystemSerial }.Where(IsUsableText));

        // Τον υπολογιστή τον ταυτίζει το πρώτο που υπάρχει από τα εξής:
        //   1. η UUID της μητρικής (SMBIOS),
        //   2. οι σειριακοί αριθμοί της μητρικής και του συστήματος,
        //   3. ο κωδικός εγκατάστασης των Windows (MachineGuid),
        //   4. το όνομα του υπολογιστή.

        string restrain, source;
        if (uuid.Length > 0)      { restrain = "u:" + uuid;         source = "mainboard UUID"; }
        else if (serials.Length > 0) { restrain = "s:" + serials;   source = "mainboard serial numbers"; }
        else if (installation.Length > 0) { restrain = "i:" + installation; source = "Windows installation"; }
        else                      { restrain = "n:" + Environment.MachineName.ToLowerInvariant(); source = "PC name"; }

        // Το αναγνωριστικό της μητρικής είναι η UUID ή, αν αυτή λείπει, οι σειριακοί αριθμοί.
        var board = uuid.Length > 0 ? uuid : serials;

        return new DeviceIdentity(
            DeviceId: Hash(restrain),
            Source: source,
            BoardHash: board.Length > 0 ? Hash("board:" + board) : "",
            ModelHash: model.Length > 0 ? Hash("model:" + model) : "",
            InstallHash: installation.Length > 0 ? Hash("install:" + installation) : "",
            DeviceName: Environment.MachineName,
            WindowsVersion: DescribeWindows());
    }

    /// <summary>
    /// Οι UUID που γράφουν οι κατασκευαστές στη SMBIOS ως υποκατάστατο και
    /// δεν ξεχωρίζουν κανέναν υπολογιστή.
    /// </summary>
    private static readonly HashSet<string> PlaceholderUuids = new(StringComparer.OrdinalIgnoreCase)
    {
        "00000000-0000-0000-0000-000000000000",  // μηδενικό
        "ffffffff-ffff-ffff-ffff-ffffffffffff",  // γεμάτο
        "03000200-0400-0500-0006-000700080009",
        "4c4c4544-0000-2010-8020-80c04f202020",
    };

    private static readonly string[] PlaceholderText =
    {
        "to be filled", "default string", "system serial number",
        "system product name", "base board serial number",
        "chassis serial number", "o.e.m.", "not specified", "not applicable",
        "none", "n/a", "unknown", "invalid", "0123456789", "123456789",
    };

    /// <summary>
    /// Αν η UUID της μητρικής μπορεί να ταυτίσει τον υπολογιστή, δηλαδή αν δεν
    /// είναι υποκατάστατο.
    /// </summary>
    public static bool IsUsableUuid(string uuid) =>
        uuid.Length == 36
        && !PlaceholderUuids.Contains(uuid)
        // Όχι όλα τα ψηφία ίδια.
        && uuid.Replace("-", "").Distinct().Count() > 1;

    public static bool IsUsableText(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length < 3 || trimmed.Distinct().Count() == 1)
            return false;
        // Απορρίπτονται τα γνωστά υποκατάστατα των κατασκευαστών.
        var lower = trimmed.ToLowerInvariant();
        return !PlaceholderText.Any(lower.Contains);
    }

    /// <summary>
    /// Ο κατασκευαστής και το μοντέλο της μητρικής και του συστήματος, όσα είναι
    /// χρήσιμα, χωρισμένα με «|».
    /// </summary>
    private static string ModelString(SmbiosInfo smbios) =>
        string.Join("|",
            new[]
            {
                smbios.BoardManufacturer, smbios.BoardProduct,
                RegistryText(@"SYSTEM\HardwareConfig\Current", "SystemProductName"),
                RegistryText(@"SYSTEM\HardwareConfig\Current", "SystemSKU"),
            }
            .Where(IsUsableText).Select(p => p.Trim()));

    /// <summary>
    /// Η έκδοση των Windows σε αναγνώσιμη μορφή. Από το build 22000 και μετά το
    /// μητρώο γράφει ακόμα «Windows 10», οπότε αυτό διορθώνεται σε «Windows 11».
    /// </summary>
    public static string DescribeWindows()
    {
        var product = RegistryText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        var version = RegistryText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        if (version.Length == 0)
            version = RegistryText(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");
        var build = int.TryParse(RegistryText(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"), out var b)
            ? b : Environment.OSVersion.Version.Build;
        if (product.Length == 0) product = "Windows";
        if (build >= 22000) product = product.Replace("Windows 10", "Windows 11");

        return $"{product}{(version.Length > 0 ? " " + version : "")} ({build})";
    }

    // Μια τιμή του HKLM (64-bit) ως κείμενο, ή κενό αν λείπει ή δεν διαβάζεται.
    private static string RegistryText(string path, string name)
    {
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64).OpenSubKey(path);
            return key?.GetValue(name)?.ToString()?.Trim() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static string Hash(string text) =>
        // Οι πρώτοι 40 δεκαεξαδικοί χαρακτήρες, με πεζά.
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 40).ToLowerInvariant();
}
