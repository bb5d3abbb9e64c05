/*
 * Starts the service either as a console process or under the Windows Service Control Manager, and
 * wires its listeners together. Both paths end in AirTouchServiceHost.RunCoreAsync. That method
 * builds the components in dependency order, registers the Bluetooth and mDNS instances in static
 * fields for power-resume handling, and runs six listener loops in parallel until the shared token
 * is cancelled. Log lines go to the console and to service.log in the active data directory.
 */
using System.ServiceProcess;
using AirTouch.Service;

/// <summary>
/// AirTouch Service — Windows Service host.
/// Run with --local for console/debug mode (no SYSTEM, uses data/ dir).
/// </summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        // --local also selects the data folder beside the executable and turns off machine key
        // storage for certificates in RunCoreAsync.
        bool localMode = args.Contains("--local");

        // An interactive session without --local still runs in console mode, but uses the service
        // data directory and the machine key set.
        if (localMode || Environment.UserInteractive)
        {
            // Console / debug mode
            using var cts = new CancellationTokenSource();
            // Setting e.Cancel stops Ctrl+C from killing the process, so the token cancels and the
            // listeners unwind before Main returns.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            await AirTouchServiceHost.RunCoreAsync(localMode, cts.Token);
        }
        else
        {
            // Windows Service mode
            ServiceBase.Run(new AirTouchWindowsService());
        }
    }
}

/// <summary>
/// Thin Windows Service wrapper around the core logic.
/// </summary>
internal sealed class AirTouchWindowsService : ServiceBase
{
    /// <summary>
    /// Set in OnStart and read by OnStop; the null checks cover a stop that arrives before any
    /// start.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _runTask;

    public AirTouchWindowsService()
    {
        ServiceName = "AirTouchService";
        CanStop = true;
        CanShutdown = true;
        // Without this flag the service controller does not deliver OnPowerEvent.
        CanHandlePowerEvent = true;
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // 从睡眠/休眠恢复时，通知 host 重建 Bluetooth SDP 和 mDNS。
        if (powerStatus is PowerBroadcastStatus.ResumeCritical
                        or PowerBroadcastStatus.ResumeAutomatic
                        or PowerBroadcastStatus.ResumeSuspend)
        {
            // Only resume statuses trigger a refresh; suspend and other power events go straight
            // to the base call.
            AirTouchServiceHost.NotifyPowerResume(powerStatus.ToString());
        }
        return base.OnPowerEvent(powerStatus);
    }

    protected override void OnStart(string[] args)
    {
        _cts = new CancellationTokenSource();
        // OnStart returns at once while the host runs on the thread pool, since the service
        // controller expects OnStart to finish promptly.
        _runTask = Task.Run(async () =>
        {
            try
            {
                // Exceptions that RunCoreAsync throws while building components also surface at
                // this await and reach the FATAL handler.
                await AirTouchServiceHost.RunCoreAsync(false, _cts.Token);
            }
            catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex)
            {
                // Logs to the fixed data directory, which is the same one RunCoreAsync uses when
                // localMode is false, then asks the controller to stop; a failing Stop is ignored.
                AirTouchServiceHost.Log(AirTouch.Shared.AirTouchConstants.DataDirectory, $"FATAL unhandled exception: {ex}");
                try { Stop(); } catch { }
            }
        });
    }

    protected override void OnStop()
    {
        _cts?.Cancel();
        // Waits at most five seconds for the listeners to unwind. A timeout or a faulted task does
        // not block the stop, and the token source is disposed either way.
        try { _runTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _cts?.Dispose();
    }

    /// <summary>
    /// System shutdown uses the same cancel-and-wait path as a normal stop.
    /// </summary>
    protected override void OnShutdown() => OnStop();
}

/// <summary>
/// Core host logic — shared between console mode and Windows Service mode.
/// </summary>
internal static class AirTouchServiceHost
{
    /// <summary>
    /// Serializes appends to service.log across listener threads; console writes happen outside the
    /// lock.
    /// </summary>
    private static readonly object LogLock = new();
    /// <summary>
    /// Holds the service data directory until RunCoreAsync replaces it, so a power event that
    /// arrives first is logged there.
    /// </summary>
    private static string _activeDataDir = AirTouch.Shared.AirTouchConstants.DataDirectory;

    // 当前活跃的 transport 引用。Program.cs 的 PBT 处理需要能拿到它们去
    // 触发提前的 SDP/mDNS engine 重建，因此在 RunCoreAsync 里注册。
    private static BluetoothRfcommServer? _activeBtServer;
    /// <summary>
    /// Both stay null until RunCoreAsync registers them; until then NotifyPowerResume only logs.
    /// </summary>
    private static MdnsResponder?         _activeMdnsResponder;

