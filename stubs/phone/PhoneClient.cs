/*
 * STAND-IN for the phone app's protocol client (the phone app is not part of this code): one TLS
 * session to the service with the certificate pinned to the QR's cert_sha256, request/reply frames,
 * and the challenge-signature proof that UNLOCK, LOCK and AUTO_LOCK need.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AirTouch.Shared;

namespace AirTouch.Stubs;

/// <summary>One phone session to the service.</summary>
public sealed class PhoneClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private int _nextReqId;

    private PhoneClient(TcpClient tcp, SslStream ssl) => (_tcp, _ssl) = (tcp, ssl);

    /// <summary>Connects to host:port; the TLS handshake fails unless the server's certificate hashes to certSha256.</summary>
    public static async Task<PhoneClient> ConnectAsync(string host, int port, string certSha256, CancellationToken ct = default)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, ct);
            var ssl = new SslStream(tcp.GetStream(), false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "AirTouch",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null &&
                    string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), certSha256, StringComparison.OrdinalIgnoreCase),
            }, ct);
            return new PhoneClient(tcp, ssl);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Sends one request and returns the reply's payload; throws when the service ends the session.</summary>
    public async Task<JsonElement> RequestAsync(string type, object payload, CancellationToken ct = default)
    {
        var reqId = (++_nextReqId).ToString();
        await FrameCodec.WriteFrameAsync(_ssl, new EnvelopeOut<object>(AirTouchConstants.ProtocolVersion, type, reqId, payload), ct);
        var json = await FrameCodec.ReadFrameJsonAsync(_ssl, ct) ?? throw new IOException("The service closed the session.");
        var reply = JsonSerializer.Deserialize<Envelope>(json, ProtocolJson.Options)!;
        if (reply.Type != type + "_RESULT" || reply.ReqId != reqId) throw new InvalidDataException("Unexpected reply: " + json);
        return reply.Payload;
    }

    /// <summary>PAIR with the QR's token and code, registering this phone's public key.</summary>
    public Task<JsonElement> PairAsync(PairingQrPayload qr, string deviceId, ECDsa key, CancellationToken ct = default) =>
        RequestAsync("PAIR", new
        {
            pair_token = qr.PairToken,
            verify_code = qr.VerifyCode,
            device_id = deviceId,
            device_name = "Phone stand-in",
            os_info = "stub",
            public_key_spki_b64 = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
        }, ct);

    /// <summary>Asks for a challenge, signs it and sends the command with the proof and any extra fields.</summary>
    public async Task<JsonElement> ProvenAsync(string type, string deviceId, ECDsa key, object? extra = null, CancellationToken ct = default)
    {
        var challengeReply = await RequestAsync("CHALLENGE", new { device_id = deviceId }, ct);
        if (!challengeReply.GetProperty("ok").GetBoolean()) return challengeReply;
        var challenge = challengeReply.GetProperty("challenge").GetString()!;
        var signature = key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var payload = new Dictionary<string, object?>
        {
            ["device_id"] = deviceId,
            ["challenge"] = challenge,
            ["signature"] = Convert.ToBase64String(signature),
        };
        if (extra is not null)
            foreach (var p in JsonSerializer.SerializeToElement(extra).EnumerateObject()) payload[p.Name] = p.Value;
        return await RequestAsync(type, payload, ct);
    }

    /// <summary>Decodes airtouch://pair?v=1&amp;d=&lt;base64url JSON&gt;.</summary>
    public static PairingQrPayload ParsePairUri(string uri)
    {
        var d = new Uri(uri).Query.TrimStart('?').Split('&').First(q => q.StartsWith("d=", StringComparison.Ordinal))[2..];
        var b64 = d.Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return JsonSerializer.Deserialize<PairingQrPayload>(Convert.FromBase64String(b64), ProtocolJson.Options)!;
    }

    public void Dispose()
    {
        _ssl.Dispose();
        _tcp.Dispose();
    }
}
