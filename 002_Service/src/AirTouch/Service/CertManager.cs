/*
 * Supplies the listener with one TLS certificate and its SHA-256 fingerprint, both fixed at
 * construction. The constructor first tries the stored PFX with persisted key-set flags, then with
 * bare exportable flags, and deletes a file that neither attempt opens. When no certificate
 * results, it builds a self-signed ECDSA P-256 server certificate, writes its PFX, and reloads
 * those bytes through the same flag cascade, so both paths end with a similarly loaded object.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AirTouch.Service;

/// <summary>
/// Manages the service's self-signed TLS certificate.
/// The certificate is persisted as a PFX file under the data directory and
/// regenerated when that file is missing or cannot be loaded.
/// </summary>
public sealed class CertManager
{
    // Fixed PFX password so the stored cert can always be loaded back.
    private const string InternalPfxPassword = "AirTouch-Local-TLS-Cert-v1";

    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// Uppercase hex with no separators, 64 characters for the 32-byte hash; it stays the same
    /// across restarts only while server.pfx keeps loading.
    /// </summary>
    public string Sha256FingerprintHex { get; }


    /// <summary>
    /// Returns the service's TLS cert, loading <c>{dataDir}/certs/server.pfx</c> if it
    /// exists (decrypts with <see cref="InternalPfxPassword"/>), otherwise generating a
    /// fresh NIST P-256 self-signed cert and persisting it.
    /// </summary>
    public CertManager(string dataDir, bool useMachineKeySet = false)
    {
        var certDir = Path.Combine(dataDir, "certs");
        // CreateDirectory does nothing when the folder already exists, so first and later runs
        // take the same path.
        Directory.CreateDirectory(certDir);
        var pfxPath = Path.Combine(certDir, "server.pfx");

        // Preferred key storage: machine or user key set, persisted and exportable.
        var loadFlags = (useMachineKeySet
                ? X509KeyStorageFlags.MachineKeySet
                : X509KeyStorageFlags.UserKeySet)
            | X509KeyStorageFlags.PersistKeySet
            | X509KeyStorageFlags.Exportable;
        // Fallback key storage.
        var exportFlags = X509KeyStorageFlags.Exportable;

        X509Certificate2? cert = null;

        if (File.Exists(pfxPath))
        {
            // Try the preferred flag set first, then the fallback.
            cert = TryLoadPfx(pfxPath, loadFlags) ?? TryLoadPfx(pfxPath, exportFlags);

            // If loading fails, delete the bad file and regenerate. This changes the
            // cert fingerprint.
            if (cert is null)
            {
                // Any delete error is ignored, and generation below still runs because cert
                // remains null.
                try { File.Delete(pfxPath); } catch { }
            }
        }

        if (cert is null)
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest($"CN=AirTouch-{Environment.MachineName}", ecdsa, HashAlgorithmName.SHA256);

            // Not a CA; key usage digitalSignature; EKU id-kp-serverAuth.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                certificateAuthority: false, hasPathLengthConstraint: false,
                pathLengthConstraint: 0, critical: false));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature, critical: false));
            var serverAuthOids = new OidCollection();
            serverAuthOids.Add(new Oid("1.3.6.1.5.5.7.3.1")); // id-kp-serverAuth
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                serverAuthOids, critical: false));

            // Starting one day back lets a client whose clock runs up to a day behind see the
            // certificate as already valid; it expires ten years after creation.
            using var selfSigned = req.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddDays(-1),
                DateTimeOffset.UtcNow.AddYears(10));

            // selfSigned is disposed when this block ends, so the certificate kept is always one
            // rebuilt from these bytes.
            var pfxBytes = selfSigned.Export(X509ContentType.Pfx, InternalPfxPassword);
            File.WriteAllBytes(pfxPath, pfxBytes);
            // Reload the exported PFX with the same flags used for an existing cert.
            cert = TryLoadPfxBytes(pfxBytes, loadFlags) ?? TryLoadPfxBytes(pfxBytes, exportFlags) ?? new X509Certificate2(pfxBytes, InternalPfxPassword);
        }

        Certificate = cert;
        // The hash covers the whole encoded certificate, so every regeneration yields a new
        // fingerprint.
        Sha256FingerprintHex = Convert.ToHexString(
            Certificate.GetCertHash(HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Any exception, such as a corrupt file or refused key storage, becomes null so the caller can
    /// fall through to the next flag set.
    /// </summary>
    private static X509Certificate2? TryLoadPfx(string pfxPath, X509KeyStorageFlags flags)
    {
        try { return new X509Certificate2(pfxPath, InternalPfxPassword, flags); }
        catch { return null; }
    }

    /// <summary>
    /// Same as TryLoadPfx but reads from memory; only freshly generated bytes pass through it.
    /// </summary>
    private static X509Certificate2? TryLoadPfxBytes(byte[] pfxBytes, X509KeyStorageFlags flags)
    {
        try { return new X509Certificate2(pfxBytes, InternalPfxPassword, flags); }
        catch { return null; }
    }
}
