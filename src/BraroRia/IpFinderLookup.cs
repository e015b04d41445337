using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Networking;

namespace BraroRia;

/// <summary>
/// The manual IP + MAC lookup of the IP Finder: the miner that answers at the address, with the
/// MAC it reports or, failing that, the one in the local neighbour cache.
/// </summary>
public static class IpFinderLookup
{
    public static async Task<IpReport?> FindAsync(string ip, CancellationToken token)
    {
        IpRange.Parse(ip);
        using var fleet = new MinerFleet();
        var miner = await fleet.DiscoverAsync(ip, 2500, true, token).ConfigureAwait(false);
        if (miner is not null) try { await fleet.EnrichAsync(miner, token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { }
        var mac = miner is { Mac: not "—" } ? miner.Mac : LocalNeighborCache.Resolve(ip);
        if (miner is null && mac is null) return null;
        return new IpReport(ip, mac ?? "—", "manual lookup", DateTimeOffset.Now) { Brand = miner?.DeviceType ?? "Unidentified device" };
    }
}