    public static void NotifyPowerResume(string powerStatus)
    {
        Log(_activeDataDir, $"Power resume event received ({powerStatus}); refreshing Bluetooth SDP & mDNS...");
        // The Bluetooth restart is deferred by 2500 ms, while the mDNS restart uses its own
        // default timing.
        _activeBtServer?.RequestRestart($"PowerEvent:{powerStatus}", delayMs: 2500);
        _activeMdnsResponder?.RequestRestart($"PowerEvent:{powerStatus}");
    }

    public static void Log(string dataDir, string message)
    {
        var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        Console.WriteLine(entry);
        try
        {
            // Creating the directory on every call lets logging work before any component has made
            // it. An I/O failure drops the file entry silently once the console copy is written.
            Directory.CreateDirectory(dataDir);
            lock (LogLock)
                File.AppendAllText(Path.Combine(dataDir, "service.log"), entry + Environment.NewLine);
        }
        catch { }
    }

    private static Task RunIsolated(string dataDir, string name, Func<Task> runner)
    {
        // The catches ensure the returned task never faults, so Task.WhenAll in RunCoreAsync never
        // faults either. A runner that returns normally is not logged.
        return Task.Run(async () =>
        {
            try
            {
                await runner();
            }
            catch (OperationCanceledException)
            {
                Log(dataDir, $"{name} stopped.");
            }
            catch (Exception ex)
            {
                Log(dataDir, $"[ERROR] {name} crashed: {ex}");
            }
        });
    }

    public static Task RunCoreAsync(bool localMode, CancellationToken ct)
    {
        string dataDir = localMode
            ? Path.Combine(AppContext.BaseDirectory, "data")
            : AirTouch.Shared.AirTouchConstants.DataDirectory;

        _activeDataDir = dataDir;

        Log(dataDir, $"Starting AirTouch.Service (localMode={localMode}, dataDir={dataDir})");

        // Order matters here. LicenseManager needs the vault's PcId, the TLS server needs the
        // vault, certificate, unlock pipe and license, and the Bluetooth server needs the TLS
        // server.
        var vault = new VaultStore(dataDir);
        var license = new LicenseManager(dataDir, vault.Config.PcId);
        var cert = new CertManager(dataDir, useMachineKeySet: !localMode);
        var unlockPipe = new UnlockPipeServer(localMode);
        var tlsServer = new TlsProtocolServer(vault, cert, unlockPipe, license);
        var btServer = new BluetoothRfcommServer(tlsServer, msg => Log(dataDir, msg));
        // Assigned after btServer exists, which breaks the cycle between the TLS and Bluetooth
        // servers; the delegate reads the MAC each time it is called.
        tlsServer.BluetoothMacProvider = () => btServer.BluetoothMac;
        var adminPipe = new AdminPipeServer(vault, tlsServer, btServer, unlockPipe, license);
        var mdns = new MdnsResponder(vault, cert, msg => Log(dataDir, msg));

        // 注册到模块级静态字段，让 OnPowerEvent 拿到
        _activeBtServer = btServer;
        _activeMdnsResponder = mdns;

        Log(dataDir, $"All components initialized (isPro={license.IsPro}). Starting listeners...");

        // 每个 transport 用 RunIsolated 包一层：
        //   - 某个 transport 挂掉（BT 驱动不在、mDNS 被防火墙拦、Pipe 端口被占）不会
        //     把整个服务带崩，其它 transport 还能继续工作。
        //   - 挂掉的 transport 单独记一行 [ERROR] 到日志，运维能看出来哪一面是坏的。
        //   - 挂掉的 transport 不会自动重启（这里不做指数退避），因为通常需要人工
        //     修环境（驱动、防火墙）再重启服务；留着 Error 横幅比 retry 更有用。
        return Task.WhenAll(
            RunIsolated(dataDir, "UnlockPipeServer",  () => unlockPipe.RunAsync(ct)),
            RunIsolated(dataDir, "TlsProtocolServer", () => tlsServer.RunAsync(ct)),
            RunIsolated(dataDir, "BluetoothRfcommServer", () => btServer.RunAsync(ct)),
            RunIsolated(dataDir, "AdminPipeServer",   () => adminPipe.RunAsync(ct)),
            RunIsolated(dataDir, "MdnsResponder",     () => mdns.RunAsync(ct)),
            RunIsolated(dataDir, "LicenseBootstrap",  () => license.RunBootstrapLoopAsync(ct)));
    }
}
