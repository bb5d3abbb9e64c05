/*
 * STAND-IN for the phone app, so the phone jobs can be run here. It connects only to the host it is
 * given, never to the LAN addresses in the QR.
 *   phone pair "airtouch://pair?v=1&d=..." --host 127.0.0.1 [--port P] [--state phone-state.json]
 *   phone unlock | lock | ping | auto-lock on|off  --host 127.0.0.1 [--port P] [--state F]
 * pair makes a new ECDSA P-256 key and device id and keeps them, with the pinned certificate hash,
 * in the state file; each command prints the service's reply. "auto-lock on" keeps the session
 * alive with a PING every 5 s until Ctrl+C, after which the service locks the PC.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AirTouch.Stubs;

string? Opt(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var host = Opt("--host");
var statePath = Opt("--state") ?? "phone-state.json";
if (args.Length == 0 || host is null)
{
    Console.Error.WriteLine("usage: phone pair <airtouch://pair?...> | unlock | lock | ping | auto-lock on|off  --host H [--port P] [--state F]");
    return 2;
}

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
var options = new JsonSerializerOptions { WriteIndented = false };

if (args[0] == "pair")
{
    var qr = PhoneClient.ParsePairUri(args[1]);
    var port = int.Parse(Opt("--port") ?? qr.Port.ToString());
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var deviceId = "phone-" + Guid.NewGuid().ToString("N")[..12];
    using var client = await PhoneClient.ConnectAsync(host, port, qr.CertSha256);
    var reply = await client.PairAsync(qr, deviceId, key);
    Console.WriteLine("PAIR_RESULT " + reply.GetRawText());
    if (!reply.GetProperty("ok").GetBoolean()) return 1;
    var state = new Dictionary<string, string>
    {
        ["device_id"] = deviceId,
        ["cert_sha256"] = qr.CertSha256,
        ["port"] = qr.Port.ToString(),
        ["private_key_pkcs8_b64"] = Convert.ToBase64String(key.ExportPkcs8PrivateKey()),
    };
    File.WriteAllText(statePath, JsonSerializer.Serialize(state, options));
    Console.WriteLine($"paired as {deviceId}; state saved to {statePath}");
    return 0;
}

var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath))!;
using var deviceKey = ECDsa.Create();
deviceKey.ImportPkcs8PrivateKey(Convert.FromBase64String(saved["private_key_pkcs8_b64"]), out _);
using var session = await PhoneClient.ConnectAsync(host, int.Parse(Opt("--port") ?? saved["port"]), saved["cert_sha256"]);
var id = saved["device_id"];
JsonElement result = args[0] switch
{
    "ping" => await session.RequestAsync("PING", new { }),
    "unlock" => await session.ProvenAsync("UNLOCK", id, deviceKey),
    "lock" => await session.ProvenAsync("LOCK", id, deviceKey),
    "auto-lock" => await session.ProvenAsync("AUTO_LOCK", id, deviceKey, new { enabled = args.ElementAtOrDefault(1) == "on" }),
    _ => throw new ArgumentException("unknown command " + args[0]),
};
Console.WriteLine(args[0].ToUpperInvariant().Replace('-', '_') + "_RESULT " + result.GetRawText());
if (args[0] == "auto-lock" && args.ElementAtOrDefault(1) == "on" && result.GetProperty("ok").GetBoolean())
{
    Console.WriteLine("auto-lock armed; sending PING every 5 s, Ctrl+C to leave (the PC then locks)");
    try
    {
        while (true)
        {
            await Task.Delay(5000, cts.Token);
            Console.WriteLine("PING_RESULT " + (await session.RequestAsync("PING", new { }, cts.Token)).GetRawText());
        }
    }
    catch (OperationCanceledException) { }
}
return result.GetProperty("ok").GetBoolean() ? 0 : 1;
