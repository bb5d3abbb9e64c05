/*
 * RFCOMM transport through 32feet: reads the default radio's address, listens on the AirTouch
 * service UUID and hands each accepted client's stream to TlsProtocolServer's session loop (no TLS
 * on this link). With no radio it reports itself unavailable, logs once and waits; RequestRestart
 * (power resume) tears the listener down and builds it again after a delay.
 */
using AirTouch.Shared;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace AirTouch.Service;

/// <summary>
/// Bluetooth RFCOMM listener feeding the phone protocol.
/// </summary>
public sealed class BluetoothRfcommServer
{
    private readonly TlsProtocolServer _tlsServer;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    /// <summary>Cancelled by RequestRestart to end the current listener round.</summary>
    private CancellationTokenSource _restartCts = new();
    private int _restartDelayMs;
    private bool _loggedUnavailable;

    /// <summary>Radio address as AA:BB:CC:DD:EE:FF, or null while no radio is usable.</summary>
    public string? BluetoothMac { get; private set; }
    public bool IsAvailable { get; private set; }
    /// <summary>RFCOMM channel of the last accepted link; 0 until one is known.</summary>
    public int RfcommChannel { get; private set; }
    public string StatusText { get; private set; } = "Starting";

    public BluetoothRfcommServer(TlsProtocolServer tlsServer, Action<string> log)
    {
        _tlsServer = tlsServer;
        _log = log;
    }

    /// <summary>
    /// Runs listener rounds until ct is cancelled; each round ends on a restart request.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            CancellationToken roundToken;
            lock (_lock) roundToken = _restartCts.Token;
            using var round = CancellationTokenSource.CreateLinkedTokenSource(ct, roundToken);
            await RunRoundAsync(round.Token);
            ct.ThrowIfCancellationRequested();
            int delay;
            lock (_lock) { delay = _restartDelayMs; _restartCts = new CancellationTokenSource(); }
            await Task.Delay(delay, ct);
        }
    }

    /// <summary>
    /// Ends the current listener and builds a new one after delayMs.
    /// </summary>
    public void RequestRestart(string reason, int delayMs)
    {
        _log($"[Bluetooth] Restart requested ({reason}); rebuilding listener in {delayMs} ms.");
        lock (_lock)
        {
            _restartDelayMs = delayMs;
            _restartCts.Cancel();
        }
    }

    private async Task RunRoundAsync(CancellationToken ct)
    {
        BluetoothListener? listener = null;
        string? error = null;
        var context = SynchronizationContext.Current;
        try
        {
            var radio = BluetoothRadio.Default ?? throw new InvalidOperationException("no Bluetooth radio");
            BluetoothMac = radio.LocalAddress.ToString("C");
            listener = new BluetoothListener(Guid.Parse(AirTouchConstants.BluetoothServiceUuid)) { ServiceName = "AirTouch" };
            listener.Start();
        }
        catch (Exception ex)
        {
            listener?.Dispose();
            listener = null;
            error = (ex.InnerException ?? ex).Message;
        }
        finally
        {
            // 32feet's blocking helper can leave its own SynchronizationContext on this thread when
            // it fails, which would strand every later await here; put the caller's back.
            SynchronizationContext.SetSynchronizationContext(context);
        }

        if (listener is null)
        {
            IsAvailable = false;
            BluetoothMac = null;
            StatusText = "Bluetooth unavailable: " + error;
            if (!_loggedUnavailable) _log("[Bluetooth] " + StatusText);
            _loggedUnavailable = true;
            await WaitUntilCancelledAsync(ct);
            return;
        }

        IsAvailable = true;
        StatusText = "Listening";
        _loggedUnavailable = false;
        _log($"[Bluetooth] RFCOMM listening on {BluetoothMac}.");
        using (listener)
        using (ct.Register(listener.Stop))
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var client = await listener.AcceptBluetoothClientAsync();
                    if (client.Client.LocalEndPoint is BluetoothEndPoint ep && ep.Port > 0) RfcommChannel = ep.Port;
                    _ = Task.Run(async () =>
                    {
                        using (client) await _tlsServer.RunSessionAsync(client.GetStream(), ct);
                    }, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log("[Bluetooth] Accept error: " + ex.Message);
                    await Task.Delay(1000, ct);
                }
                catch { break; }
            }
        }
        IsAvailable = false;
        StatusText = "Stopped";
    }

    private static async Task WaitUntilCancelledAsync(CancellationToken ct)
    {
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
    }
}
