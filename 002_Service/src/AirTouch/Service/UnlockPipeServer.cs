/*
 * Accepts clients on a named pipe and pushes unlock frames to all of them at once. RunAsync
 * creates a fresh server instance for each client, so several clients can stay connected while it
 * keeps listening. Each accepted stream goes into a concurrent map under a new Guid, and a
 * background monitor removes and disposes it when the client goes away. The accept loop, the
 * monitors and dispatch callers all share that map, and each of them drops dead entries it finds.
 * Only SYSTEM and local Administrators are granted access to the pipe, plus the running account in
 * dev mode.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using AirTouch.Shared;

namespace AirTouch.Service;

/// <summary>
/// Server end of \\.\pipe\AirTouch_Unlock_IPC.
/// Credential Provider connects here and waits for DISPATCH_UNLOCK frames.
/// SECURITY: ACL -- SYSTEM + local Administrators only.
/// </summary>
public sealed class UnlockPipeServer
{
    private const string PipeName = AirTouchConstants.UnlockPipeName;
    /// <summary>
    /// Entries are removed with TryRemove, so when several paths notice the same dead client, only
    /// the one that wins the removal disposes it (the monitor's finally disposes regardless).
    /// </summary>
    private readonly ConcurrentDictionary<Guid, NamedPipeServerStream> _clients = new();
    /// <summary>
    /// When true, every new pipe instance also grants full control to the account this process runs
    /// as.
    /// </summary>
    private readonly bool _localDevMode;

    public UnlockPipeServer(bool localDevMode = false)
    {
        _localDevMode = localDevMode;
    }

    public bool IsCredentialProviderConnected
    {
        // Pruning first means a client that dropped but whose monitor has not yet cleaned up is
        // not counted.
        get { PruneDisconnected(); return !_clients.IsEmpty; }
    }

    /// <summary>
    /// Loops until ct is cancelled, waiting for one client per iteration; on exit, every client
    /// still in the map is removed and disposed.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipeInstance();
                await pipe.WaitForConnectionAsync(ct);

                var clientId = Guid.NewGuid();
                _clients[clientId] = pipe;

                var acceptedPipe = pipe;
                // Ownership now belongs to the map and monitor task; nulling the local keeps the
                // catch blocks from disposing a live, registered stream.
                pipe = null;
                // Fire-and-forget: the loop immediately goes back to create the next instance
                // instead of awaiting the monitor.
                _ = Task.Run(() => MonitorClientAsync(clientId, acceptedPipe, ct), ct);
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UnlockPipeServer] Accept error: {ex.Message}");
                pipe?.Dispose();
                // A 300 ms pause before retrying keeps a repeated creation or connect failure from
                // spinning the loop.
                await Task.Delay(300, ct);
            }
        }

        foreach (var kv in _clients)
        {
            if (_clients.TryRemove(kv.Key, out var p))
            {
                p.Dispose();
            }
        }
    }

    private NamedPipeServerStream CreatePipeInstance()
    {
        // Pipe ACLs exist on Windows only; elsewhere the same pipe is made without one.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);

        var security = new PipeSecurity();

        // SYSTEM: Full control
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Local Administrators
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Dev mode: allow the current interactive user
        if (_localDevMode)
        {
            var currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser is not null)
            {
                security.AddAccessRule(new PipeAccessRule(
                    currentUser,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
        }

        // MaxAllowedServerInstances lets a new instance be created per client without an instance
        // cap, and HandleInheritability.None keeps child processes from inheriting the handle.
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 4096,
            outBufferSize: 4096,
            security,
            HandleInheritability.None);
    }

    // Monitor keeps connection alive so we can detect disconnects
    private async Task MonitorClientAsync(Guid clientId, NamedPipeServerStream pipe, CancellationToken ct)
    {
        // Received bytes are discarded one at a time; a zero-byte read means the client closed its
        // end. Any exception, including cancellation, also ends monitoring, and the finally always
        // unregisters and disposes.
        try
        {
            var buf = new byte[1];
            while (pipe.IsConnected && !ct.IsCancellationRequested)
            {
                var bytes = await pipe.ReadAsync(buf, ct);
                if (bytes == 0) break;
            }
        }
        catch { /* Client disconnected */ }
        finally
        {
            _clients.TryRemove(clientId, out _);
            try { pipe.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Send a DISPATCH_UNLOCK message to all connected CP clients.
    /// Returns true if at least one client received it.
    /// </summary>
    public async Task<bool> DispatchUnlockAsync(
        StoredCredential cred, CancellationToken ct)
    {
        PruneDisconnected();
        if (_clients.IsEmpty) return false;

        // The credential is copied into the frame as-is.
        var msg = new UnlockIpcMessage(
            "DISPATCH_UNLOCK",
            cred.Domain, cred.Username, cred.Password,
            Scenario: "UNLOCK_OR_LOGON");

        var anySucceeded = false;
        // ToArray takes a snapshot so entries can be removed while iterating.
        foreach (var kv in _clients.ToArray())
        {
            var pipe = kv.Value;
            if (!pipe.IsConnected)
            {
                if (_clients.TryRemove(kv.Key, out var p)) p.Dispose();
                continue;
            }

            try
            {
                await FrameCodec.WriteFrameAsync(pipe, msg, ct);
                // Set after any one completed write, so true means at least one client got the
                // frame, not all.
                anySucceeded = true;
            }
            catch
            {
                // A failed write drops only that client; the exception is swallowed so the
                // remaining clients still receive the message.
                if (_clients.TryRemove(kv.Key, out var p))
                {
                    try { p.Dispose(); } catch { /* ignore */ }
                }
            }
        }

        return anySucceeded;
    }

    /// <summary>
    /// Closes and removes every entry whose stream reports it is no longer connected.
    /// </summary>
    private void PruneDisconnected()
    {
        foreach (var kv in _clients.ToArray())
        {
            if (!kv.Value.IsConnected && _clients.TryRemove(kv.Key, out var pipe))
            {
                try { pipe.Dispose(); } catch { /* ignore */ }
            }
        }
    }
}
