/*
 * Record types for IPC: credentials passed to the Windows sign-in component, and admin requests
 * whose payload stays as raw JSON.
 */
using System.Text.Json;

namespace AirTouch.Shared;

/// <summary>
/// Agent → Credential Provider IPC message.
/// </summary>
public sealed record UnlockIpcMessage(
    string Type,
    string? Domain,
    string? Username,
    string? Password,
    string? Scenario);

/// <summary>
/// Admin request envelope.
/// </summary>
public sealed record AdminRequest(string Action, JsonElement? Data = null);

/// <summary>
/// Reply to an admin request; Error and Data default to null.
/// </summary>
public sealed record AdminResponse(bool Ok, string? Error = null, object? Data = null);
