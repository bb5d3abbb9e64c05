/*
 * Fixed string constants for pairing and unlock failures; being const, their values are copied
 * into every assembly that references them, so changing one needs those assemblies rebuilt.
 */
namespace AirTouch.Shared;

/// <summary>
/// Stable error codes used in pairing/unlock responses.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// Every value uses an ERR_ prefix in upper snake case.
    /// </summary>
    public const string InvalidPairToken = "ERR_INVALID_PAIR_TOKEN";
    public const string DeviceNotPaired = "ERR_DEVICE_NOT_PAIRED";
    public const string ChallengeExpired = "ERR_CHALLENGE_EXPIRED";
    public const string SignatureInvalid = "ERR_SIGNATURE_INVALID";
    public const string PcNotLocked = "ERR_PC_NOT_LOCKED";
    public const string NoCredential = "ERR_NO_CREDENTIAL";
    public const string CpNotReady = "ERR_CP_NOT_READY";
    public const string RateLimited = "ERR_RATE_LIMITED";
    public const string QuotaExceeded = "ERR_QUOTA_EXCEEDED";
}
