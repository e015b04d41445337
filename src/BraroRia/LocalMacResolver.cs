/*
 * Resolves the MAC address of an IPv4 host through an ARP request, but only if the address lies on
 * a subnet of an up local interface. Any other case, a failed request or an exception returns "—"
 * instead of a MAC.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BraroRia;

/// <summary>
/// Best-effort Windows Iphlpapi ARP lookup for an IPv4 address on one of this host's subnets.
/// </summary>
public static class LocalMacResolver
{
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destination, uint source, byte[] mac, ref uint length);

    public static string Resolve(string ip)
    {
        try
        {
            var parsed = IPAddress.Parse(ip);
            var target = parsed.GetAddressBytes();
            var sameSubnet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Any(a =>
                {
                    var local = a.Address.GetAddressBytes();
                    var mask = a.IPv4Mask.GetAddressBytes();
                    return local.Select((b, i) => (b & mask[i]) == (target[i] & mask[i])).All(x => x);
                });
            if (!sameSubnet) return "—";
            byte[] mac = new byte[6];
            uint length = 6;
            // BitConverter keeps the four bytes in their original memory order, which is the
            // layout SendARP reads.
            var ipv4 = BitConverter.ToUInt32(target);
            // Succeeds only on a zero result and a full six-byte address, formatted as
            // colon-separated uppercase hex pairs.
            return SendARP(ipv4, 0, mac, ref length) == 0 && length == 6
                ? string.Join(":", mac.Select(b => b.ToString("X2")))
                : "—";
        }
        catch { return "—"; }
    }
}
