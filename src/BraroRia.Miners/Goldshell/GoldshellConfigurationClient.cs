/*
 * Reads pool and setting data from a Goldshell device through GoldshellApi and writes pools back,
 * guarded by a per-IP snapshot. StablePools gives both reads and submissions one normalized form.
 * ReadAsync stores the snapshot after confirming the device via "status". SubmitPoolsAsync refuses
 * to send unless a fresh read equals that snapshot.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners.Goldshell;

public sealed class GoldshellConfigurationClient : IPoolConfigurationTransport
{
    private GoldshellApi Api;
    private readonly ConcurrentDictionary<string, JsonArray> snapshots = new();

    public GoldshellConfigurationClient(GoldshellApi api)
    {
        Api = api;
    }

    /// <summary>
    /// Throws on a non-array or empty reply, or on an entry without url, user and pass values. It
    /// removes "active" and "legal" from a clone, so those fields never take part in snapshot
    /// comparison.
    /// </summary>
    public static JsonArray StablePools(JsonNode? response)
    {
        if (response is not JsonArray a || a.Count is 0)
            throw new InvalidDataException("Goldshell did not return existing pool slots.");
        var pools = (JsonArray)a.DeepClone();
        foreach (var node in pools)
        {
            if (node is not JsonObject p || p["url"] is not JsonValue || p["user"] is not JsonValue || p["pass"] is not JsonValue)
                throw new InvalidDataException("Goldshell firmware does not expose the complete pool configuration. Passwords cannot be preserved safely.");
            p.Remove("active");
            p.Remove("legal");
        }
        return pools;
    }

    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        var st = await Api.GetAsync(ip, "status", false, token, 3000).ConfigureAwait(false);
        if (!GoldshellApi.IsGoldshell(st))
            throw new InvalidDataException("Select a supported Goldshell device.");
        var pools = await Api.GetAsync(ip, "pools", true, token, 3000).ConfigureAwait(false);
        var settings = await Api.GetAsync(ip, "setting", true, token, 3000).ConfigureAwait(false);
        if (settings is not JsonObject setting)
            throw new InvalidDataException("Goldshell settings could not be read.");
        var stablePools = StablePools(pools);
        snapshots[ip] = (JsonArray)stablePools.DeepClone();
        return new JsonObject { ["pools"] = stablePools, ["goldshell-settings"] = setting.DeepClone() };
    }

    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // The desired list passes the same checks, and any active or legal keys in it are dropped.
        var desired = StablePools(pools);
        var current = await Api.GetAsync(ip, "pools", true, token, 3000).ConfigureAwait(false);
        var fresh = StablePools(current);
        // A missing snapshot, any drift, or a different slot count stops the submission.
        if (!snapshots.TryGetValue(ip, out var expected) || !JsonNode.DeepEquals(fresh, expected) || desired.Count != fresh.Count)
            throw new Antminer.PoolSubmissionNotSentException("Goldshell pool list changed before submission. Review again.");
        // Starts from the raw current reply, so active, legal and other firmware fields are sent
        // back. Desired keys overwrite by index: current {url:"a",user,pass,active:true} with
        // desired url "x" becomes {url:"x",user,pass,active:true}.
        var prepared = (JsonArray)current!.DeepClone();
        for (var i = 0; i < prepared.Count; i++)
            foreach (var item in desired[i]!.AsObject())
                prepared[i]![item.Key] = item.Value?.DeepClone();
        await Api.PutPoolsAsync(ip, prepared, token).ConfigureAwait(false);
    }
}
