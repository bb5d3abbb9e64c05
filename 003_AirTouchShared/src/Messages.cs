/*
 * Incoming envelopes keep Payload as a raw JsonElement so it can be parsed once Type is known;
 * outgoing envelopes carry a typed payload; ErrorPayload describes a failed request.
 */
using System.Text.Json;

namespace AirTouch.Shared
{
    public sealed record Envelope(
        int V,
        string Type,
        string ReqId,
        JsonElement Payload
    );

    public sealed record EnvelopeOut<T>(
        int V,
        string Type,
        string ReqId,
        T Payload
    );

    public sealed record ErrorPayload(
        bool Ok,
        string ErrorCode,
        string ErrorMessage,
        string? QuotaReason = null,
        int? QuotaLimit = null,
        object? Entitlement = null
    );
}
