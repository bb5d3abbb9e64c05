/*
 * Client end of the service's admin pipe: one connection per request, one AdminRequest frame out
 * and one AdminResponse frame back. Throws when the service cannot be reached or does not answer,
 * which the window shows as a service connection error.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using AirTouch.Shared;

namespace AirTouch.App;

public static class AdminPipeClient
{
    private const int ConnectTimeoutMs = 3000;

    /// <summary>
    /// Sends one admin action; data, when given, is serialized with ProtocolJson options.
    /// </summary>
    public static async Task<AdminResponse> SendAsync(string action, object? data = null)
    {
        using var pipe = new NamedPipeClientStream(".", AirTouchConstants.AdminPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ConnectTimeoutMs);
        JsonElement? payload = data is null ? null : JsonSerializer.SerializeToElement(data, ProtocolJson.Options);
        await FrameCodec.WriteFrameAsync(pipe, new AdminRequest(action, payload));
        var json = await FrameCodec.ReadFrameJsonAsync(pipe)
            ?? throw new IOException("The service closed the admin pipe without answering.");
        return JsonSerializer.Deserialize<AdminResponse>(json, ProtocolJson.Options)
            ?? throw new InvalidDataException("Empty admin response.");
    }
}
