/*
 * Reads and rewrites a miner's two pool slots through its HTTP API. ReadAsync turns the flat
 * stratum and fallbackStratum fields of /api/system/info into a pools array of url, user and pass.
 * SubmitPoolsAsync reads that array again, compares it slot by slot with the wanted pools, and
 * sends only the differing fields in one PATCH. Both paths go through Info, which parses the
 * address and refuses any device whose deviceModel lacks the expected prefix, so an unrecognised
 * device is never written. When RestartAfterSave is set, a restart request follows a successful
 * PATCH.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BraroRia.Core;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners.NerdQaxe;

/// <summary>
/// Pool editing for NerdQAxe devices: the stratum and fallback stratum slots of
/// /api/system/info, written back through /api/system and applied by a restart.
/// </summary>
public sealed class NerdQaxeConfigurationClient(HttpMessageHandler? handler = null) : IPoolConfigurationTransport, IDisposable
{
    /// <summary>
    /// Proxy and redirects are off, so each request goes straight to the given address, and a
    /// request gives up after 10 seconds.
    /// </summary>
    readonly HttpClient http = new(handler ?? new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Field-name prefixes in slot order: index 0 is the main pool and index 1 the fallback. Each
    /// prefix is joined with URL, Port, User and Password.
    /// </summary>
    static readonly string[] Slots = ["stratum", "fallbackStratum"];
    public bool RestartAfterSave { get; set; }

    async Task<JsonObject> Info(string ip, CancellationToken token)
    {
        // Called only for its check; the parsed result is discarded. An address that IpRange.Parse
        // rejects therefore throws before any request is made.
        IpRange.Parse(ip);
        var info = await http.GetFromJsonAsync<JsonObject>($"http://{ip}/api/system/info", token).ConfigureAwait(false);
        // A missing deviceModel compares as an empty string, so it fails the prefix test.
        if (info is null || !(info["deviceModel"]?.ToString() ?? "").StartsWith("NerdQAxe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Select a supported NerdQaxe device.");
        return info;
    }

    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        var info = await Info(ip, token).ConfigureAwait(false);
        var pools = new JsonArray();
        foreach (var slot in Slots)
        {
            var host = info[slot + "URL"]?.ToString() ?? "";
            pools.Add(new JsonObject
            {
                ["url"] = host.Length == 0 ? "" : (host.Contains("://") ? host : "stratum+tcp://" + host) + ":" + info[slot + "Port"],
                ["user"] = info[slot + "User"]?.ToString() ?? "",
                ["pass"] = info[slot + "Password"]?.ToString() ?? ""
            });
        }
        return new JsonObject { ["pools"] = pools };
    }

    public void ValidatePlan(string ip, JsonObject desired)
    {
        // Only the slot count is checked here; the url values are checked when SubmitPoolsAsync
        // sends them.
        if (desired["pools"] is not JsonArray { Count: 2 }) throw new ArgumentException("NerdQaxe has two pool slots.");
    }

    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // Reading first re-runs the model check and gives the baseline for the per-field
        // comparison below.
        var current = (JsonArray)(await ReadAsync(ip, token).ConfigureAwait(false))["pools"]!;
        if (pools.Count != current.Count) throw new PoolSubmissionNotSentException("NerdQaxe has two pool slots.");
        var changes = new JsonObject();
        for (var i = 0; i < Slots.Length; i++)
        {
            // A url is parsed only when it differs from the current one. Its host and port are
            // then sent as separate fields, and the scheme is not sent. A url with no port that
            // Uri can resolve gives Port -1 and is refused.
            if (!JsonNode.DeepEquals(pools[i]?["url"], current[i]?["url"]))
            {
                if (!Uri.TryCreate(pools[i]?["url"]?.ToString(), UriKind.Absolute, out var uri) || uri.Port < 1)
                    throw new PoolSubmissionNotSentException($"Pool {i + 1} needs a host and port.");
                changes[Slots[i] + "URL"] = uri.Host;
                changes[Slots[i] + "Port"] = uri.Port;
            }
            // User and password are sent only when they changed; a missing value is written as
            // null.
            if (!JsonNode.DeepEquals(pools[i]?["user"], current[i]?["user"])) changes[Slots[i] + "User"] = pools[i]?["user"]?.ToString();
            if (!JsonNode.DeepEquals(pools[i]?["pass"], current[i]?["pass"])) changes[Slots[i] + "Password"] = pools[i]?["pass"]?.ToString();
        }
        // No differences means no request and no restart.
        if (changes.Count == 0) return;
        using var response = await http.PatchAsync($"http://{ip}/api/system", new StringContent(changes.ToJsonString(), System.Text.Encoding.UTF8, "application/json"), token).ConfigureAwait(false);
        // A non-success status throws before any restart is attempted.
        response.EnsureSuccessStatusCode();
        if (RestartAfterSave)
            (await http.PostAsync($"http://{ip}/api/system/restart", null, token).ConfigureAwait(false)).Dispose();
    }

    public void Dispose() => http.Dispose();
}
