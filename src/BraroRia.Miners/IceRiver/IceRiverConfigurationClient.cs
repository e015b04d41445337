/*
 * Reads and writes an IceRiver miner's three pool slots with an optimistic check. ReadAsync stores
 * a normalised snapshot per IP. SubmitPoolsAsync writes only when a fresh read still equals that
 * snapshot, so ReadAsync must run first for the same IP.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners.IceRiver;
public sealed class IceRiverConfigurationClient(IceRiverApi api) : IPoolConfigurationTransport {
    private IceRiverApi iceRiverApi = api;
    private readonly ConcurrentDictionary<string, JsonObject> snapshots = new();
    /// <summary>
    /// Requires exactly one entry per slot number 1 to 3, with "no" parsed as a number, so "2" and
    /// 2.0 both match. Returns the entries in slot order with addr renamed to url.
    /// </summary>
    public static JsonObject Stable(JsonObject data) {
        if (data["pools"] is not JsonArray a || a.Count != 3) throw new InvalidDataException("IceRiver must expose all three pool slots.");
        var pools = new JsonArray(); for (var i = 1; i <= 3; i++) { var p = a.OfType<JsonObject>().Where(p => double.TryParse(p["no"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n == i).ToList();
            if (p.Count != 1) throw new InvalidDataException("Invalid IceRiver pool slot numbering."); var s = p[0]; foreach (var key in new[] {"addr", "user", "pass"}) if (s[key] is not JsonValue) throw new InvalidDataException("IceRiver pool credentials are incomplete; cannot preserve them.");
            pools.Add(new JsonObject { ["url"] = s["addr"]!.DeepClone(), ["user"] = s["user"]!.DeepClone(), ["pass"] = s["pass"]!.DeepClone() }); }
        return new() { ["pools"] = pools };
    }
    public void ValidatePlan(string ip, JsonObject desired) { if (desired["pools"] is not JsonArray a || a.Count != 3) throw new ArgumentException("IceRiver requires three pool slots.");
        foreach (var p in a) foreach (var key in new[] { "url", "user", "pass" }) if (p?[key] is not JsonValue || p[key]!.ToString().Length > 127 || p[key]!.ToString().Any(char.IsControl)) throw new ArgumentException("IceRiver pool fields must contain at most 127 characters without control characters."); }
    /// <summary>
    /// A deep copy is stored, so edits to the returned object cannot change the snapshot.
    /// </summary>
    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token) { var s = Stable(await iceRiverApi.ConfigurationAsync(ip, token).ConfigureAwait(false)); snapshots[ip] = (JsonObject)s.DeepClone(); return s; }
    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token) { ValidatePlan(ip, new() { ["pools"] = pools.DeepClone() });
        // A missing snapshot counts as a change, so nothing is written without a prior ReadAsync.
        // The snapshot is not refreshed after writing.
        var current = Stable(await iceRiverApi.ConfigurationAsync(ip, token).ConfigureAwait(false)); if (!snapshots.TryGetValue(ip, out var original) || !JsonNode.DeepEquals(original, current)) throw new PoolSubmissionNotSentException("IceRiver pool settings changed before submission. Review again.");
        await iceRiverApi.WritePoolsAsync(ip, pools, token).ConfigureAwait(false); }
}
