namespace AirTouch.Service;

/// <summary>Outcome of a license action.</summary>
public sealed record LicenseOperationResult(
    bool Ok,
    string? Message,
    object? Details = null);
