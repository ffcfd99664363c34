using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// Στοιχεία ταυτότητας του υπολογιστή από τον πίνακα SMBIOS του υλικολογισμικού:
/// η UUID και ο σειριακός αριθμός του συστήματος, καθώς και ο κατασκευαστής,
/// το μοντέλο και ο σειριακός αριθμός της μητρικής.
/// </summary>
public sealed record SmbiosInfo(string SystemUuid, string SystemSerial,
    string BoardManufacturer, string BoardProduct, string BoardSerial)
{
    public static readonly SmbiosInfo Empty = new("", "", "", "", "");
}

public static class SmbiosReader
{
    private const uint Rsmb = 0x52534D42;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint providerSignature, uint tableId, byte[]? buffer, uint bufferSize);

    public static SmbiosInfo Read()
    {
        // Δύο κλήσεις: πρώτα το μέγεθος, μετά ο πίνακας. Σε κάθε αποτυχία
        // επιστρέφονται κενά στοιχεία.
        try
        {
            var wanted = GetSystemFirmwareTable(Rsmb, 0, null, 0);
            if (wanted == 0)
                return SmbiosInfo.Empty;

            var buffer = new byte[(int)wanted];
            if (GetSystemFirmwareTable(Rsmb, 0, buffer, wanted) == 0)
                return SmbiosInfo.Empty;

            // Οι πρώτοι 8 byte είναι η κεφαλίδα· ακολουθούν οι δομές SMBIOS.
            return Parse(buffer.AsSpan(8));
        }
        catch (Exception)
        {
            return SmbiosInfo.Empty;
        }
    }

    /// <summary>
    /// Διατρέχει τις δομές του πίνακα και κρατά τους τύπους 1 (σύστημα) και 2
    /// (μητρική). Σταματά στον τύπο 127 («Τέλος πίνακα») ή σε δομή που δεν
    /// χωράει στον πίνακα.
    /// </summary>
    public static SmbiosInfo Parse(ReadOnlySpan<byte> table)
    {
        string uuid = "", boardSerial = "", boardManufacturer = "", boardProduct = "", systemSerial = "";
        int i = 0;
        while (i + 4 <= table.Length)
        {
            byte type = table[i];
            byte length = table[i + 1];
            if (length < 4 || i + length > table.Length) break;

            var area = table.Slice(i, length);

            // Μετά τη δομή ακολουθούν τα κείμενά της, το καθένα με μηδενικό στο
            // τέλος, και η ενότητα κλείνει με δύο διαδοχικά μηδενικά.
            int stringsStart = i + length;
            int end = stringsStart;
            while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0))
                end++;
            var strings = SplitStrings(table.Slice(stringsStart, Math.Min(end + 1, table.Length) - stringsStart));

            if (type == 1 && length >= 25) // σύστημα
            {
                systemSerial = StringAt(strings, area[7]);
                uuid = new Guid(area.Slice(8, 16)).ToString("D");
            }
            else if (type == 2 && length >= 8) // μητρική
            {
                boardManufacturer = StringAt(strings, area[4]);
                boardProduct = StringAt(strings, area[5]);
                boardSerial = StringAt(strings, area[7]);
            }
            else if (type == 127) // «Τέλος πίνακα»
            {
                break;
            }

            i = end + 2;
        }

        return new SmbiosInfo(uuid, systemSerial, boardManufacturer, boardProduct, boardSerial);
    }

    private static List<string> SplitStrings(ReadOnlySpan<byte> area)
    {
        var result = new List<string>();
        int start = 0;
        for (int i = 0; i < area.Length; i++)
        {
            if (area[i] != 0) continue;
            // Κενό κείμενο (διαδοχικά μηδενικά) δεν προστίθεται.
            if (i > start)
                result.Add(System.Text.Encoding.ASCII.GetString(area.Slice(start, i - start)).Trim());
            start = i + 1;
        }
        return result;
    }

    /// <summary>
    /// Οι δείκτες κειμένων της SMBIOS αρχίζουν από το 1· το 0 σημαίνει ότι δεν
    /// υπάρχει κείμενο.
    /// </summary>
    private static string StringAt(List<string> strings, byte index) =>
        index > 0 && index <= strings.Count ? strings[index - 1] : "";
}
