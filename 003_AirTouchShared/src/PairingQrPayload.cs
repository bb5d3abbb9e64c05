/*
 * Contents of the pairing QR code; with ProtocolJson options, the Bluetooth fields are left out of
 * the JSON when null.
 */
using System.Collections.Generic;

namespace AirTouch.Shared
{
    public sealed record PairingQrPayload(
        int V,
        string PcId,
        string Host,
        List<string> Ips,
        int Port,
        string CertSha256,
        string PairToken,
        string VerifyCode,
        long Exp,
        string? BtMac = null,
        string? BtUuid = null
    );
}
