/*
 * Sends each JSON message as a 4-byte big-endian length followed by the UTF-8 body.
 * WriteFrameAsync serializes with ProtocolJson options and flushes after each frame.
 * ReadFrameJsonAsync returns the raw JSON text for the caller to deserialize, or null if the
 * stream ends before a whole frame arrives.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace AirTouch.Shared
{
    public static class FrameCodec
    {
        public static async Task WriteFrameAsync<T>(Stream stream, T message, CancellationToken ct = default)
        {
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options);
            // The size is checked before anything is written, so an oversized message leaves the
            // stream untouched.
            if (payload.Length > AirTouchConstants.MaxFrameBytes)
            {
                throw new InvalidOperationException($"Frame exceeds max size ({payload.Length} bytes).");
            }
            byte[] header = new byte[4];
            // For example, a 300-byte body gives header bytes 00 00 01 2C.
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)payload.Length);
            await stream.WriteAsync(header, ct);
            await stream.WriteAsync(payload, ct);
            await stream.FlushAsync(ct);
        }

        public static async Task<string?> ReadFrameJsonAsync(Stream stream, CancellationToken ct = default)
        {
            byte[] header = new byte[4];
            if (!(await ReadExactAsync(stream, header, ct)))
            {
                return null;
            }

            uint length = BinaryPrimitives.ReadUInt32BigEndian(header);
            // Zero is rejected along with oversize, and the check runs before allocation, so a bad
            // header cannot force a large buffer.
            if (length == 0 || length > AirTouchConstants.MaxFrameBytes)
            {
                throw new InvalidDataException($"Invalid frame length: {length}");
            }

            byte[] buffer = new byte[length];
            if (!(await ReadExactAsync(stream, buffer, ct)))
            {
                // A stream that closes mid-body is treated the same as a clean close, not as an
                // error.
                return null;
            }

            return Encoding.UTF8.GetString(buffer);
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct);
                // A read of zero bytes means end of stream; partial reads keep accumulating until
                // the buffer is full.
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }
    }
}
