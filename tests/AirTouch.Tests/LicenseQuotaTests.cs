/*
 * Licence and free-quota rules of LicenseManager, against the licence-server stand-in: an unlimited
 * limit, the daily roll-over, and no update notice unless the release is newer.
 */
using System.Text.Json;
using AirTouch.Service;
using AirTouch.Stubs;
using Xunit;

namespace AirTouch.Tests;

public sealed class LicenseQuotaTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("airtouch-license-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private async Task<LicenseManager> BootstrappedManager(params string[] serverArgs)
    {
        // The stub runs on a fixed port with the extra options added after it. It is disposed as
        // soon as this method returns, so each manager keeps only what its single bootstrap
        // fetched.
        using var server = new LicenseServerStub(["--port", "49302", .. serverArgs]);
        var license = new LicenseManager(_dir, "pc-test", server.BaseUrl);
        await license.BootstrapOnceAsync();
        return license;
    }

    private static JsonElement Entitlement(LicenseManager license) =>
        JsonSerializer.SerializeToElement(license.GetEntitlementPayload());

    [Fact]
    public async Task Unlimited_daily_limit_allows_without_counting()
    {
        // A daily limit of -1 means unlimited: access is allowed with limit -1, used 0 and
        // remaining -1, and the count is not raised.
        var license = await BootstrappedManager("--daily-unlocks", "-1");
        var result = license.CheckFeatureAccess("lan_unlock");
        Assert.Equal((true, -1, 0, -1), (result.Allowed, result.Limit, result.Used, result.Remaining));
        Assert.Equal(-1, Entitlement(license).GetProperty("daily_unlock_remaining").GetInt32());
    }

    [Fact]
    public void A_new_day_resets_the_count_carried_from_an_earlier_day()
    {
        // The saved state is from an earlier date, with 5 used against a limit of 3. No bootstrap
        // runs, so that limit is what the manager has.
        File.WriteAllText(Path.Combine(_dir, "quota_state.json"),
            """{"lastDate":"2000-01-01","dailyUnlockUsed":5,"dailyUnlockLimit":3}""");
        var license = new LicenseManager(_dir, "pc-test", "http://127.0.0.1:9");

        var result = license.CheckFeatureAccess("lock_remote");
        Assert.True(result.Allowed);
        // The new day resets used to 0, and this check counts one. That gives used 1 and remaining
        // 3 − 1 = 2. The old state file is expected to be gone afterwards.
        Assert.Equal((1, 2), (result.Used, result.Remaining));
        Assert.False(File.Exists(Path.Combine(_dir, "quota_state.json")));
    }

    [Theory]
    [InlineData("v0.2.0")]
    [InlineData("0.1.9")]
    public async Task No_update_is_offered_for_the_same_or_an_older_release(string latest)
    {
        // "v0.2.0" checks that a leading v is ignored and that an equal version is not newer.
        // "0.1.9" checks an older one.
        var license = await BootstrappedManager("--latest-version", latest);
        Assert.False(Entitlement(license).GetProperty("update_available").GetBoolean());
    }
}
