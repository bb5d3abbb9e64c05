/*
 * The service started as in --local mode, driven through the admin pipe with the App's client:
 * one test per admin action, the start-up itself, and the quota surviving a restart.
 */
using System.Text.Json;
using AirTouch.App;
using AirTouch.Shared;
using Xunit;

namespace AirTouch.Tests;

/// <summary>
/// Tests in the "service" collection share the ServiceHost passed in, and xUnit runs them one at a
/// time. Paired devices, the saved credential and the quota count can therefore carry over from
/// earlier tests. For that reason the checks below look for one device id, or use &gt;= rather than
/// exact counts.
/// </summary>
[Collection("service")]
public class AdminPipeTests(ServiceHost host)
{
    [Fact]
    public void Start_creates_data_folder_files_and_logs_all_components()
    {
        // Start-up is judged only by what it leaves in ServiceHost.DataDir: config.json, the
        // certificate store under certs, and the log line saying every component was initialized.
        Assert.True(File.Exists(Path.Combine(ServiceHost.DataDir, "config.json")));
        Assert.True(File.Exists(Path.Combine(ServiceHost.DataDir, "certs", "server.pfx")));
        Assert.Contains("All components initialized", File.ReadAllText(Path.Combine(ServiceHost.DataDir, "service.log")));
    }

    [Fact]
    public async Task Get_status_reports_service_bluetooth_and_credential_provider()
    {
        // The expected status is the default port, Bluetooth reported unavailable and no
        // credential provider connected. The plan is expected to be "free" because
        // LicenseServerStub never grants a licence and reports "not_found" for any key.
        var status = await ServiceHost.Admin("GET_STATUS");
        Assert.Equal(AirTouchConstants.DefaultPort, status.GetProperty("port").GetInt32());
        Assert.False(status.GetProperty("bt_available").GetBoolean());
        Assert.StartsWith("Bluetooth unavailable", status.GetProperty("bt_status").GetString());
        Assert.False(status.GetProperty("cp_connected").GetBoolean());
        Assert.Equal("free", status.GetProperty("entitlement").GetProperty("plan_type").GetString());

        // The credential-provider connection lives only for the second query, so cp_connected must
        // be true exactly while it is open. Disposing it leaves later tests with none attached.
        using (await ServiceHost.ConnectCredentialProvider())
            Assert.True((await ServiceHost.Admin("GET_STATUS")).GetProperty("cp_connected").GetBoolean());
    }

    [Fact]
    public async Task Save_credential_stores_it_and_refuses_a_blank_password()
    {
        // AdminPipeClient.SendAsync is called directly so the refused response can be inspected. A
        // single space is used as the password, so whitespace must count as blank, not just null
        // or empty.
        var blank = await AdminPipeClient.SendAsync("SAVE_CREDENTIAL", new { domain = "PC", username = "alice", password = " " });
        Assert.False(blank.Ok);

        // ServiceHost.SaveCredential stores the credential that the unlock test later expects to
        // see dispatched as PC, alice, secret.
        await ServiceHost.SaveCredential();
        Assert.True((await ServiceHost.Admin("GET_STATUS")).GetProperty("has_credential").GetBoolean());
    }

    [Fact]
    public async Task Create_pair_qr_gives_a_fresh_token_code_and_expiry()
    {
        // Two QRs in a row must carry different pair tokens. The range 170–180 on Exp minus now
        // allows a 180-second lifetime to lose up to 10 s before the check. BtMac is expected null
        // while Bluetooth is unavailable.
        var qr = ServiceHost.Qr(await ServiceHost.Admin("CREATE_PAIR_QR"));
        var again = ServiceHost.Qr(await ServiceHost.Admin("CREATE_PAIR_QR"));
        Assert.Matches("^[0-9]{6}$", qr.VerifyCode);
        Assert.NotEqual(qr.PairToken, again.PairToken);
        Assert.InRange(qr.Exp - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 170, 180);
        Assert.Equal(host.CertSha256, qr.CertSha256);
        Assert.Null(qr.BtMac);
    }

    [Fact]
    public async Task Remove_device_unpairs_it_and_refuses_a_missing_id()
    {
        // Other devices from earlier tests may still be listed, so only the removed id is checked
        // for absence.
        var (id, _) = await host.PairNewDevice();
        await ServiceHost.Admin("REMOVE_DEVICE", new { device_id = id });
        var devices = (await ServiceHost.Admin("GET_STATUS")).GetProperty("devices").EnumerateArray();
        Assert.DoesNotContain(devices, d => d.GetProperty("device_id").GetString() == id);

        // An empty payload is refused with that exact text, not with a generic failure.
        var missing = await AdminPipeClient.SendAsync("REMOVE_DEVICE", new { });
        Assert.Equal("Missing device_id", missing.Error);
    }

