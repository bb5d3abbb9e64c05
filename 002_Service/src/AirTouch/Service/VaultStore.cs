/*
 * Keeps the service's state in a data directory: a JSON config holding PC id, port, cold-logon
 * flag and paired devices, and one credential encrypted with Windows DPAPI in machine scope plus a
 * fixed entropy value. The config is loaded once in the constructor and held in memory. Every
 * device change edits Config.Devices under a single lock and then rewrites the whole config file.
 * The credential is never cached: SaveCredential serializes, encrypts and overwrites the vault
 * file, and LoadCredential reads and decrypts it on every call. The DPAPI calls go through
 * P/Invoke, with unmanaged buffers allocated and freed around each call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AirTouch.Shared;

namespace AirTouch.Service;

/// <summary>
/// Serialized to JSON with ProtocolJson options, and only those bytes are encrypted into vault.dat.
/// </summary>
public record StoredCredential(string Domain, string Username, string Password);

/// <summary>
/// Defaults apply when config.json is missing or unreadable; PcId is a new Guid each time a fresh
/// config is created, so it stays stable only while the file survives.
/// </summary>
public sealed class ServiceConfig
{
    public string PcId { get; set; } = Guid.NewGuid().ToString();
    public int Port { get; set; } = AirTouchConstants.DefaultPort;
    public bool AllowColdLogon { get; set; } = true;
    public List<PairedDeviceRecord> Devices { get; set; } = new();
}

/// <summary>
/// Handles all persistence: config.json + vault.dat via DPAPI (LocalMachine scope).
/// </summary>
public sealed class VaultStore
{
    private readonly string _configPath;
    private readonly string _vaultPath;
    /// <summary>
    /// Must be identical for protect and unprotect; if it differs, CryptUnprotectData fails and
    /// LoadCredential throws for any existing vault.dat.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AirTouch.Vault.v1.Entropy");
    /// <summary>
    /// Guards file writes and the Devices list. Monitor locks are reentrant, so the locked methods
    /// below can call SaveConfig, which takes the same lock again.
    /// </summary>
    private readonly object _lock = new();

    public ServiceConfig Config { get; private set; }

    public VaultStore(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _configPath = Path.Combine(dataDir, "config.json");
        _vaultPath = Path.Combine(dataDir, "vault.dat");
        // Runs before the instance is shared, and creates config.json if it does not exist yet.
        Config = LoadConfig();
    }

    // ---------------------------------------------------------------------------
    // Credential (single stored credential)
    // ---------------------------------------------------------------------------

    public bool HasCredential => File.Exists(_vaultPath);

    /// <summary>
    /// Only one credential is kept; each call replaces the previous file entirely.
    /// </summary>
    public void SaveCredential(StoredCredential credential)
    {
        lock (_lock)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(credential, ProtocolJson.Options);
            try
            {
                var encrypted = DpapiProtect(plain);
                // If protection throws, nothing is written and any earlier vault.dat stays as it
                // was.
                File.WriteAllBytes(_vaultPath, encrypted);
            }
            finally
            {
                Array.Clear(plain); // clear plain text from managed heap
            }
        }
    }

    /// <summary>
    /// Returns null when no vault file exists; a decryption failure surfaces as
    /// InvalidOperationException from DpapiUnprotect.
    /// </summary>
    public StoredCredential? LoadCredential()
    {
        lock (_lock)
        {
            if (!File.Exists(_vaultPath)) return null;
            var encrypted = File.ReadAllBytes(_vaultPath);
            var plain = DpapiUnprotect(encrypted);
            try
            {
                return JsonSerializer.Deserialize<StoredCredential>(plain, ProtocolJson.Options);
            }
            finally
            {
                Array.Clear(plain);
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Paired devices
    // ---------------------------------------------------------------------------

    public void AddOrUpdateDevice(PairedDeviceRecord device)
    {
        lock (_lock)
        {
            // Removing before adding makes this an upsert: duplicates by DeviceId collapse to one,
            // and an updated device moves to the end of the list.
            Config.Devices.RemoveAll(d => d.DeviceId == device.DeviceId);
            Config.Devices.Add(device);
            SaveConfig();
        }
    }

    /// <summary>
    /// Writes the config only when something was actually removed; the return value reports that.
    /// </summary>
    public bool RemoveDevice(string deviceId)
    {
        lock (_lock)
        {
            var removed = Config.Devices.RemoveAll(d => d.DeviceId == deviceId);
            if (removed > 0) SaveConfig();
            return removed > 0;
        }
    }

    public PairedDeviceRecord? FindDevice(string deviceId)
    {
        lock (_lock) return Config.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
    }

    public void MarkUnlocked(string deviceId)
    {
        lock (_lock)
        {
            // An unknown deviceId is a silent no-op and causes no file write.
            var idx = Config.Devices.FindIndex(d => d.DeviceId == deviceId);
            if (idx >= 0)
            {
                // The record is replaced with a modified copy rather than changed in place.
                Config.Devices[idx] = Config.Devices[idx] with
                {
                    LastUnlockAt = DateTimeOffset.UtcNow
                };
                SaveConfig();
            }
        }
    }

    /// <summary>
    /// Deletes the credential and all pairings but keeps PcId, Port and AllowColdLogon, then
    /// persists that.
    /// </summary>
    public void ResetAll()
    {
        lock (_lock)
        {
            if (File.Exists(_vaultPath)) File.Delete(_vaultPath);
            Config.Devices.Clear();
            SaveConfig();
        }
    }

    // ---------------------------------------------------------------------------
    // Config persist
    // ---------------------------------------------------------------------------

    public void SaveConfig()
    {
        lock (_lock)
        {
            // A copy of the shared options enables indentation without altering
            // ProtocolJson.Options itself.
            var json = JsonSerializer.Serialize(Config,
                new JsonSerializerOptions(ProtocolJson.Options) { WriteIndented = true });
            File.WriteAllText(_configPath, json, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Falls back to defaults when the file is missing, fails to parse, or deserializes to null.
    /// The fallback is written at once, replacing an unreadable file.
    /// </summary>
    private ServiceConfig LoadConfig()
    {
        if (File.Exists(_configPath))
        {
            try
            {
                var json = File.ReadAllText(_configPath, Encoding.UTF8);
                var cfg = JsonSerializer.Deserialize<ServiceConfig>(json, ProtocolJson.Options);
                if (cfg is not null) return cfg;
            }
            catch { /* corrupt config -- start fresh */ }
        }

        var fresh = new ServiceConfig();
        var freshJson = JsonSerializer.Serialize(fresh,
            new JsonSerializerOptions(ProtocolJson.Options) { WriteIndented = true });
        File.WriteAllText(_configPath, freshJson, Encoding.UTF8);
        return fresh;
    }

    // ---------------------------------------------------------------------------
    // DPAPI via P/Invoke (LocalMachine scope)
    // ---------------------------------------------------------------------------

    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Field order matches the Win32 blob layout: byte count, then pointer to the bytes.
    /// </summary>
    private struct DATA_BLOB
    {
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
    /// Copies the input and entropy into unmanaged memory and calls DPAPI. It then copies the
    /// output back into a managed array and frees the output with LocalFree, since DPAPI allocated
    /// it, and frees the inputs with FreeHGlobal.
    /// </summary>
    private static byte[] DpapiProtect(byte[] data)
    {
        var inBlob = AllocBlob(data);
        var optBlob = AllocBlob(Entropy);
        try
        {
            // LOCAL_MACHINE lets any process on this machine decrypt, not only the encrypting
            // user; UI_FORBIDDEN makes DPAPI fail instead of prompting, which matters for a
            // service without a desktop.
            var flags = CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN;
            if (!CryptProtectData(ref inBlob, "AirTouchVault", ref optBlob,
                    IntPtr.Zero, IntPtr.Zero, flags, out var outBlob))
                throw new InvalidOperationException($"CryptProtectData failed: {Marshal.GetLastWin32Error()}");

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
            FreeBlob(inBlob);
            FreeBlob(optBlob);
        }
    }

    private static byte[] DpapiUnprotect(byte[] encrypted)
    {
        var inBlob = AllocBlob(encrypted);
        var optBlob = AllocBlob(Entropy);
        try
        {
            // No scope flag is passed here because the scope is recorded inside the protected
            // blob.
            var flags = CRYPTPROTECT_UI_FORBIDDEN;
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, ref optBlob,
                    IntPtr.Zero, IntPtr.Zero, flags, out var outBlob))
                throw new InvalidOperationException($"CryptUnprotectData failed: {Marshal.GetLastWin32Error()}");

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
            FreeBlob(inBlob);
            FreeBlob(optBlob);
        }
    }

    /// <summary>
    /// The caller owns the returned unmanaged buffer and must release it with FreeBlob.
    /// </summary>
    private static DATA_BLOB AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DATA_BLOB { cbData = data.Length, pbData = ptr };
    }

    private static void FreeBlob(DATA_BLOB blob)
    {
        if (blob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(blob.pbData);
    }
}
