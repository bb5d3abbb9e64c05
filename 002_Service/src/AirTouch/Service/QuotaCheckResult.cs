namespace AirTouch.Service;

/// <summary>Outcome of a quota check.</summary>
public sealed record QuotaCheckResult(
    bool Allowed,
    int Limit,
    int Used,
    int Remaining,
    string? ProUrl);
