/*
 * The phone protocol against the running service, with the phone stand-in's client: one test per
 * job (pair, unlock, lock, auto-lock, ping), then each refusal where its condition holds.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using AirTouch.Shared;
using AirTouch.Stubs;
using Xunit;

namespace AirTouch.Tests;

/// <summary>
/// This class runs on the shared ServiceHost, one test at a time with the other service tests.
/// </summary>
[Collection("service")]
public class PhoneProtocolTests(ServiceHost host)
{
    [Fact]
    public async Task Pair_stores_the_device_with_its_key_fingerprint()
    {
        var (id, key) = await host.PairNewDevice();
        var device = (await ServiceHost.Admin("GET_STATUS")).GetProperty("devices").EnumerateArray()
            .Single(d => d.GetProperty("device_id").GetString() == id);
        // The expected fingerprint is the uppercase hex SHA-256 of the public key in SPKI form
        // that PairAsync sent.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())), device.GetProperty("key_fingerprint").GetString());
    }

    [Fact]
    public async Task Unlock_dispatches_the_saved_credential_to_the_credential_provider()
    {
        var (id, key) = await host.PairNewDevice();
        await ServiceHost.SaveCredential();
        // The credential is saved and the credential provider connected before the phone asks. The
        // dispatch frame is then read straight from the provider's stream.
        using var cp = await ServiceHost.ConnectCredentialProvider();
        using var phone = await host.Phone();

        var reply = await phone.ProvenAsync("UNLOCK", id, key);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
        var msg = JsonSerializer.Deserialize<UnlockIpcMessage>((await FrameCodec.ReadFrameJsonAsync(cp))!, ProtocolJson.Options)!;
        // The frame must carry the saved PC, alice and secret with mode UNLOCK_OR_LOGON.
        Assert.Equal(new UnlockIpcMessage("DISPATCH_UNLOCK", "PC", "alice", "secret", "UNLOCK_OR_LOGON"), msg);
        var device = (await ServiceHost.Admin("GET_STATUS")).GetProperty("devices").EnumerateArray()
            .Single(d => d.GetProperty("device_id").GetString() == id);
        // A successful unlock must set last_unlock_at on the device as a string.
        Assert.Equal(JsonValueKind.String, device.GetProperty("last_unlock_at").ValueKind);
    }

    [Fact]
    public async Task Lock_locks_the_console_session()
    {
        var lockLog = Environment.GetEnvironmentVariable("AIRTOUCH_LOCK_LOG");
        Assert.False(string.IsNullOrEmpty(lockLog), "run the tests as README says (AIRTOUCH_LOCK_LOG)");
        // Each lock is expected to add one line to the file named by AIRTOUCH_LOCK_LOG. Lines are
        // counted before and after, so lines from earlier tests do not matter.
        var before = File.Exists(lockLog) ? File.ReadAllLines(lockLog).Length : 0;
        var (id, key) = await host.PairNewDevice();
        using var phone = await host.Phone();

        var reply = await phone.ProvenAsync("LOCK", id, key);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(before + 1, File.ReadAllLines(lockLog).Length);
    }

    [Fact]
    public async Task Auto_lock_is_refused_on_the_free_plan_and_disarming_is_allowed()
    {
        var (id, key) = await host.PairNewDevice();
        using var phone = await host.Phone();

        // Arming on the free plan is refused with reason pro_required, and the entitlement is
        // attached. Disarming must still succeed and leave no auto-lock active.
        var on = await phone.ProvenAsync("AUTO_LOCK", id, key, new { enabled = true });
        Assert.Equal(ErrorCodes.QuotaExceeded, on.GetProperty("error_code").GetString());
        Assert.Equal("pro_required", on.GetProperty("quota_reason").GetString());
        Assert.False(on.GetProperty("entitlement").GetProperty("is_pro").GetBoolean());

        var off = await phone.ProvenAsync("AUTO_LOCK", id, key, new { enabled = false });
        Assert.True(off.GetProperty("ok").GetBoolean());
        Assert.Equal(0, (await ServiceHost.Admin("GET_STATUS")).GetProperty("auto_lock_active_count").GetInt32());
    }

    [Fact]
    public async Task Ping_answers_ok()
    {
        using var phone = await host.Phone();
        Assert.True((await phone.RequestAsync("PING", new { })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Pairing_is_refused_with_a_wrong_or_spent_token()
    {
        var qr = ServiceHost.Qr(await ServiceHost.Admin("CREATE_PAIR_QR"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var phone = await host.Phone();

        // This picks a code that can never equal the real one.
        var wrongCode = qr.VerifyCode == "000000" ? "000001" : "000000";
        // A wrong code and a wrong token give the same error. The correct attempt after them still
        // succeeds, so those refusals do not spend the token. Once it has succeeded, the same
        // token is refused for a second device.
        Assert.Equal(ErrorCodes.InvalidPairToken, Code(await phone.PairAsync(qr with { VerifyCode = wrongCode }, "d1", key)));
        Assert.Equal(ErrorCodes.InvalidPairToken, Code(await phone.PairAsync(qr with { PairToken = "WRONG" }, "d1", key)));
        Assert.True((await phone.PairAsync(qr, "d1", key)).GetProperty("ok").GetBoolean());
        Assert.Equal(ErrorCodes.InvalidPairToken, Code(await phone.PairAsync(qr, "d2", key)));
    }

    [Fact]
    public async Task Unknown_device_bad_signature_and_stale_challenge_are_refused()
    {
        var (id, key) = await host.PairNewDevice();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var phone = await host.Phone();

        // ProvenAsync returns the CHALLENGE reply itself when it is not ok, so this error may come
        // from the challenge step.
        Assert.Equal(ErrorCodes.DeviceNotPaired, Code(await phone.ProvenAsync("UNLOCK", "no-such-device", key)));
        // The signature is made by a key that was never registered for the device.
        Assert.Equal(ErrorCodes.SignatureInvalid, Code(await phone.ProvenAsync("LOCK", id, stranger)));
        // A challenge the service never issued is reported as expired.
        Assert.Equal(ErrorCodes.ChallengeExpired, Code(await phone.RequestAsync("LOCK", new { device_id = id, challenge = "x", signature = "x" })));

        // A challenge is used up by one command, even when that command was refused.
        var challenge = (await phone.RequestAsync("CHALLENGE", new { device_id = id })).GetProperty("challenge").GetString()!;
        // The reply to this badly signed command is ignored. The command only serves to use up the
        // challenge.
        await phone.RequestAsync("LOCK", new { device_id = id, challenge, signature = "AAAA" });
        var signature = Convert.ToBase64String(key.SignData(System.Text.Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // Even a correct signature over the used challenge must now be refused as expired.
        Assert.Equal(ErrorCodes.ChallengeExpired, Code(await phone.RequestAsync("LOCK", new { device_id = id, challenge, signature })));
    }

    [Fact]
    public async Task Five_bad_signatures_rate_limit_the_device()
    {
        var (id, key) = await host.PairNewDevice();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var phone = await host.Phone();

        // After five failed signatures, a sixth attempt with the right key is still refused. The
        // limit therefore follows the device, not the key used.
        for (var i = 0; i < 5; i++)
            Assert.Equal(ErrorCodes.SignatureInvalid, Code(await phone.ProvenAsync("LOCK", id, stranger)));
        Assert.Equal(ErrorCodes.RateLimited, Code(await phone.ProvenAsync("LOCK", id, key)));
    }

    [Fact]
    public async Task Unlock_is_refused_without_credential_provider_or_credential()
    {
        // RESET_ALL first removes any credential left by earlier tests.
        await ServiceHost.Admin("RESET_ALL");
        var (id, key) = await host.PairNewDevice();
        using var phone = await host.Phone();

        // With no credential provider connected the refusal is PcNotLocked. Once one is connected
        // it becomes NoCredential, so the provider is checked before the credential.
        Assert.Equal(ErrorCodes.PcNotLocked, Code(await phone.ProvenAsync("UNLOCK", id, key)));
        using var cp = await ServiceHost.ConnectCredentialProvider();
        Assert.Equal(ErrorCodes.NoCredential, Code(await phone.ProvenAsync("UNLOCK", id, key)));
    }

    [Fact]
    public async Task Unlock_is_refused_once_the_daily_quota_is_spent()
    {
        // The service restarts with a daily limit of 1, and REFRESH_BOOTSTRAP then loads it. The
        // first unlock leaves 0 remaining. The second is refused with reason daily_unlocks and
        // limit 1. The finally restart restores the defaults even when an assertion fails.
        await host.RestartAsync(true, "--daily-unlocks", "1");
        try
        {
            await ServiceHost.Admin("REFRESH_BOOTSTRAP");
            var (id, key) = await host.PairNewDevice();
            await ServiceHost.SaveCredential();
            using var cp = await ServiceHost.ConnectCredentialProvider();
            using var phone = await host.Phone();

            Assert.Equal(0, (await phone.ProvenAsync("UNLOCK", id, key)).GetProperty("remaining").GetInt32());
            var refused = await phone.ProvenAsync("UNLOCK", id, key);
            Assert.Equal(ErrorCodes.QuotaExceeded, Code(refused));
            Assert.Equal("daily_unlocks", refused.GetProperty("quota_reason").GetString());
            Assert.Equal(1, refused.GetProperty("quota_limit").GetInt32());
        }
        finally
        {
            await host.RestartAsync(true);
        }
    }

    [Fact]
    public async Task Unknown_message_type_ends_the_session()
    {
        using var phone = await host.Phone();
        // An unknown type must make the service close the session. RequestAsync then reads null
        // and throws IOException.
        await Assert.ThrowsAsync<IOException>(() => phone.RequestAsync("FORMAT_DISK", new { }));
    }

    /// <summary>
    /// Returns null when the reply has no error_code, as for ok replies.
    /// </summary>
    private static string? Code(JsonElement reply) => reply.TryGetProperty("error_code", out var c) ? c.GetString() : null;
}
