/*
 * Serves administrative commands from a local GUI over a named pipe, one request per connection.
 * RunAsync loops: it creates a fresh server instance, waits for a client, reads one framed JSON
 * request, checks the caller's role, writes one framed response and then disposes the instance
 * before the next pass. HandleAsync maps the request's Action string to operations on the vault,
 * license manager, TLS server and Bluetooth server. These are passed in at construction and shared
 * with the rest of the service.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using AirTouch.Shared;

namespace AirTouch.Service;

/// <summary>
/// Admin GUI communication pipe.
/// SYSTEM service creates `AirTouch_Admin_IPC` pipe; GUI sends admin commands, gets Vault state back.
///
/// The pipe ACL grants full control to LocalSystem / BuiltinAdministrators and
/// read/write access to interactive users; a request is served only when the client runs as an
/// elevated administrator.
/// </summary>
public sealed class AdminPipeServer
{
    /// <summary>
    /// References to components the host also runs; this class only reads their state or calls
    /// their commands and never disposes them.
    /// </summary>
    private readonly VaultStore _vault;
    private readonly TlsProtocolServer _tlsServer;
    private readonly BluetoothRfcommServer _btServer;
    private readonly UnlockPipeServer _unlockPipe;
    private readonly LicenseManager _license;

    public AdminPipeServer(
        VaultStore vault,
        TlsProtocolServer tlsServer,
        BluetoothRfcommServer btServer,
        UnlockPipeServer unlockPipe,
        LicenseManager license)
    {
        _vault = vault;
        _tlsServer = tlsServer;
        _btServer = btServer;
        _unlockPipe = unlockPipe;
        _license = license;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Off Windows the pipe name exists only while a server instance is open; this idle one keeps it between requests.
        using var keepName = OperatingSystem.IsWindows() ? null : new NamedPipeServerStream(AirTouchConstants.AdminPipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Each pass handles at most one request. The loop ends when cancellation is seen here or
        // is thrown as OperationCanceledException from the wait, read or write.
        while (!ct.IsCancellationRequested)
        {
            // Pipe ACLs exist on Windows only; elsewhere the same pipe is made without one.
            PipeSecurity? pipeSec = null;
            if (OperatingSystem.IsWindows())
            {
                // Rebuilt on every pass. Interactive users get read/write, so a non-elevated GUI
                // can still connect and then receive the Access denied reply from the role check
                // below.
                pipeSec = new PipeSecurity();
                pipeSec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            // MaxAllowedServerInstances lets this instance coexist with other open instances of
            // the same name, such as the idle name-holding one off Windows.
            using var pipe = pipeSec is null
                ? new NamedPipeServerStream(AirTouchConstants.AdminPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096)
                : NamedPipeServerStreamAcl.Create(
                AirTouchConstants.AdminPipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                4096, 4096, pipeSec);

            try
            {
                // Disposal at the end of the iteration closes the connection, so a client gets one
                // response per connection.
                await pipe.WaitForConnectionAsync(ct);
                var json = await FrameCodec.ReadFrameJsonAsync(pipe, ct);
                // A null frame gets no response; continue still leaves the using scope, so this
                // instance is disposed and a new one is created.
                if (json == null) continue;

                // Malformed JSON throws here and lands in the generic catch, which logs the error
                // and drops the client without a reply. A JSON null literal gives a null req,
                // which HandleAsync answers with Invalid request.
                var req  = JsonSerializer.Deserialize<AdminRequest>(json, ProtocolJson.Options);
                // The role check comes after the read. A denied caller still receives a framed
                // response with success false and no data, and HandleAsync is never reached.
                var resp = IsCallerAdministrator(pipe) ? await HandleAsync(req, ct) : new AdminResponse(false, "Access denied", null);
                await FrameCodec.WriteFrameAsync(pipe, resp, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Console.WriteLine("[AdminPipe] Error: " + ex.Message); }
        }
    }

    /// <summary>
    /// True when the connected client's token is in the local Administrators group (elevated).
    /// Windows tokens exist on Windows only; elsewhere the check is skipped.
    /// </summary>
    private static bool IsCallerAdministrator(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows()) return true;
        var isAdmin = false;
        // RunAsClient impersonates the connected client while the delegate runs, so GetCurrent
        // returns the client's identity; the result leaves through the captured local.
        pipe.RunAsClient(() => isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
        return isAdmin;
    }

    private async Task<AdminResponse> HandleAsync(AdminRequest? req, CancellationToken ct)
    {
        if (req is null)
            return new AdminResponse(false, "Invalid request", null);

        switch (req.Action)
        {
            case "GET_STATUS":
                // Built fresh on each request from the components' current state, so every field
                // reflects the moment of the call.
                return new AdminResponse(true, null, new
                {
                    pc_id                  = _vault.Config.PcId,
                    host                   = Environment.MachineName,
                    port                   = _vault.Config.Port,
                    ips                    = TlsProtocolServer.GetLocalLanIps(),
                    bt_available           = _btServer.IsAvailable,
                    bt_mac                 = _btServer.BluetoothMac,
                    bt_channel             = _btServer.RfcommChannel,
                    bt_status              = _btServer.StatusText,
                    auto_lock_active_count = _tlsServer.ActiveAutoLockCount,
                    has_credential         = _vault.HasCredential,
                    cp_connected           = _unlockPipe.IsCredentialProviderConnected,
                    devices                = _vault.Config.Devices,
                    entitlement            = _license.GetEntitlementPayload(),
                    active_license_key     = _license.ActiveLicenseKey,
                });

            case "ACTIVATE_LICENSE":
            {
                // Absent Data, an absent license_key or a JSON null all become an empty string for
                // ActivateAsync. A non-string value makes GetString throw, which reaches
                // RunAsync's catch and sends no reply.
                var key = req.Data is { } a && a.TryGetProperty("license_key", out var ka)
                    ? ka.GetString() : null;
                var opt = await _license.ActivateAsync(key ?? "", ct);
                // Error text is set only on failure, but the data object always carries the
                // message and details, so the GUI gets the message either way.
                return new AdminResponse(opt.Ok, opt.Ok ? null : opt.Message, new
                {
                    message     = opt.Message,
                    entitlement = opt.Details,
                });
            }

            case "DEACTIVATE_LICENSE":
            {
                var opt = await _license.DeactivateAsync(ct);
                return new AdminResponse(opt.Ok, opt.Ok ? null : opt.Message, new
                {
                    message     = opt.Message,
                    entitlement = opt.Details,
                });
            }

            case "REFRESH_BOOTSTRAP":
            {
                // 管理 GUI 手动刷新：调用一次 bootstrap，返回最新 entitlement。
                await _license.BootstrapOnceAsync(ct);
                // Success is true whenever BootstrapOnceAsync returns without throwing; an
                // exception instead reaches RunAsync's catch and no reply is sent.
                return new AdminResponse(true, null, _license.GetEntitlementPayload());
            }

            case "SAVE_CREDENTIAL":
                // Data is re-read from its raw text so it binds to StoredCredential with the same
                // protocol options as the request.
                if (req.Data is not { } d) return new AdminResponse(false, "Missing credential data", null);
                var cred = JsonSerializer.Deserialize<StoredCredential>(d.GetRawText(), ProtocolJson.Options);
                // Whitespace-only values are rejected like empty ones, before anything reaches the
                // vault.
                if (cred is null || string.IsNullOrWhiteSpace(cred.Username) || string.IsNullOrWhiteSpace(cred.Password))
                    return new AdminResponse(false, "Invalid credential payload", null);
                _vault.SaveCredential(cred);
                return new AdminResponse(true, null, null);

            case "CREATE_PAIR_QR":
                // The current Bluetooth MAC is read on each request and handed to the TLS server,
                // which builds the payload.
                return new AdminResponse(true, null, _tlsServer.CreatePairingQrPayload(_btServer.BluetoothMac));

            case "REMOVE_DEVICE":
                // Extraction works like license_key: absent Data or property gives null and is
                // rejected below, while a non-string value throws into RunAsync's catch.
                var deviceId = req.Data is { } dr && dr.TryGetProperty("device_id", out var devEl) ? devEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(deviceId)) return new AdminResponse(false, "Missing device_id", null);
                // The vault's boolean becomes the success flag with no error text, so a failed
                // removal shows up only as false.
                return new AdminResponse(_vault.RemoveDevice(deviceId), null, null);

            case "RESET_ALL":
                _vault.ResetAll();
                return new AdminResponse(true, null, null);

            default:
                // A null Action also lands here, and the message then ends right after the colon.
                return new AdminResponse(false, "Unknown action: " + req.Action, null);
        }
    }
}
