/*
 * Shared serializer settings: property names become snake_case, so ReqId is written as req_id, and
 * null members are omitted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AirTouch.Shared
{
    public static class ProtocolJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
