/*
 * Adapts IBeLinkApi to the pool configuration transport. It reads the pool slots from
 * /api/getPools and writes them back as the nine form fields that UpdatePoolsAsync requires. Data
 * in both directions passes through ValidatePlan, so only exactly three slots with url, user and
 * pass values are accepted.
 */
using System.Text.Json.Nodes;

namespace BraroRia.Miners.IBeLink;

public sealed class IBeLinkConfigurationClient : Antminer.IPoolConfigurationTransport
{
    private readonly IBeLinkApi api;
    public IBeLinkConfigurationClient(IBeLinkApi api) => this.api = api;
    /// <summary>
    /// The ip argument is not used. Each slot needs exactly the keys url, user and pass, and each
    /// value must be at most 256 characters with no control characters.
    /// </summary>
    public void ValidatePlan(string ip, JsonObject desired)
    {
        if (desired["pools"] is not JsonArray pools || pools.Count != 3)
            throw new ArgumentException("This iBeLink firmware requires exactly three existing pool slots.");
        foreach (JsonNode? node in pools)
        {
            if (node is not JsonObject slot || slot.Count != 3 || slot.Any(k => k.Key is not ("url" or "user" or "pass")))
                throw new ArgumentException("Unsupported iBeLink pool fields.");
            foreach (var key in new[] { "url","user","pass" })
                if (slot[key] is not JsonValue v || v.ToString().Length > 256 || v.ToString().Any(char.IsControl))
                    throw new ArgumentException("iBeLink fields must be at most 256 characters without control characters.");
        }
    }
    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        var d = await api.ReadJsonAsync(ip, "/api/getPools", token).ConfigureAwait(false);
        // Cloned because a JsonNode can have only one parent, and d already owns the pools node.
        var o = new JsonObject { ["pools"] = d["pools"]?.DeepClone() };
        ValidatePlan(ip, o);
        return o;
    }
    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        ValidatePlan(ip, new JsonObject { ["pools"] = pools.DeepClone() });
        var fields = new Dictionary<string, string>();
        // Slot index i maps to suffix i + 1; for example, pools[0]'s url becomes Pool1.
        for (int i = 0; i < 3; i++) { fields[$"Pool{i + 1}"] = pools[i]!["url"]!.ToString(); fields[$"UserName{i + 1}"] = pools[i]!["user"]!.ToString(); fields[$"Password{i + 1}"] = pools[i]!["pass"]!.ToString(); }
        await api.UpdatePoolsAsync(ip, fields, token).ConfigureAwait(false);
    }
}
