/*
 * Defines what each miner family provides: finding a Miner at an IP within a timeout, which may
 * give null, and updating an existing one.
 */
using BraroRia.Core;

namespace BraroRia.Miners;

public interface IMinerAdapter
{
    Task<Miner?> DiscoverAsync(string ip, int timeoutMs, bool webFallback, CancellationToken token);
    Task EnrichAsync(Miner miner, CancellationToken token);
    Task RefreshAsync(Miner miner, CancellationToken token);
}
