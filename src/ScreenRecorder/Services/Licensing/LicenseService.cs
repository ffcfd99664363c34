using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenRecorder.Services.Licensing;

/// <summary>The answer to "is this PC licensed?" — the only question the app ever asks.</summary>
public sealed class LicenseService
{
    private readonly LicenseClient _client;
    private readonly LicenseStore _store;
    private readonly Func<DeviceIdentity> _device;
    private readonly Func<DateTime> _now;
    private LicenseRecord? _record;
    private readonly object _sync = new();

    public LicenseService(LicenseClient client, LicenseStore store,
        Func<DeviceIdentity>? device = null, Func<DateTime>? now = null)
    {
        _client = client;
        _store = store;
        _device = device ?? (() => DeviceIdentity.ThisPc);
        _now = now ?? (() => DateTime.Now);
        // Always act on what's on disk, not on what the last session believed.
        _record = store.Load();
    }

    public static LicenseService ForThisApp() =>
        new(LicenseClient.ForThisApp(), LicenseStore.ForThisApp());

    public LicenseRecord? Record { get { lock (_sync) return _record; } }

    public Plan Plan => Decide(Record, _now());

    public bool IsPro => Plan == Plan.Pro;

    public bool IsConfigured => _client.IsConfigured;

    public event Action? Changed;

    // --- the decision -----------------------------------------------------------------------

    /// <summary>
    /// Pure, so it can be tested without a license server or a clock: what does this record mean right now?
    ///
    /// Only a saved "valid" from the server whose expiry date has not passed counts as Pro.
    /// </summary>
    public static Plan Decide(LicenseRecord? record, DateTime now) =>
        record is { LastStatus: "valid" } && !record.IsExpiredOn(now) ? Plan.Pro : Plan.Free;

    // --- background check (startup) ---------------------------------------------------------

    /// <summary>
    /// Re-check the saved key against the server, quietly, at app startup. Network failure changes
    /// nothing — a briefly unreachable server must never lock a paying customer out. Two
    /// rejections in a row downgrade; one may just be a glitch.
    /// </summary>
    public async Task CheckAtStartupAsync(CancellationToken cancel = default)
    {
        var record = Record;
        if (record is null || !_client.IsConfigured) return;

        var device = _device();
        var answer = await _client.VerifyAsync(record.Key, device, record.DeviceId, cancel)
            .ConfigureAwait(false);
        if (answer is null) return;            // network down / gate closed — leave the record alone

        var now = _now();
        LicenseRecord updated;
        if (answer.Valid)
        {
            updated = Confirmed(record, answer, device, now);
        }
        else
        {
            var expired = answer.Expired || answer.Status == "EXPIRED"
                          || (answer.Expiry.Length > 0
                              && (record with { Expiry = answer.Expiry }).IsExpiredOn(now));
            var rejects = record.RejectCount + 1;
            var status = expired ? "expired"
                       : rejects >= 2 ? "invalid"   // two rejections in a row, not one glitch
                       : record.LastStatus;
            updated = record with
            {
                LastStatus = status,
                LastStatusAt = status != record.LastStatus ? now : record.LastStatusAt,
                LastCheckedAt = now,
                RejectCount = rejects,
                Expiry = answer.Expiry.Length > 0 ? answer.Expiry : record.Expiry,
            };
        }

        Replace(updated);
    }

    // --- user action: activate --------------------------------------------------------------

    /// <summary>Enter a key. Every result has a message fit for the window.</summary>
    public async Task<ActivationResult> ActivateAsync(string typedKey,
        CancellationToken cancel = default)
    {
        var key = NormaliseKey(typedKey);
        if (key.Replace("-", "").Length < 16)
            return Result(ActivationOutcome.IncompleteKey, "Enter the whole license key from your purchase email.");
        if (!_client.IsConfigured)
            return Result(ActivationOutcome.NotConfigured, "Activation is not available in this copy of Recordangle yet.");

        var device = _device();
        // Carry the slot id only when it belongs to this same key — a new key may have a free slot on this PC.
        var rebind = Record is { } current && current.Key == key ? current.DeviceId : "";

        var answer = await _client.ActivateAsync(key, device, rebind, cancel).ConfigureAwait(false);
        if (answer is null)
            return Result(ActivationOutcome.Offline, "Could not reach the license server. Check your internet connection and try again.");

        if (answer.IsAccepted)
        {
            var now = _now();
            Replace(Confirmed(new LicenseRecord { Key = key }, answer, device, now));
            var counting = answer.MaxDevices > 0
                ? $" · {answer.ActiveDevices} of {answer.MaxDevices} devices in use"
                : "";
            return Result(ActivationOutcome.Activated,
                (answer.Rebound ? "Recognised this PC — no new slot used" : "Activated on this PC") + counting);
        }

        return Classify(answer);
    }

    /// <summary>The server's refusals, as the window needs to show them. Public so the wiring can be tested offline.</summary>
    public static ActivationResult Classify(LicenseAnswer answer)
    {
        var message = answer.Message;
        var m = message.ToLowerInvariant();

        return answer.Found is false || m.Contains("not found")
            ? Result(ActivationOutcome.NotFound, "That license key was not found. Check it against your purchase email.")
            : m.Contains("not valid for this product")
                ? Result(ActivationOutcome.WrongProduct, "That key is for a different product.")
                : answer.Expired || m.Contains("expired")
                    ? Result(ActivationOutcome.Expired, "This license has expired.")
                    : answer.Status is "REVOKED"
                        or "BLOCKED"
                        or "REFUNDED"
                      || m.Contains("revoked")
                        ? Result(ActivationOutcome.Revoked, "This license is no longer active. Please contact support.")
                        : answer.Devices.Count > 0 || m.Contains("already active on") ||
                          (answer.MaxDevices > 0 && answer.ActiveDevices >= answer.MaxDevices)
                            ? new ActivationResult(ActivationOutcome.SlotsFull,
                                answer.MaxDevices > 0
                                    ? $"This key is already in use on {Pcs(answer.ActiveDevices)}."
                                    : "This key is already in use on all its PCs.", answer.Devices)
                            : Result(ActivationOutcome.Refused,
                                message.Length > 0 ? message : "The license server refused this key.");
    }

    // --- state ------------------------------------------------------------------------------

    private static LicenseRecord Confirmed(LicenseRecord record, LicenseAnswer answer,
        DeviceIdentity device, DateTime now) => record with
    {
        LastStatus = "valid",
        LastStatusAt = now,
        LastCheckedAt = now,
        RejectCount = 0,
        DeviceId = device.DeviceId,
        Expiry = answer.Expiry,
        LicenseType = answer.LicenseType.Length > 0 ? answer.LicenseType : record.LicenseType,
        CustomerName = answer.CustomerName.Length > 0 ? answer.CustomerName : record.CustomerName,
        ActiveDevices = answer.MaxDevices > 0 ? answer.ActiveDevices : record.ActiveDevices,
        MaxDevices = answer.MaxDevices > 0 ? answer.MaxDevices : record.MaxDevices,
    };

    private void Replace(LicenseRecord record)
    {
        lock (_sync) _record = record;
        _store.Save(record);
        Changed?.Invoke();
    }

    private static ActivationResult Result(ActivationOutcome outcome, string message) =>
        new(outcome, message, Array.Empty<LicensedDevice>());

    // --- shared -----------------------------------------------------------------------------

    /// <summary>Strip whitespace — the one thing done to a typed key before sending it.</summary>
    public static string NormaliseKey(string key) =>
        new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static string Pcs(int count) => count == 1 ? "1 PC" : $"{count} PCs";
}
