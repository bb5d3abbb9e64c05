/*
 * Binds paid licence keys to this computer and meters a free daily allowance for remote unlocks.
 * The constructor derives a hashed machine id, merges the saved quota copies, and loads the saved
 * receipt, which counts only if its signature checks out and its machine id matches. Activation,
 * release and the periodic bootstrap talk to the server, replace or clear the receipt, and refresh
 * limits and update notices. All mutable state (_activeLicense, _quotaState) is read and written
 * under _lock, and methods ending in "Locked" expect the caller to already hold it. Both the
 * receipt and the quota state are stored DPAPI-encrypted, and the quota is also mirrored into the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace AirTouch.Service;

/// <summary>
/// 宿主机授权 + 免费配额（全机伴侣端）。
/// - 激活码绑定「本机电脑」（machineId），按 device_limit 占用名额
/// - 支持 plan_type=subscription 按 expires_at 过期自动降级
/// - 激活/解绑走 /api/license/*；启动时静默 bootstrap 拉取限制与最新版
/// - 解锁滑块：免费版每天 N 次，Pro/有效订阅不限
/// - 角标二维码：免费版带 mid + host 透传到落地页
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Guards _activeLicense and _quotaState; network calls are awaited outside it and only the
    /// state update afterwards is locked.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _licensePath;
    private readonly string _quotaPath;
    private readonly string _legacyQuotaPath;
    private readonly string _apiBaseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// Null when no receipt has passed signature verification; may still hold an expired
    /// subscription, so callers go through IsLicenseValidLocked rather than a null check.
    /// </summary>
    private StoredLicenseFile? _activeLicense;
    /// <summary>
    /// Never null after construction; LoadQuotaState always returns a state, even a fresh default
    /// one.
    /// </summary>
    private QuotaStateFile _quotaState;
    /// <summary>
    /// Passed as DPAPI entropy, so a blob made for the licence cannot be decrypted with
    /// QuotaEntropy and vice versa.
    /// </summary>
    private static readonly byte[] LicenseEntropy = Encoding.UTF8.GetBytes("AirTouch.License.v1.Entropy");
    private static readonly byte[] QuotaEntropy = Encoding.UTF8.GetBytes("AirTouch.Quota.v1.Entropy");
    /// <summary>
    /// Shadow copy of the encrypted quota under HKLM, kept beside quota.dat so deleting the file
    /// alone does not reset the count.
    /// </summary>
    const string ShadowRegistryPath = @"SOFTWARE\AirTouch";
    const string ShadowRegistryValue = "QuotaState";
    /// <summary>
    /// Only sets case-insensitive matching, so serialized files keep PascalCase property names
    /// while reads still accept camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions CamelJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// 32 lowercase hex characters from ComputeStableMachineId; sent to the server and compared
    /// with the machineId inside every receipt.
    /// </summary>
    public string MachineId { get; }

    /// <summary>
    /// True for a verified lifetime receipt or an unexpired subscription, so it can flip to false
    /// later without any call as time passes.
    /// </summary>
    public bool IsPro
    {
        get
        {
            lock (_lock)
                return IsLicenseValidLocked(_activeLicense);
        }
    }

    /// <summary>当前生效激活码（未激活/已过期返回 null）</summary>
    public string? ActiveLicenseKey
    {
        get
        {
            lock (_lock)
                return IsLicenseValidLocked(_activeLicense) ? _activeLicense?.LicenseKey : null;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: MachineId must exist before LoadQuotaState and
    /// LoadAndVerifyLocalLicense, because both reject data stamped with a different machine id.
    /// </summary>
    public LicenseManager(string dataDir, string fallbackPcId, string? apiBaseUrl = null)
    {
        Directory.CreateDirectory(dataDir);
        _licensePath = Path.Combine(dataDir, "license.dat");
        _quotaPath = Path.Combine(dataDir, "quota.dat");
        _legacyQuotaPath = Path.Combine(dataDir, "quota_state.json");
        // An explicit argument wins over the environment variable, which wins over the built-in
        // address; the trailing slash is trimmed so the "/api/..." suffixes join cleanly.
        _apiBaseUrl = (apiBaseUrl ?? Environment.GetEnvironmentVariable("AIRTOUCH_API_BASE") ?? "https://license.example").TrimEnd('/');
        // Eight-second timeout keeps a dead server from stalling activation or bootstrap for the
        // default 100 seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        MachineId = ComputeStableMachineId(fallbackPcId);
        _quotaState = LoadQuotaState();
        _activeLicense = LoadAndVerifyLocalLicense();
    }

    /// <summary>后台长期循环：启动 bootstrap + 每 12h 刷新（订阅到期降级 / 版本提示 / 远端解绑）。</summary>
    public async System.Threading.Tasks.Task RunBootstrapLoopAsync(System.Threading.CancellationToken ct)
    {
        // 启动后稍等再 bootstrap（避免与其它握手抢跑）
        try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
        // One bootstrap per 12 hours; BootstrapOnceAsync swallows everything except cancellation,
        // so a failed round only waits for the next one.
        while (!ct.IsCancellationRequested)
        {
            await BootstrapOnceAsync(ct);
            try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromHours(12), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Sends the current key (empty when none) and applies whatever the server returns: landing
    /// URL, free limits, release info and the authoritative licence status.
    /// </summary>
    public async System.Threading.Tasks.Task BootstrapOnceAsync(System.Threading.CancellationToken ct = default)
    {
        string? currentKey;
        // The key is snapshotted before the await so the lock is never held across network I/O.
        lock (_lock) { currentKey = _activeLicense?.LicenseKey; }
        try
        {
            var body = new { appVersion = "0.2.0", platform = "windows", machineId = MachineId, licenseKey = currentKey ?? "" };
            using var resp = await _http.PostAsJsonAsync(_apiBaseUrl + "/api/client/bootstrap", body, ct);
            // A non-success status leaves every local value untouched, as if offline.
            if (!resp.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A missing or false "ok" is treated the same as a failed request.
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return;

            lock (_lock)
            {
                if (root.TryGetProperty("proUrl", out var puEl))
                {
                    var p = puEl.GetString();
                    // An empty proUrl is ignored so the stored URL is never blanked by the server.
                    if (!string.IsNullOrEmpty(p)) _quotaState.ProUrl = p;
                }
                // freeQuotas：daily_unlocks -1=无限(Pro)，0=禁用
                if (root.TryGetProperty("freeQuotas", out var fq) && fq.ValueKind == JsonValueKind.Object)
                {
                    // A value of -1 means unlimited and 0 blocks every counted unlock, as
                    // CheckFeatureAccess reads it; non-integer values are skipped.
                    if (fq.TryGetProperty("daily_unlocks", out var d) && d.TryGetInt32(out var du)) _quotaState.DailyUnlockLimit = du;
                    if (fq.TryGetProperty("max_paired_pcs", out var mp) && mp.TryGetInt32(out var m)) _quotaState.MaxPairedPcs = m;
                }
                // 远端最新版提示
                if (root.TryGetProperty("latestRelease", out var rel) && rel.ValueKind == JsonValueKind.Object)
                {
                    if (rel.TryGetProperty("version", out var v) && v.GetString() is { Length: > 0 } ver) _quotaState.LatestVersion = ver;
                    if (rel.TryGetProperty("notes", out var notes) && notes.GetString() is { } ns) _quotaState.ReleaseNotes = ns;
                    // A relative path such as "/dl/x.exe" is joined to _apiBaseUrl; anything
                    // starting with "http" is stored as is.
                    if (rel.TryGetProperty("windows_url", out var wu) && wu.GetString() is { Length: > 0 } u)
                        _quotaState.UpdateUrl = u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u : _apiBaseUrl + u;
                }
                // 服务端权威许可态（静默免激活 + 订阅续费即时启用 + 远端吊销）
                if (root.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
                {
                    var status = lic.TryGetProperty("status", out var stEl) ? stEl.GetString() ?? "" : "";
                    // Clearing only happens when this machine had sent a key; with no key these
                    // statuses change nothing.
                    if (!string.IsNullOrEmpty(currentKey) && (status == "revoked" || status == "expired" || status == "unbound" || status == "not_found"))
                    {
                        Console.WriteLine($"[AirTouch.License] Server reported license status={status}; clearing local receipt.");
                        ClearLocalLicenseLocked();
                    }
                    else if (status == "active")
                    {
                        var receiptJson = lic.TryGetProperty("receiptJson", out var rjEl) ? rjEl.GetString() : null;
                        var signatureB64 = lic.TryGetProperty("signature", out var sgEl) ? sgEl.GetString() : null;
                        // When the counts are missing, the defaults 3 and 1 stand in, matching
                        // StoredLicenseFile.
                        var max = lic.TryGetProperty("maxDevices", out var mxEl) && mxEl.TryGetInt32(out var mx) ? mx : 3;
                        var bc = lic.TryGetProperty("boundCount", out var bcEl) && bcEl.TryGetInt32(out var b) ? b : 1;
                        // The server's answer alone does not activate: the receipt must verify
                        // against the embedded public key and name this MachineId.
                        if (!string.IsNullOrEmpty(receiptJson) && !string.IsNullOrEmpty(signatureB64) &&
                            VerifyReceiptSignature(receiptJson!, signatureB64!, MachineId, out var rp))
                        {
                            // Replaces any earlier receipt, which lets a renewed subscription or a
                            // key bound on the server side take effect without the user typing it.
                            _activeLicense = new StoredLicenseFile
                            {
                                ReceiptJson = receiptJson!, SignatureB64 = signatureB64!,
                                LicenseKey = rp!.Key, PlanType = string.IsNullOrWhiteSpace(rp.PlanType) ? "lifetime" : rp.PlanType,
                                ExpiresAt = rp.ExpiresAt, MaxDevices = max, BoundCount = bc
                            };
                            SaveLocalLicenseLocked(_activeLicense);
                            Console.WriteLine($"[AirTouch.License] License synced/auto-activated (plan={_activeLicense.PlanType}, bound={bc}/{max}).");
                        }
                        else if (_activeLicense != null)
                        {
                            _activeLicense.MaxDevices = max;
                            _activeLicense.BoundCount = bc;
                            SaveLocalLicenseLocked(_activeLicense);
                        }
                    }
                }
                // Saved on every successful reply, even when only the licence part changed, so
                // quota.dat and the registry copy stay in step.
                SaveQuotaStateLocked();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine("[AirTouch.License] Silent bootstrap skipped (offline): " + ex.Message);
        }
    }

    /// <summary>
    /// Never throws for network or server errors: every failure comes back as an unsuccessful
    /// result with a message for the user.
    /// </summary>
    public async System.Threading.Tasks.Task<LicenseOperationResult> ActivateAsync(string licenseKey, System.Threading.CancellationToken ct = default)
    {
        // Keys are normalized, so " atpro-ab12 " is sent as "ATPRO-AB12"; a null or blank key
        // fails before any request.
        var key = (licenseKey ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseOperationResult(false, "请输入激活码", null);

        try
        {
            var body = new { licenseKey = key, machineId = MachineId, machineName = Environment.MachineName, appVersion = "0.2.0" };
            using var resp = await _http.PostAsJsonAsync(_apiBaseUrl + "/api/license/activate", body, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The body is parsed before the status check so the server's "error" text can be shown
            // even on a 4xx reply.
            if (!resp.IsSuccessStatusCode || !root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var error = root.TryGetProperty("error", out var er) ? er.GetString() : "激活失败";
                return new LicenseOperationResult(false, error ?? "激活失败", null);
            }

            // A reply with ok=true but no receipt or signature throws here and ends up in the
            // catch below.
            var receiptJson = root.GetProperty("receiptJson").GetString() ?? "";
            var signatureB64 = root.GetProperty("signature").GetString() ?? "";
            var maxDevices = root.TryGetProperty("maxDevices", out var md) ? md.GetInt32() : 3;
            // The bound count is the length of the boundDevices array, or 1 when the array is
            // absent.
            var boundCount = root.TryGetProperty("boundDevices", out var db) && db.ValueKind == JsonValueKind.Array ? db.GetArrayLength() : 1;

            // Nothing is stored unless the signature and machine id check out, so a forged or
            // foreign receipt leaves the current state intact.
            if (!VerifyReceiptSignature(receiptJson, signatureB64, MachineId, out var parsed))
                return new LicenseOperationResult(false, "离线凭证签名校验失败，请检查客户端版本是否为官方最新版", null);

            lock (_lock)
            {
                _activeLicense = new StoredLicenseFile
                {
                    ReceiptJson = receiptJson,
                    SignatureB64 = signatureB64,
                    LicenseKey = parsed!.Key,
                    PlanType = string.IsNullOrWhiteSpace(parsed.PlanType) ? "lifetime" : parsed.PlanType,
                    ExpiresAt = parsed.ExpiresAt,
                    MaxDevices = maxDevices,
                    BoundCount = boundCount
                };
                SaveLocalLicenseLocked(_activeLicense);
            }

            // Called after the lock is released; GetEntitlementPayload takes the lock itself.
            return new LicenseOperationResult(true, $"激活成功，已解锁全部高级功能（已绑定 {boundCount}/{maxDevices} 台电脑）", GetEntitlementPayload());
        }
        catch (Exception ex)
        {
            return new LicenseOperationResult(false, "无法连接授权服务器（请检查网络）：" + ex.Message, null);
        }
    }

    /// <summary>
    /// Asks the server to release this machine's slot; the local receipt is deleted only after the
    /// server accepts.
    /// </summary>
    public async System.Threading.Tasks.Task<LicenseOperationResult> DeactivateAsync(System.Threading.CancellationToken ct = default)
    {
        string? key;
        lock (_lock)
            key = _activeLicense?.LicenseKey;

        if (string.IsNullOrWhiteSpace(key))
            return new LicenseOperationResult(false, "当前电脑未绑定激活码", null);

        try
        {
            var body = new { licenseKey = key, machineId = MachineId };
            using var resp = await _http.PostAsJsonAsync(_apiBaseUrl + "/api/license/deactivate", body, ct);
            // On failure the local receipt stays, so the machine is still licensed and the user
            // can retry.
            if (!resp.IsSuccessStatusCode)
                return new LicenseOperationResult(false, "解绑请求失败，请稍后重试", null);

            lock (_lock)
                ClearLocalLicenseLocked();

            return new LicenseOperationResult(true, "已成功解绑当前电脑，名额已释放", GetEntitlementPayload());
        }
        catch (Exception ex)
        {
            return new LicenseOperationResult(false, "无法连接授权服务器：" + ex.Message, null);
        }
    }

    /// <summary>
    /// 尝试消耗一次配额（仅 lan_unlock / lock_remote 走免费版计数；
    /// pause_input 仍交给调用方按 Pro 拦截）。
    /// </summary>
    public QuotaCheckResult CheckFeatureAccess(string featureKey)
    {
        // Counts one use of a free feature and answers whether it may run; the usage is saved at
        // once so a restart cannot undo it.
        lock (_lock)
        {
            var pro = BuildPersonalizedProUrlLocked();
            // A valid licence is never counted; -1 stands for unlimited in both limit and
            // remaining.
            if (IsLicenseValidLocked(_activeLicense))
                return new QuotaCheckResult(true, -1, 0, -1, pro);

            if (featureKey is "lan_unlock" or "lock_remote")
            {
                EnsureTodayWindowLocked();
                var limit = _quotaState.DailyUnlockLimit;
                // A negative limit from the server means unlimited for free users too; the used
                // count is reported but not increased.
                if (limit < 0) return new QuotaCheckResult(true, -1, _quotaState.DailyUnlockUsed, -1, pro);
                // Example: with limit 20 and used 19 the call below raises used to 20 and reports
                // 0 remaining; the next call is refused here. A limit of 0 always refuses.
                if (_quotaState.DailyUnlockUsed >= limit)
                    return new QuotaCheckResult(false, limit, _quotaState.DailyUnlockUsed, 0, pro);
                _quotaState.DailyUnlockUsed += 1;
                SaveQuotaStateLocked();
                return new QuotaCheckResult(true, limit, _quotaState.DailyUnlockUsed, Math.Max(0, limit - _quotaState.DailyUnlockUsed), pro);
            }

            // Every other feature key is refused for free users, with zero values.
            return new QuotaCheckResult(false, 0, 0, 0, pro);
        }
    }

    /// <summary>
    /// Builds the snake_case object handed to the UI, with licensed users shown as unlimited (-1)
    /// and free users shown their stored limits.
    /// </summary>
    public object GetEntitlementPayload()
    {
        lock (_lock)
        {
            // Rolls the day over first so a free user sees a reset count on a new day even before
            // any unlock.
            EnsureTodayWindowLocked();
            var isLicensed = IsLicenseValidLocked(_activeLicense);
            var plan = isLicensed ? (_activeLicense!.PlanType ?? "lifetime").ToLowerInvariant() : "free";
            var effLimit = isLicensed ? -1 : _quotaState.DailyUnlockLimit;
            var effUsed = isLicensed ? 0 : _quotaState.DailyUnlockUsed;
            // Remaining is -1 for unlimited; otherwise clamped at 0, so used 25 with limit 20
            // shows 0.
            var effRemaining = isLicensed || effLimit < 0 ? -1 : Math.Max(0, effLimit - effUsed);
            var effMaxPcs = isLicensed ? -1 : _quotaState.MaxPairedPcs;
            // Compared numerically, so a stored "0.10.0" counts as newer than "0.2.0".
            var updateAvailable = CompareSemVer(_quotaState.LatestVersion, "0.2.0") > 0;

            return new
            {
                is_pro = isLicensed, // 兼容旧字段名（实际为"已激活授权"，含订阅）
                plan_type = plan,
                expires_at = isLicensed ? _activeLicense!.ExpiresAt : null,
                license_key_masked = isLicensed ? MaskKey(_activeLicense!.LicenseKey) : null,
                bound_count = isLicensed ? _activeLicense!.BoundCount : 0,
                max_devices = isLicensed ? _activeLicense!.MaxDevices : 0,
                machine_id = MachineId,
                pro_url = BuildPersonalizedProUrlLocked(),
                daily_unlock_limit = effLimit,
                daily_unlock_used = effUsed,
                daily_unlock_remaining = effRemaining,
                max_paired_pcs = effMaxPcs,
                app_version = "0.2.0",
                latest_version = _quotaState.LatestVersion,
                release_notes = _quotaState.ReleaseNotes,
                update_available = updateAvailable,
                update_url = _quotaState.UpdateUrl,
            };
        }
    }

    // ---------------------------
    // 内部：配额 + 个性化落地页
    // ---------------------------
    private void EnsureTodayWindowLocked()
    {
        // Uses local time; the yyyy-MM-dd text sorts in date order, which the ordinal compare
        // below relies on.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // First use only records the date and does not save; the next save writes it.
        if (string.IsNullOrEmpty(_quotaState.LastDate))
        {
            _quotaState.LastDate = today;
            return;
        }
        // The counter resets only when the date moves forward, so setting the clock back keeps the
        // later date and its count.
        if (string.CompareOrdinal(today, _quotaState.LastDate) > 0)
        {
            _quotaState.LastDate = today;
            _quotaState.DailyUnlockUsed = 0;
            SaveQuotaStateLocked();
        }
    }

    /// <summary>
    /// Appends mid and host so the landing page can tell which machine came from; the values are
    /// URL-escaped.
    /// </summary>
    private string BuildPersonalizedProUrlLocked()
    {
        var baseUrl = string.IsNullOrWhiteSpace(_quotaState.ProUrl)
            ? "https://license.example/pro"
            : _quotaState.ProUrl;
        // Example: a base already holding "?ref=app" gets "&mid=..." instead of a second "?".
        var sep = baseUrl.Contains('?') ? "&" : "?";
        return $"{baseUrl}{sep}mid={Uri.EscapeDataString(MachineId)}&host={Uri.EscapeDataString(Environment.MachineName)}";
    }

    // ---------------------------
    // 内部：授权校验 / 持久化
    // ---------------------------
    private static bool IsLicenseValidLocked(StoredLicenseFile? lic)
    {
        // Lifetime plans never expire, and a receipt with no expiry is treated the same way.
        if (lic == null) return false;
        if (string.Equals(lic.PlanType, "lifetime", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.IsNullOrWhiteSpace(lic.ExpiresAt)) return true;
        // An expiry text that does not parse also counts as valid; a parsed one is compared with
        // the current UTC time, so a licence stays valid up to and including that instant.
        return !DateTimeOffset.TryParse(lic.ExpiresAt, out var exp) || DateTimeOffset.UtcNow <= exp;
    }

    /// <summary>
    /// Verifies an ECDSA SHA-256 signature in fixed-width r||s form over the exact UTF-8 bytes of
    /// the receipt string, then parses it and requires its machineId to equal expectedMachineId.
    /// </summary>
    private static bool VerifyReceiptSignature(string receiptJson, string signatureB64, string expectedMachineId, out LicenseReceiptPayload? parsed)
    {
        parsed = null;
        if (string.IsNullOrWhiteSpace(receiptJson) || string.IsNullOrWhiteSpace(signatureB64)) return false;
        try
        {
            // 公钥 SubjectPublicKeyInfo DER（X.509）
            byte[] spki = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEO4HF9ck/oVCcH2YB6L5swCprqTbRu2KZgPpsxFnvNglso7NKYDTMeMQoto6yJ6+/2byYtxFd+PMZfD1a+WaYlg==");
            byte[] sig = Convert.FromBase64String(signatureB64);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spki, out _);
            var data = Encoding.UTF8.GetBytes(receiptJson);
            // Verification runs on the raw string before parsing, so reformatting the JSON in any
            // way breaks the signature.
            if (!ec.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;

            var p = JsonSerializer.Deserialize<LicenseReceiptPayload>(receiptJson, CamelJson);
            if (p == null) return false;
            if (!string.Equals(p.MachineId, expectedMachineId, StringComparison.Ordinal)) return false;
            parsed = p;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null on a missing file, an unreadable blob or a failed check, leaving the machine
    /// unlicensed.
    /// </summary>
    private StoredLicenseFile? LoadAndVerifyLocalLicense()
    {
        if (!File.Exists(_licensePath)) return null;
        try
        {
            var enc = File.ReadAllBytes(_licensePath);
            var plain = DpapiUnprotect(enc);
            var stored = JsonSerializer.Deserialize<StoredLicenseFile>(plain, CamelJson);
            if (stored == null) return null;
            if (!VerifyReceiptSignature(stored.ReceiptJson, stored.SignatureB64, MachineId, out var p))
            {
                Console.WriteLine("[AirTouch.License] Local license failed offline signature verification; ignoring.");
                return null;
            }
            // Plan and expiry are taken from the signed receipt, overriding the unsigned copies in
            // the file; device counts are kept as stored.
            stored.PlanType = string.IsNullOrWhiteSpace(p!.PlanType) ? "lifetime" : p.PlanType;
            stored.ExpiresAt = p.ExpiresAt;
            return stored;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AirTouch.License] Failed to load local license: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Overwrites license.dat whole; DPAPI or I/O errors propagate to the caller.
    /// </summary>
    private void SaveLocalLicenseLocked(StoredLicenseFile stored)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(stored, CamelJson);
        var enc = DpapiProtect(json);
        File.WriteAllBytes(_licensePath, enc);
    }

    /// <summary>
    /// Drops the in-memory receipt even if deleting the file fails; a leftover file would be loaded
    /// again at the next start.
    /// </summary>
    private void ClearLocalLicenseLocked()
    {
        _activeLicense = null;
        if (File.Exists(_licensePath))
        {
            try { File.Delete(_licensePath); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Collects every readable copy of the quota and merges them so that removing one copy cannot
    /// lower the count; any copy stamped with another machine id is discarded on decryption.
    /// </summary>
    private QuotaStateFile LoadQuotaState()
    {
        var candidates = new List<QuotaStateFile>();
        if (File.Exists(_quotaPath))
        {
            // The encrypted file comes first, so when present it is candidates[0] and supplies the
            // limits below.
            var a = TryDecryptQuotaBytes(SafeReadAllBytes(_quotaPath));
            if (a != null) candidates.Add(a);
        }
        var fromReg = TryLoadQuotaFromRegistry();
        if (fromReg != null) candidates.Add(fromReg);

        bool deletedLegacyAfterRead = false;
        if (File.Exists(_legacyQuotaPath))
        {
            try
            {
                var legacy = JsonSerializer.Deserialize<QuotaStateFile>(File.ReadAllText(_legacyQuotaPath, Encoding.UTF8), CamelJson);
                if (legacy != null)
                {
                    legacy.MachineId = MachineId;
                    candidates.Add(legacy);
                }
                // The old plaintext file is removed once read; its data lives on only through the
                // merge.
                File.Delete(_legacyQuotaPath);
                deletedLegacyAfterRead = true;
            }
            catch { /* ignore */ }
        }

        if (candidates.Count == 0)
        {
            var q = new QuotaStateFile { MachineId = MachineId };
            // Assigned before saving because SaveQuotaStateLocked reads the field, which the
            // constructor has not set yet.
            _quotaState = q;
            SaveQuotaStateLocked();
            return q;
        }

        // The latest date wins; an empty date sorts lowest, so any dated copy beats it.
        var latestDate = candidates
            .Select(static c => c.LastDate ?? "")
            .OrderByDescending(static d => d, StringComparer.Ordinal)
            .First();

        // Example: file says day D with 5 used, registry says day D with 12, so 12 is kept; a copy
        // from an earlier day is ignored.
        var maxUsedOnLatestDay = candidates
            .Where(c => string.Equals(c.LastDate ?? "", latestDate, StringComparison.Ordinal))
            .Select(static c => Math.Max(0, c.DailyUnlockUsed))
            .DefaultIfEmpty(0)
            .Max();

        var src = candidates[0];
        var merged = new QuotaStateFile
        {
            MachineId = MachineId,
            LastDate = latestDate,
            DailyUnlockUsed = maxUsedOnLatestDay
        };

        // Out-of-range limits fall back to defaults: a stored 5000 becomes 20, while -1
        // (unlimited) passes.
        var lim = src.DailyUnlockLimit;
        merged.DailyUnlockLimit = lim < -1 || lim > 1000 ? 20 : src.DailyUnlockLimit;

        var mp = src.MaxPairedPcs;
        merged.MaxPairedPcs = mp < -1 || mp > 100 ? 2 : src.MaxPairedPcs;

        merged.ProUrl = string.IsNullOrWhiteSpace(src.ProUrl) ? "https://license.example/pro" : src.ProUrl;
        merged.LatestVersion = string.IsNullOrWhiteSpace(src.LatestVersion) ? "0.2.0" : src.LatestVersion;
        merged.ReleaseNotes = src.ReleaseNotes ?? "";
        merged.UpdateUrl = string.IsNullOrWhiteSpace(src.UpdateUrl) ? "https://license.example" : src.UpdateUrl;

        _quotaState = merged;
        // Saving recreates a missing copy when only one was found, or persists the merge after the
        // legacy file was removed.
        if (deletedLegacyAfterRead || candidates.Count < 2)
            SaveQuotaStateLocked();
        return merged;
    }

    /// <summary>
    /// Stamps the current MachineId, then writes the same encrypted bytes to the file and the
    /// registry; any failure is silently dropped, leaving only the in-memory count.
    /// </summary>
    private void SaveQuotaStateLocked()
    {
        try
        {
            _quotaState.MachineId = MachineId;
            var json = JsonSerializer.SerializeToUtf8Bytes(_quotaState, CamelJson);
            var enc = DpapiProtect(json, QuotaEntropy);
            File.WriteAllBytes(_quotaPath, enc);
            TrySaveQuotaToRegistry(enc);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for empty input, data that does not decrypt or parse, or a different machine
    /// id; an empty machine id is accepted.
    /// </summary>
    private QuotaStateFile? TryDecryptQuotaBytes(byte[]? enc)
    {
        if (enc == null || enc.Length == 0) return null;
        try
        {
            var dec = DpapiUnprotect(enc, QuotaEntropy);
            var q = JsonSerializer.Deserialize<QuotaStateFile>(dec, CamelJson);
            if (q == null) return null;
            if (!string.IsNullOrEmpty(q.MachineId) && !string.Equals(q.MachineId, MachineId, StringComparison.Ordinal))
                return null;
            return q;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads the 64-bit HKLM view explicitly so a 32-bit process sees the same key; any error,
    /// including lack of rights, yields null.
    /// </summary>
    private QuotaStateFile? TryLoadQuotaFromRegistry()
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = k.OpenSubKey(ShadowRegistryPath, false);
            if (sub?.GetValue(ShadowRegistryValue) is not byte[] enc) return null;
            return TryDecryptQuotaBytes(enc);
        }
        catch { return null; }
    }

    /// <summary>
    /// Needs write access to HKLM; without it the registry copy is skipped and only quota.dat is
    /// kept.
    /// </summary>
    private static void TrySaveQuotaToRegistry(byte[] enc)
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = k.CreateSubKey(ShadowRegistryPath, true);
            sub?.SetValue(ShadowRegistryValue, enc, RegistryValueKind.Binary);
        }
        catch { /* ignore */ }
    }

    private static byte[]? SafeReadAllBytes(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch { return null; }
    }

    // ---------------------------
    // 工具：机器 ID / DPAPI / 版本
    // ---------------------------
    private static string ComputeStableMachineId(string fallbackPcId)
    {
        var baseId = fallbackPcId;
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = sub?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(guid))
                baseId = "AIRTOUCH-PC-" + guid;
        }
        catch { /* ignore */ }

        var bytes = Encoding.UTF8.GetBytes(baseId);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Example: "ATPRO-ABCD-EFGH-IJKL-MNOP-QRST" gives "ATPRO-****-****-QRST"; keys shorter than 10
    /// characters get a fixed mask.
    /// </summary>
    private static string MaskKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length < 10) return "ATPRO-****";
        // ATPRO-XXXX-XXXX-XXXX-XXXX-XXXX => 仅末段明文
        var head = key[..6];
        var rest = key[6..];
        var tail = rest.Length >= 4 ? rest[^4..] : "****";
        return $"{head}****-****-{tail}";
    }

    /// <summary>
    /// Example: "v0.3" and "0.2.0" parse to [0,3] and [0,2,0]; at the second part 3 &gt; 2, so the
    /// result is positive. Missing parts count as 0, so "0.2" equals "0.2.0".
    /// </summary>
    private static int CompareSemVer(string? a, string? b)
    {
        static int[] Parse(string s)
        {
            // tolerate "v" prefix
            var trimmed = s.TrimStart('v', 'V');
            // Any part that is not a plain integer counts as 0, so "1.2-beta" is read as [1,0].
            return trimmed.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        }
        var pa = Parse(a ?? "0.0.0");
        var pb = Parse(b ?? "0.0.0");
        var len = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < len; i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    // DPAPI P/Invoke
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        /// <summary>
        /// Mirrors the native DATA_BLOB layout, a byte count followed by a pointer, so field order
        /// must not change.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string? szDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// LOCAL_MACHINE ties the blob to this computer instead of one user, so any account on it can
    /// decrypt; UI_FORBIDDEN makes DPAPI fail instead of prompting, which a service cannot show.
    /// </summary>
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Encrypts with the given entropy, or LicenseEntropy when none is passed; the same entropy
    /// must be given to DpapiUnprotect later.
    /// </summary>
    private static byte[] DpapiProtect(byte[] data, byte[]? entropy = null)
    {
        var inputBlob = AllocBlob(data);
        var entropyBlob = AllocBlob(entropy ?? LicenseEntropy);
        try
        {
            var ok = CryptProtectData(
                ref inputBlob,
                "AirTouchLicense",
                ref entropyBlob,
                IntPtr.Zero,
                IntPtr.Zero,
                CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN,
                out var outBlob);
            if (!ok) throw new InvalidOperationException($"CryptProtectData failed: {Marshal.GetLastWin32Error()}");
            try
            {
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                // The output buffer is allocated by DPAPI and must be freed with LocalFree, unlike
                // the inputs, which AllocBlob made with AllocHGlobal.
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            FreeBlob(inputBlob);
            FreeBlob(entropyBlob);
        }
    }

    /// <summary>
    /// Fails with InvalidOperationException when the entropy differs, the data is damaged or it was
    /// made on another machine.
    /// </summary>
    private static byte[] DpapiUnprotect(byte[] encrypted, byte[]? entropy = null)
    {
        var inputBlob = AllocBlob(encrypted);
        var entropyBlob = AllocBlob(entropy ?? LicenseEntropy);
        try
        {
            var ok = CryptUnprotectData(
                ref inputBlob,
                IntPtr.Zero,
                ref entropyBlob,
                IntPtr.Zero,
                IntPtr.Zero,
                CRYPTPROTECT_UI_FORBIDDEN,
                out var outBlob);
            if (!ok) throw new InvalidOperationException($"CryptUnprotectData failed: {Marshal.GetLastWin32Error()}");
            try
            {
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            FreeBlob(inputBlob);
            FreeBlob(entropyBlob);
        }
    }

    /// <summary>
    /// Copies the managed bytes into unmanaged memory that stays valid during the native call; each
    /// blob must be passed to FreeBlob.
    /// </summary>
    private static DATA_BLOB AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DATA_BLOB { cbData = data.Length, pbData = ptr };
    }

    private static void FreeBlob(DATA_BLOB blob)
    {
        if (blob.pbData != IntPtr.Zero)
            Marshal.FreeHGlobal(blob.pbData);
    }

    /// <summary>
    /// The on-disk licence record; ReceiptJson and SignatureB64 are the signed part, the other
    /// fields are copies or server counts.
    /// </summary>
    private sealed class StoredLicenseFile
    {
        public string ReceiptJson { get; set; } = "";
        public string SignatureB64 { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public string PlanType { get; set; } = "lifetime"; // lifetime | subscription
        public string? ExpiresAt { get; set; }
        public int MaxDevices { get; set; } = 3;
        public int BoundCount { get; set; } = 1;
    }

    /// <summary>
    /// Fields of the signed receipt, named in camelCase to match the server's JSON.
    /// </summary>
    private sealed class LicenseReceiptPayload
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("tier")] public string Tier { get; set; } = "pro";
        [JsonPropertyName("planType")] public string PlanType { get; set; } = "lifetime";
        [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
        [JsonPropertyName("maxDevices")] public int MaxDevices { get; set; } = 3;
        [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
        [JsonPropertyName("issuedAt")] public string IssuedAt { get; set; } = "";
    }

    /// <summary>
    /// The persisted quota and server settings; LastDate holds yyyy-MM-dd text and DailyUnlockUsed
    /// counts uses on that date.
    /// </summary>
    private sealed class QuotaStateFile
    {
        public string MachineId { get; set; } = "";
        public string LastDate { get; set; } = "";
        public int DailyUnlockUsed { get; set; }
        public int DailyUnlockLimit { get; set; } = 20;
        public int MaxPairedPcs { get; set; } = 2;
        public string ProUrl { get; set; } = "https://license.example/pro";
        public string LatestVersion { get; set; } = "0.2.0";
        public string ReleaseNotes { get; set; } = "";
        public string UpdateUrl { get; set; } = "https://license.example";
    }
}
