namespace AirTouch.Shared;

/// <summary>
/// A paired device and its public key.
/// </summary>
public sealed record PairedDeviceRecord(
    string DeviceId,
    string DeviceName,
    string OsInfo,
    string PublicKeySpkiB64,
    string KeyFingerprint,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastUnlockAt);
