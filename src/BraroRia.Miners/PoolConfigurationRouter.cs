/*
 * Dispatches each pool-configuration call to the transport registered for the call's IP, passing
 * the same IP and arguments through unchanged.
 */
using System.Text.Json.Nodes;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners;

/// <summary>Routes pool-configuration calls to the transport selected for each device IP.</summary>
public sealed class PoolConfigurationRouter(IReadOnlyDictionary<string, IPoolConfigurationTransport> devices) : IPoolConfigurationTransport
{
    /// <summary>
    /// An IP missing from the dictionary throws ArgumentException, so none of the three operations
    /// reaches any transport for it.
    /// </summary>
    private IPoolConfigurationTransport For(string ip) => devices.TryGetValue(ip, out var v) ? v : throw new ArgumentException("This device was not selected for pool editing.");
    public void ValidatePlan(string ip, JsonObject desired) => For(ip).ValidatePlan(ip, desired);
    public Task<JsonObject> ReadAsync(string ip, CancellationToken token) => For(ip).ReadAsync(ip, token);
    public Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token) => For(ip).SubmitPoolsAsync(ip, pools, token);
}
