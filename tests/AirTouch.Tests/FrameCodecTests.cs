/*
 * Shared framing and JSON rules: a frame goes through a stream and back, oversized bodies are
 * refused both ways, bad lengths are refused on read, and a closed stream reads as null.
 */
using System.Buffers.Binary;
using System.Text.Json;
using AirTouch.Shared;
using Xunit;

namespace AirTouch.Tests;

public class FrameCodecTests
{
    [Fact]
    public async Task Frame_round_trips_through_a_stream_in_snake_case()
    {
        var stream = new MemoryStream();
        await FrameCodec.WriteFrameAsync(stream, new EnvelopeOut<object>(1, "PING", "r1", new { }));
        // A frame is a 4-byte big-endian length followed by the body, so the header must equal the
        // stream length minus 4.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadUInt32BigEndian(stream.ToArray()));

        stream.Position = 0;
        var json = await FrameCodec.ReadFrameJsonAsync(stream);
        // Names come out in snake_case (req_id) with no whitespace. The second read at end of
        // stream must give null rather than throw.
        Assert.Equal("""{"v":1,"type":"PING","req_id":"r1","payload":{}}""", json);
        Assert.Null(await FrameCodec.ReadFrameJsonAsync(stream));
    }

    [Fact]
    public async Task Oversized_body_is_refused_before_anything_is_written()
    {
        var stream = new MemoryStream();
        // Serialized as JSON, this string gains two quotes, so the body is MaxFrameBytes + 2
        // bytes, just over the limit. A stream length of 0 shows the check runs before the header
        // is written.
        var big = new string('x', AirTouchConstants.MaxFrameBytes);
        await Assert.ThrowsAsync<InvalidOperationException>(() => FrameCodec.WriteFrameAsync(stream, big));
        Assert.Equal(0, stream.Length);
    }

    [Theory]
    [InlineData(0u)]
    [InlineData((uint)AirTouchConstants.MaxFrameBytes + 1)]
    public async Task Zero_or_oversized_length_is_refused_on_read(uint length)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => FrameCodec.ReadFrameJsonAsync(new MemoryStream(header)));
    }

    [Fact]
    public async Task Stream_ending_mid_header_or_mid_body_reads_as_null()
    {
        // Two bytes end inside the header. The second stream's header promises 9 bytes but only 1
        // follows. Both must read as null, not as an error.
        Assert.Null(await FrameCodec.ReadFrameJsonAsync(new MemoryStream(new byte[] { 0, 0 })));
        Assert.Null(await FrameCodec.ReadFrameJsonAsync(new MemoryStream(new byte[] { 0, 0, 0, 9, (byte)'{' })));
    }

    [Fact]
    public void ProtocolJson_leaves_out_null_members()
    {
        // The expected text holds only the three given values in snake_case, so no null member may
        // appear under ProtocolJson.Options.
        var json = JsonSerializer.Serialize(new ErrorPayload(false, ErrorCodes.NoCredential, "none"), ProtocolJson.Options);
        Assert.Equal("""{"ok":false,"error_code":"ERR_NO_CREDENTIAL","error_message":"none"}""", json);
    }
}
