/*
 * STAND-IN for the vendor's licence server, which is not part of this code. It listens on
 * 127.0.0.1 only; the service is pointed at it with AIRTOUCH_API_BASE=http://127.0.0.1:<port>.
 * It never grants a licence: /api/license/activate and /api/license/deactivate answer 4xx
 * {ok:false,error}, and /api/client/bootstrap answers {ok:true} with the free quotas, pro URL and
 * latest release taken from its options, and licence status "not_found" for any key.
 *   dotnet run --project stubs/license-server -- [--port 49300] [--daily-unlocks 20]
 *     [--max-paired-pcs 2] [--pro-url URL] [--latest-version 0.2.0] [--notes TEXT] [--windows-url URL]
 */
using System.Net;
using System.Text.Json;

namespace AirTouch.Stubs;

/// <summary>The licence server stand-in; Options holds what bootstrap hands out.</summary>
public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, string> Options { get; }
    public string BaseUrl { get; }

    /// <summary>Options are "--name value" pairs; unnamed ones keep their defaults.</summary>
    public LicenseServerStub(string[] args)
    {
        Options = new()
        {
            ["port"] = "49300", ["daily-unlocks"] = "20", ["max-paired-pcs"] = "2",
            ["pro-url"] = "http://127.0.0.1/pro", ["latest-version"] = "0.2.0", ["notes"] = "",
            ["windows-url"] = "/download/AirTouchSetup.exe",
        };
        for (var i = 0; i + 1 < args.Length; i += 2) Options[args[i].TrimStart('-')] = args[i + 1];
        BaseUrl = $"http://127.0.0.1:{Options["port"]}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var (status, body) = Answer(ctx.Request.Url?.AbsolutePath ?? "");
            Console.WriteLine($"[license-server stub] {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} -> {status}");
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private (int, object) Answer(string path) => path switch
    {
        "/api/license/activate" => (403, new { ok = false, error = "激活码无效或已被停用" }),
        "/api/license/deactivate" => (404, new { ok = false, error = "未找到该电脑的激活记录" }),
        "/api/client/bootstrap" => (200, new
        {
            ok = true,
            proUrl = Options["pro-url"],
            freeQuotas = new { daily_unlocks = int.Parse(Options["daily-unlocks"]), max_paired_pcs = int.Parse(Options["max-paired-pcs"]) },
            latestRelease = new { version = Options["latest-version"], notes = Options["notes"], windows_url = Options["windows-url"] },
            license = new { status = "not_found" },
        }),
        _ => (404, new { ok = false, error = "not found" }),
    };

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new LicenseServerStub(args);
        Console.WriteLine($"[license-server stub] listening on {server.BaseUrl}; Ctrl+C to stop");
        Thread.Sleep(Timeout.Infinite);
    }
}
