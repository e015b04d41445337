using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using BraroRia.Core;

namespace BraroRia.Miners;

/// <summary>Saved pool configuration for one hardware MAC address.</summary>
public sealed record PoolRecoveryBackup(string Mac, string Brand, string Model, string PreviousIp, DateTimeOffset SavedAt, JsonObject Configuration)
{
    /// <summary>
    /// A recovery profile holds exactly this many pool slots.
    /// </summary>
    public const int MinerPoolSlots = 3;
    public void UpdateConfiguredPool(int slot, string url, string worker) { var pool = Configuration["pools"]![slot]!; pool["url"] = url; pool["user"] = worker; }
    public void Validate() => PoolRecoveryStore.Validate(this);
    /// <summary>
    /// One line a slot: its address and worker, or that it is empty.
    /// </summary>
    public IEnumerable<string> PoolStatusSummary() => (Configuration["pools"] as JsonArray ?? []).Select((p, i) =>
        string.IsNullOrWhiteSpace(p?["url"]?.ToString()) ? $"Pool {i + 1}: not configured" : $"Pool {i + 1}: {p["url"]} · worker {p["user"]}");
}
