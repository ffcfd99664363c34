namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// Ένας υπολογιστής που έχει ενεργοποιηθεί με μια άδεια.
/// </summary>
/// <param name="Name">Το όνομα του υπολογιστή.</param>
/// <param name="Windows">Η έκδοση των Windows του υπολογιστή.</param>
/// <param name="Activated">Πότε ενεργοποιήθηκε.</param>
/// <param name="LastSeen">Πότε εμφανίστηκε τελευταία φορά.</param>
public sealed record LicensedDevice(string Name, string Windows, string Activated, string LastSeen);
