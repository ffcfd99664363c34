using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace ScreenRecorder.Services.Licensing;

/// <summary>
/// What the licensing endpoint said about this key and device.
/// </summary>
public sealed record LicenseAnswer
{
    public bool Success { get; init; }

    public bool Valid { get; init; }

    /// <summary>
    /// null when the server did not send it.
    /// </summary>
    public bool? Found { get; init; }

    /// <summary>
    /// true when the licence itself is lapsed.
    /// </summary>
    public bool Expired { get; init; }

    /// <summary>
    /// null when the server did not send it.
    /// </summary>
    public bool? DeviceMatch { get; init; }

    public string Status { get; init; } = "";
    public string Message { get; init; } = "";

    public string Expiry { get; init; } = "";

    public string LicenseType { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string LicenseKey { get; init; } = "";

    public int ActiveDevices { get; init; }
    public int MaxDevices { get; init; }

    /// <summary>
    /// The server moved this device's seat onto the id sent.
    /// </summary>
    public bool Rebound { get; init; }

    public IReadOnlyList<LicensedDevice> Devices { get; init; } =
        Array.Empty<LicensedDevice>();

    /// <summary>
    /// Whether the answer accepts the key — either success: true or valid: true.
    /// </summary>
    public bool IsAccepted => Success || Valid;

    /// <summary>
    /// Reads the licensing web app's JSON answer.
    /// </summary>
    public static LicenseAnswer Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("Not an object");

        var devices = new List<LicensedDevice>();
        if (root.TryGetProperty("devices", out var list) &&
            list.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in list.EnumerateArray())
            {
                if (d.ValueKind != JsonValueKind.Object) continue;
                devices.Add(new LicensedDevice(
                    Text(d, "name"), Text(d, "os"),
                    Text(d, "activated"), Text(d, "last_seen")));
            }
        }

        return new LicenseAnswer
        {
            Success = Flag(root, "success") ?? false,
            Valid = Flag(root, "valid") ?? false,
            Found = Flag(root, "found"),
            Expired = Flag(root, "expired") ?? false,
            DeviceMatch = Flag(root, "device_match"),
            Status = Text(root, "status").ToUpperInvariant(),
            Message = Text(root, "message"),
            Expiry = Text(root, "expiry") is { Length: > 0 } e ? e : Text(root, "expiry_date"),
            LicenseType = Text(root, "license_type"),
            CustomerName = Text(root, "customer_name"),
            LicenseKey = Text(root, "license_key"),
            ActiveDevices = Number(root, "active_count"),
            MaxDevices = Number(root, "max_devices"),
            Rebound = Flag(root, "seat_moved") == true || (Flag(root, "rebound") ?? false),
            Devices = devices,
        };
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()!.Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        } : "";

    private static bool? Flag(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => v.GetString() is "1" or "true" or "True",
            _ => null,
        };
    }

    /// <summary>
    /// Numbers arrive as JSON numbers or as strings.
    /// </summary>
    private static int Number(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        return v.ValueKind == JsonValueKind.String &&
               int.TryParse(v.GetString(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out n)
            ? n : 0;
    }
}
