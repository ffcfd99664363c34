namespace ScreenRecorder.Services.Licensing;

/// <summary>The plan this install runs on.</summary>
public enum Plan { Free, Pro }

/// <summary>Why a key is sent to the server: the quiet check at startup, or the user activating it.</summary>
public enum LicenseReason { Startup, Activate }

/// <summary>How an activation ended, so the window can choose its wording and colour.</summary>
public enum ActivationOutcome
{
    Activated,
    IncompleteKey,
    NotConfigured,
    Offline,
    NotFound,
    WrongProduct,
    Expired,
    Revoked,
    SlotsFull,
    Refused,
}