    [Fact]
    public async Task Reset_all_drops_devices_and_credential()
    {
        // After RESET_ALL the device list must be empty, not merely missing the device added here.
        await host.PairNewDevice();
        await ServiceHost.SaveCredential();
        await ServiceHost.Admin("RESET_ALL");
        var status = await ServiceHost.Admin("GET_STATUS");
        Assert.Equal(0, status.GetProperty("devices").GetArrayLength());
        Assert.False(status.GetProperty("has_credential").GetBoolean());
    }

    [Fact]
    public async Task Activate_license_is_refused_by_the_server_and_an_empty_key_before_any_request()
    {
        // LicenseServerStub answers every activate with 403 and this error text, so the test
        // expects the server's message passed through unchanged.
        var refused = await AdminPipeClient.SendAsync("ACTIVATE_LICENSE", new { license_key = "ATPRO-AAAA-BBBB-CCCC" });
        Assert.False(refused.Ok);
        Assert.Equal("激活码无效或已被停用", refused.Error);

        // A whitespace-only key gets an error text the stub never sends, which shows it is refused
        // before any request reaches the server.
        var empty = await AdminPipeClient.SendAsync("ACTIVATE_LICENSE", new { license_key = "  " });
        Assert.Equal("请输入激活码", empty.Error);
    }

    [Fact]
    public async Task Deactivate_license_is_refused_with_no_key_bound()
    {
        // No key can be bound, since the stub never activates one, so the service refuses with its
        // own message.
        var resp = await AdminPipeClient.SendAsync("DEACTIVATE_LICENSE");
        Assert.False(resp.Ok);
        Assert.Equal("当前电脑未绑定激活码", resp.Error);
    }

    [Fact]
    public async Task Refresh_bootstrap_takes_quotas_pro_url_and_release_from_the_server()
    {
        // The stub is restarted with custom options, and REFRESH_BOOTSTRAP must return each of
        // them. Version 0.10.0 is chosen because it sorts below 0.2.0 as text but is newer part by
        // part (10 > 2). An update_available of true therefore shows the version parts are
        // compared as numbers.
        await host.RestartAsync(false, "--daily-unlocks", "7", "--max-paired-pcs", "4", "--pro-url", "http://127.0.0.1/buy",
            "--latest-version", "0.10.0", "--notes", "new", "--windows-url", "/dl/setup.exe");
        var e = await ServiceHost.Admin("REFRESH_BOOTSTRAP");
        Assert.Equal(7, e.GetProperty("daily_unlock_limit").GetInt32());
        Assert.Equal(4, e.GetProperty("max_paired_pcs").GetInt32());
        // A ?mid= query is expected on the pro URL. The relative windows-url "/dl/setup.exe" is
        // expected to come back resolved against the licence server's base URL on
        // ServiceHost.LicensePort.
        Assert.StartsWith("http://127.0.0.1/buy?mid=", e.GetProperty("pro_url").GetString());
        Assert.True(e.GetProperty("update_available").GetBoolean());
        Assert.Equal("new", e.GetProperty("release_notes").GetString());
        Assert.Equal($"http://127.0.0.1:{ServiceHost.LicensePort}/dl/setup.exe", e.GetProperty("update_url").GetString());
        // The restart without options returns the stub to its defaults for the tests that follow.
        await host.RestartAsync(true);
    }

    [Fact]
    public async Task Unknown_action_is_refused()
    {
        // The refusal echoes the unknown action name in its error.
        var resp = await AdminPipeClient.SendAsync("FORMAT_DISK");
        Assert.Equal("Unknown action: FORMAT_DISK", resp.Error);
    }

    [Fact]
    public async Task Quota_count_survives_a_restart_and_the_client_throws_while_the_service_is_down()
    {
        // One proven LOCK must raise daily_unlock_used. The check is >= 1 because earlier tests
        // may already have used some of the count.
        var (id, key) = await host.PairNewDevice();
        using (var phone = await host.Phone())
            Assert.True((await phone.ProvenAsync("LOCK", id, key)).GetProperty("ok").GetBoolean());
        var used = Used(await ServiceHost.Admin("GET_STATUS"));
        Assert.True(used >= 1);

        // While the service is stopped, SendAsync is expected to throw rather than return a failed
        // response.
        await host.StopAsync();
        await Assert.ThrowsAnyAsync<Exception>(() => AdminPipeClient.SendAsync("GET_STATUS"));
        await host.RestartAsync(false);
        // After the restart the same count must come back, so it has to be kept in the data
        // folder, not only in memory.
        Assert.Equal(used, Used(await ServiceHost.Admin("GET_STATUS")));
    }

    /// <summary>
    /// Reads daily_unlock_used from the entitlement block of a GET_STATUS reply.
    /// </summary>
    private static int Used(JsonElement status) => status.GetProperty("entitlement").GetProperty("daily_unlock_used").GetInt32();
}
