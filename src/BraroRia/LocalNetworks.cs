using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using BraroRia.Core;

namespace BraroRia;

/// <summary>
/// Local IPv4 network ranges of this host's up Ethernet and Wi-Fi interfaces, skipping
/// loopback and link-local addresses, masks whose host bits are not contiguous, and
/// networks wider than /16.
/// </summary>
public static class LocalNetworks
{
    /// <summary>Builds the CIDR range for <paramref name="address"/> under
    /// <paramref name="mask"/>, or <c>null</c> for non-IPv4, loopback, link-local,
    /// a non-contiguous mask or a prefix shorter than /16.</summary>
    public static string? Range(System.Net.IPAddress address, System.Net.IPAddress mask)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            mask.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            System.Net.IPAddress.IsLoopback(address)) return null;
        var octets = address.GetAddressBytes();
        if (octets[0] == 169 && octets[1] == 254) return null;
        var ip = Core.IpRange.Parse(address.ToString());
        var m = Core.IpRange.Parse(mask.ToString());
        var hostBits = ~m;
        if ((hostBits & (hostBits + 1)) != 0 || hostBits > 0xFFFF) return null;
        var prefix = System.Numerics.BitOperations.PopCount(m);
        return IpRange.Format(ip & m) + "/" + prefix;
    }

    /// <summary>Every usable CIDR block containing one of this host's up Ethernet or
    /// Wi-Fi IPv4 addresses, ordered by network address, deduplicated.</summary>
    public static IReadOnlyList<string> Detect()
    {
        // The set removes duplicates when two interfaces sit on the same network.
        var set = new HashSet<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                 n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)))
            {
                // A failure on one interface skips only that interface; a failure while listing
                // interfaces returns whatever was collected.
                try
                {
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    {
                        var cidr = Range(addr.Address, addr.IPv4Mask);
                        if (cidr != null) set.Add(cidr);
                    }
                }
                catch { }
            }
        }
        catch { }
        return set.OrderBy(s => IpRange.Parse(s.Split('/')[0])).ToList();
    }
}
