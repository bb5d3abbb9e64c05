/*
 * Test helpers: runs the service in this process exactly as Program does in --local mode
 * (AirTouchServiceHost.RunCoreAsync), pointed at the licence-server stand-in, and talks to it the
 * way its clients do: the App's AdminPipeClient, the phone stand-in's PhoneClient, and a pipe
 * client in place of the credential provider.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using AirTouch.App;
using AirTouch.Shared;
using AirTouch.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirTouch.Tests;

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceHost>;

public sealed class ServiceHost : IAsyncLifetime
{
    public const int LicensePort = 49301;
    public static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    private CancellationTokenSource _cts = new();
    private Task _run = Task.CompletedTask;
    private LicenseServerStub? _license;

    public string CertSha256 { get; private set; } = "";

    public Task InitializeAsync() => RestartAsync(wipe: true);

    public async Task DisposeAsync() => await StopAsync();

    /// <summary>Stops the service; wipe clears its data folder; licenseArgs are the stand-in's options.</summary>
    public async Task RestartAsync(bool wipe, params string[] licenseArgs)
    {
        await StopAsync();
        if (wipe && Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        _license = new LicenseServerStub(["--port", LicensePort.ToString(), .. licenseArgs]);
        Environment.SetEnvironmentVariable("AIRTOUCH_API_BASE", _license.BaseUrl);
        _cts = new CancellationTokenSource();
        _run = AirTouchServiceHost.RunCoreAsync(true, _cts.Token);
        for (var i = 0; ; i++)
        {
            try
            {
                CertSha256 = Qr(await Admin("CREATE_PAIR_QR")).CertSha256;
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", AirTouchConstants.DefaultPort);
                return;
            }
            catch when (i < 100) { await Task.Delay(100); }
        }
    }

    public async Task StopAsync()
    {
        _cts.Cancel();
        await _run;
        _license?.Dispose();
    }

    /// <summary>One admin action through the App's client; fails the test when it is refused.</summary>
    public static async Task<JsonElement> Admin(string action, object? data = null)
    {
        var resp = await AdminPipeClient.SendAsync(action, data);
        Assert.True(resp.Ok, $"{action} refused: {resp.Error}");
        return resp.Data is JsonElement e ? e : default;
    }

    public static PairingQrPayload Qr(JsonElement data) => data.Deserialize<PairingQrPayload>(ProtocolJson.Options)!;

    public Task<PhoneClient> Phone() => PhoneClient.ConnectAsync("127.0.0.1", AirTouchConstants.DefaultPort, CertSha256);

    /// <summary>Pairs a new device from a fresh QR and returns its id and key.</summary>
    public async Task<(string Id, ECDsa Key)> PairNewDevice()
    {
        var qr = Qr(await Admin("CREATE_PAIR_QR"));
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var id = "dev-" + Guid.NewGuid().ToString("N");
        using var phone = await Phone();
        Assert.True((await phone.PairAsync(qr, id, key)).GetProperty("ok").GetBoolean());
        return (id, key);
    }

    public static Task SaveCredential() =>
        Admin("SAVE_CREDENTIAL", new { domain = "PC", username = "alice", password = "secret" });

    /// <summary>Connects as the credential provider and waits until the service counts it.</summary>
    public static async Task<NamedPipeClientStream> ConnectCredentialProvider()
    {
        var pipe = new NamedPipeClientStream(".", AirTouchConstants.UnlockPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(3000);
        for (var i = 0; i < 50 && !(await Admin("GET_STATUS")).GetProperty("cp_connected").GetBoolean(); i++)
            await Task.Delay(50);
        return pipe;
    }
}
