/*
 * Advertises this PC on the LAN through mDNS / DNS-SD (Makaretu.Dns.Multicast): one instance of
 * _airtouch._tcp on the service port, with TXT pc_id, cert_sha256 and v so a phone can find the PC
 * and check the certificate it pinned. RequestRestart sends the announcement again, for example
 * after the machine wakes and its addresses change.
 */
using AirTouch.Shared;
using Makaretu.Dns;

namespace AirTouch.Service;

/// <summary>
/// mDNS responder for the phone's discovery.
/// </summary>
public sealed class MdnsResponder
{
    private readonly VaultStore _vault;
    private readonly CertManager _cert;
    private readonly Action<string> _log;
    private ServiceDiscovery? _discovery;
    private ServiceProfile? _profile;

    public MdnsResponder(VaultStore vault, CertManager cert, Action<string> log)
    {
        _vault = vault;
        _cert = cert;
        _log = log;
    }

    /// <summary>
    /// Advertises until ct is cancelled, then withdraws the instance.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var mdns = new MulticastService();
        using var discovery = new ServiceDiscovery(mdns);
        var profile = new ServiceProfile($"AirTouch-{Environment.MachineName}", AirTouchConstants.MdnsServiceType, (ushort)_vault.Config.Port);
        profile.AddProperty("pc_id", _vault.Config.PcId);
        profile.AddProperty("cert_sha256", _cert.Sha256FingerprintHex);
        profile.AddProperty("v", AirTouchConstants.ProtocolVersion.ToString());
        discovery.Advertise(profile);
        mdns.Start();
        (_discovery, _profile) = (discovery, profile);
        _log($"[mDNS] Advertising {profile.FullyQualifiedName} on port {_vault.Config.Port}.");
        try
        {
            await Task.Delay(Timeout.Infinite, ct);
        }
        finally
        {
            (_discovery, _profile) = (null, null);
            discovery.Unadvertise(profile);
            mdns.Stop();
        }
    }

    /// <summary>
    /// Announces the instance again.
    /// </summary>
    public void RequestRestart(string reason)
    {
        _log($"[mDNS] Re-announcing ({reason}).");
        if (_discovery is { } d && _profile is { } p) d.Announce(p);
    }
}
