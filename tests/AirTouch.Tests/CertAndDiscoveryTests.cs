/*
 * The TLS certificate's life across restarts, and the mDNS advertisement answering a query for
 * _airtouch._tcp.local (run inside a private network namespace, as README says).
 */
using AirTouch.Service;
using AirTouch.Shared;
using Makaretu.Dns;
using Xunit;

namespace AirTouch.Tests;

public class CertManagerTests
{
    [Fact]
    public void Certificate_is_reused_across_restarts_and_regenerated_when_unreadable()
    {
        // The temporary folder is deleted in finally, even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("airtouch-cert-").FullName;
        try
        {
            // A second CertManager on the same folder must load the saved certificate, giving the
            // same fingerprint. Overwriting server.pfx with text must lead to a new certificate,
            // which is then itself reused.
            var first = new CertManager(dir).Sha256FingerprintHex;
            Assert.Equal(first, new CertManager(dir).Sha256FingerprintHex);

            File.WriteAllText(Path.Combine(dir, "certs", "server.pfx"), "not a pfx");
            var regenerated = new CertManager(dir).Sha256FingerprintHex;
            Assert.NotEqual(first, regenerated);
            Assert.Equal(regenerated, new CertManager(dir).Sha256FingerprintHex);
        }
        finally { Directory.Delete(dir, true); }
    }
}

/// <summary>
/// This class shares the "service" collection so the running service is the one answering the
/// query.
/// </summary>
[Collection("service")]
public class MdnsTests(ServiceHost host)
{
    [Fact]
    public async Task Query_for_the_service_type_is_answered_with_port_pc_id_and_fingerprint()
    {
        var pcId = (await ServiceHost.Admin("GET_STATUS")).GetProperty("pc_id").GetString();
        // RunContinuationsAsynchronously keeps the test's continuation off the discovery event's
        // thread when TrySetResult is called.
        var answered = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var mdns = new MulticastService();
        using var sd = new ServiceDiscovery(mdns);
        sd.ServiceInstanceDiscovered += (_, e) =>
        {
            // Only answers that carry a TXT record are kept, since the assertions need its
            // strings. Other answers are ignored and the query repeats.
            if (e.Message.AdditionalRecords.Concat(e.Message.Answers).OfType<TXTRecord>().Any()) answered.TrySetResult(e.Message);
        };
        mdns.Start();
        // The query is sent up to 20 times, 500 ms apart, about 10 s in all. If nothing arrives,
        // the WaitAsync below throws TimeoutException after 1 more second.
        for (var i = 0; i < 20 && !answered.Task.IsCompleted; i++)
        {
            sd.QueryServiceInstances(AirTouchConstants.MdnsServiceType);
            await Task.WhenAny(answered.Task, Task.Delay(500));
        }

        var message = await answered.Task.WaitAsync(TimeSpan.FromSeconds(1));
        var records = message.AdditionalRecords.Concat(message.Answers).ToList();
        Assert.Equal(AirTouchConstants.DefaultPort, records.OfType<SRVRecord>().First().Port);
        var txt = records.OfType<TXTRecord>().SelectMany(t => t.Strings).ToList();
        // The TXT strings must match the pc_id from GET_STATUS, the host's certificate fingerprint
        // and protocol version 1.
        Assert.Contains($"pc_id={pcId}", txt);
        Assert.Contains($"cert_sha256={host.CertSha256}", txt);
        Assert.Contains("v=1", txt);
    }
}
