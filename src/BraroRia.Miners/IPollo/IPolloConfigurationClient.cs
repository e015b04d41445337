/*
 * Reads an iPollo miner's cgminer configuration through its API and rebuilds the active
 * algorithm's three pool slots as a plain pools array. It then writes back only the pool fields
 * that differ from the last read. ReadAsync must run for an IP before SubmitPoolsAsync, because
 * the submit compares a fresh read against the snapshot that ReadAsync stored. Both methods refuse
 * to run while the miner holds pending uncommitted edits. An IP left in reloadUnconfirmed makes
 * ReadAsync fail for that IP.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace BraroRia.Miners.IPollo;

public sealed class IPolloConfigurationClient(IPolloApi api) : Antminer.IPoolConfigurationTransport
{
    IPolloApi apiClient = api;
    /// <summary>
    /// Holds a deep copy of the last normalized read for each IP; SubmitPoolsAsync needs an entry
    /// to exist and to match a fresh read.
    /// </summary>
    readonly ConcurrentDictionary<string, JsonObject> snapshots = new();
    /// <summary>
    /// An IP is set here just before a reload or apply whose outcome is uncertain, and removed only
    /// after that step completes; if the step throws, the entry stays and ReadAsync refuses the IP.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> reloadUnconfirmed = new();
    /// <summary>
    /// Keeps values as ipollo-settings, minus the nine pool keys of the active algorithm, and lifts
    /// those keys into three pool objects. For algo etc and slot 2, the keys read are etc_pool2url,
    /// etc_pool2user and etc_pool2pw, with pw renamed to pass. A missing key becomes an empty
    /// string, while an object or array value throws.
    /// </summary>
    public static JsonObject Stable(JsonObject response)
    {
        var values = response["values"] as JsonObject ?? throw new InvalidDataException("iPollo configuration is incomplete.");
        var defaults = values["default"] as JsonObject ?? throw new InvalidDataException("iPollo default configuration missing.");
        var algo = defaults["algo"]?.ToString() ?? "";
        // Only etc and eth are accepted, since the algo string is part of every pool key name.
        if (algo is not ("etc" or "eth")) throw new InvalidDataException("Unsupported iPollo algorithm configuration.");
        // Works on a clone so that removing pool keys leaves the response untouched.
        var result = (JsonObject)values.DeepClone();
        var cloned = result["default"]!.AsObject();
        var pools = new JsonArray();
        for (var i = 1; i <= 3; i++)
        {
            var pool = new JsonObject();
            foreach (var field in new[] { ("url", "url"), ("user", "user"), ("pw", "pass") })
            {
                var key = $"{algo}_pool{i}{field.Item1}";
                if (defaults[key] is not null and not JsonValue) throw new InvalidDataException("Unsupported iPollo pool value.");
                pool[field.Item2] = defaults[key]?.ToString() ?? "";
                cloned.Remove(key);
            }
            pools.Add(pool);
        }
        return new JsonObject { ["pools"] = pools, ["ipollo-settings"] = result };
    }
    /// <summary>
    /// Passes only when uci changes returns an empty object; a missing or non-object changes member
    /// also throws.
    /// </summary>
    async Task CheckPending(string ip, CancellationToken token)
    { var response = await apiClient.ReadAsync(ip, "uci", "changes", new(), token).ConfigureAwait(false); if (response["changes"] is not JsonObject changes || changes.Count != 0) throw new InvalidOperationException("iPollo has pending configuration edits. Apply or discard them in its dashboard before reviewing here."); }

    public void ValidatePlan(string ip, JsonObject desired)
    {
        // Requires exactly three slots, the same number that Stable produces and that
        // SubmitPoolsAsync indexes.
        if (desired["pools"] is not JsonArray pools || pools.Count != 3) throw new ArgumentException("iPollo requires three pool slots.");
        foreach (var pool in pools) foreach (var field in new[] { "url", "user", "pass" }) if (pool?[field] is not JsonValue || pool[field]!.ToString().Length > 256 || pool[field]!.ToString().Any(char.IsControl)) throw new ArgumentException("iPollo pool fields must be at most 256 characters without control characters.");
    }
    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        if (reloadUnconfirmed.ContainsKey(ip)) throw new IOException("iPollo configuration may be saved, but miner reload was not confirmed. Check its dashboard.");
        await CheckPending(ip, token).ConfigureAwait(false);
        var result = Stable(await apiClient.ReadAsync(ip, "uci", "get", new() { ["config"] = "cgminer" }, token).ConfigureAwait(false));
        snapshots[ip] = (JsonObject)result.DeepClone();
        return result;
    }
    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // The array is cloned because a JsonNode that already has a parent cannot be added to
        // another object.
        ValidatePlan(ip, new() { ["pools"] = pools.DeepClone() });
        await CheckPending(ip, token).ConfigureAwait(false);
        var current = Stable(await apiClient.ReadAsync(ip, "uci", "get", new() { ["config"] = "cgminer" }, token).ConfigureAwait(false));
        // Stops before anything is sent if ReadAsync never ran for this IP, or if any setting has
        // changed since, including non-pool settings.
        if (!snapshots.TryGetValue(ip, out var snapshot) || !JsonNode.DeepEquals(current, snapshot)) throw new Antminer.PoolSubmissionNotSentException("iPollo configuration changed; review again.");
        var algo = current["ipollo-settings"]!["default"]!["algo"]!.ToString();
        var changes = new JsonObject();
        // Builds a delta keyed by firmware names; for example, a new user in index 0 with algo eth
        // becomes eth_pool1user.
        for (var i = 0; i < 3; i++) foreach (var field in new (string item1, string item2)[] { ("url", "url"), ("user", "user"), ("pw", "pass") })
                if (!JsonNode.DeepEquals(pools[i]![field.item2], current["pools"]![i]![field.item2])) changes[$"{algo}_pool{i + 1}{field.item1}"] = pools[i]![field.item2]!.DeepClone();
        if (changes.Count == 0) return;
        var device = await apiClient.DeviceInfoAsync(ip, token).ConfigureAwait(false); var engine = device["cgminer"]?.ToString() ?? ""; if (engine is not ("0" or "1")) throw new InvalidDataException("iPollo engine state could not be checked.");
        // Firmware without direct commit goes through the apply path only while the engine reports
        // 1; with the engine stopped, the method refuses rather than start mining.
        var directCommit = await apiClient.CanCommitPoolsAsync(ip, token).ConfigureAwait(false); if (!directCommit && engine == "0") throw new Antminer.PoolSubmissionNotSentException("This iPollo firmware requires Save & Apply. Use its dashboard while the mining engine is stopped; the app will not start it automatically.");
        await apiClient.StagePoolsAsync(ip, changes, token).ConfigureAwait(false);
        if (directCommit)
        {
            await apiClient.CommitPoolsAsync(ip, token).ConfigureAwait(false);
            // The flag brackets the reload, so a reload that throws leaves the IP blocked for
            // reads.
            if (engine == "1") { reloadUnconfirmed[ip] = true; await apiClient.ReloadMinerAsync(ip, token).ConfigureAwait(false); reloadUnconfirmed.TryRemove(ip, out _); }
            return;
        }
        // On the apply path the flag stays set if any later step throws, including the mismatch
        // check below.
        reloadUnconfirmed[ip] = true;
        // Waits one second, then requires the pending-changes list to be empty again before
        // re-reading.
        await apiClient.ApplyStagedPoolsAsync(ip, changes, token).ConfigureAwait(false); await Task.Delay(1000, token).ConfigureAwait(false); await CheckPending(ip, token).ConfigureAwait(false);
        var applied = Stable(await apiClient.ReadAsync(ip, "uci", "get", new() { ["config"] = "cgminer" }, token).ConfigureAwait(false));
        // Both the pools and every other setting must equal what was reviewed; on a mismatch,
        // ConfirmPoolsAsync is never called.
        if (!JsonNode.DeepEquals(applied["pools"], pools) || !JsonNode.DeepEquals(applied["ipollo-settings"], current["ipollo-settings"])) throw new IOException("iPollo applied settings differ from the review. Confirmation was withheld; firmware rollback is pending. Check the dashboard.");
        await apiClient.ConfirmPoolsAsync(ip, token).ConfigureAwait(false); reloadUnconfirmed.TryRemove(ip, out _);
    }
}
