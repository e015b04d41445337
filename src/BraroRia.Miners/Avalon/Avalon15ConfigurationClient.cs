/*
 * Reads and rewrites the three pool slots of an AvalonMiner 15XP. It uses two channels: the TCP
 * query API for the "version" and "stats" commands, and the HTTP dashboard for login.cgi,
 * updatecgconf.cgi and cgconf.cgi. ReadAsync builds the full current state and stores a clone of
 * it per IP. SubmitPoolsAsync needs that stored clone, so ReadAsync must run first for the same
 * IP. Submission rebuilds the state from the device and posts only if it equals the stored clone.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners.Avalon;

public sealed class Avalon15ConfigurationClient : IPoolConfigurationTransport, IDisposable
{
    /// <summary>
    /// Matches the whole string only: "AvalonMiner 15XP-" and exactly three digits, so "AvalonMiner
    /// 15XP-123" passes but "AvalonMiner 15XP-1234" or a trailing newline fails.
    /// </summary>
    public static bool SupportsModel(string model)
        => Regex.IsMatch(model, @"\AAvalonMiner 15XP-\d{3}\z");

    /// <summary>
    /// When set, replaces only the TCP "version" and "stats" queries; the dashboard requests still
    /// go through http.
    /// </summary>
    public Func<string, string, CancellationToken, Task<string>>? QueryOverride { get; set; }

    private readonly HttpClient http;
    private readonly Func<string, NetworkCredential?> credentials;
    /// <summary>
    /// Keyed by IP, written by ReadAsync and compared against by SubmitPoolsAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonObject> snapshots = new();

    public Avalon15ConfigurationClient(Func<string, NetworkCredential?> credentials, HttpMessageHandler? handler = null)
    {
        this.credentials = credentials;
        // With the default handler, the cookie container carries any cookie set by login.cgi into
        // the later dashboard requests. A redirect is not followed, so it reaches Send as a
        // non-success status and throws.
        var activeHandler = handler ?? new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            CookieContainer = new CookieContainer()
        };
        // The client itself has no timeout because Send caps each request with its own 8-second
        // linked token.
        http = new HttpClient(activeHandler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static JsonObject ParseConfiguration(string script)
    {
        // The body must be exactly the two script calls, whitespace aside. The greedy group
        // captures from the first "{" inside CGConfCallback( to the last "}" before ");".
        var match = Regex.Match(script, @"\A\s*UpdatePageCallback\(\s*\{\s*""pageId""\s*:\s*""cgconf""\s*\}\s*\)\s*;\s*CGConfCallback\((?<json>\{[\s\S]*\})\)\s*;\s*\z");
        if (!match.Success || JsonNode.Parse(match.Groups["json"].Value) is not JsonObject source)
            throw new InvalidDataException("Unsupported Avalon 15XP configuration response.");
        // Starts with the five setting keys; the loop adds pool1..3, worker1..3 and passwd1..3,
        // giving 14 keys that must match the response exactly.
        var expected = new HashSet<string>(StringComparer.Ordinal) { "mode", "mode_count", "power_level", "level_down", "level_up" };
        var pools = new JsonArray();
        for (var slot = 1; slot <= 3; slot++)
        {
            var pool = new JsonObject();
            // For slot 2, for example, pool2 becomes pools[1].url, worker2 becomes user and
            // passwd2 becomes pass; each must be a JSON string.
            foreach (var (sourceName, targetKey) in new[] { ("pool", "url"), ("worker", "user"), ("passwd", "pass") })
            {
                var sourceKey = sourceName + slot;
                expected.Add(sourceKey);
                if (source[sourceKey] is not JsonValue v || !v.TryGetValue<string>(out var text))
                    throw new InvalidDataException("Avalon pool credentials are incomplete.");
                pool[targetKey] = text;
            }
            pools.Add(pool);
        }
        // Rejects any key outside the 14, and any of them that is absent or JSON null.
        if (source.Any(p => !expected.Contains(p.Key)) || expected.Any(key => source[key] is null))
            throw new InvalidDataException("Unexpected Avalon configuration fields; review firmware support.");
        var parsed = new JsonObject { ["pools"] = pools };
        // Each setting must read as an int; its value is cloned because a node can belong to only
        // one parent.
        foreach (var key in new[] { "mode", "mode_count", "power_level", "level_down", "level_up" })
            if (source[key] is not JsonValue value || !value.TryGetValue<int>(out _))
                throw new InvalidDataException("Avalon operating settings are incomplete.");
            else parsed[key] = value.DeepClone();
        return parsed;
    }

    private async Task<string> Query(string ip, string command, CancellationToken token)
    {
        if (QueryOverride is not null)
            return await QueryOverride(ip, command, token).ConfigureAwait(false);
        using var document = await AntminerTcpAdapter.QueryAsync(ip, command, 3000, token).ConfigureAwait(false);
        return document.RootElement.GetRawText();
    }

    /// <summary>
    /// Order matters: the firmware is identified first, then credentials are looked up and login
    /// succeeds before the configuration is fetched. The stats and SoftOFF checks come last.
    /// </summary>
    private async Task<JsonObject> Current(string ip, CancellationToken token)
    {
        var releaseResponse = await Query(ip, "version", token).ConfigureAwait(false);
        var identity = AvalonAdapter.ParseVersion(ip, releaseResponse)
            ?? throw new InvalidDataException("Pool editing supports verified Avalon 15XP firmware only; Nano configuration is separate.");
        var credential = credentials(ip) ?? throw new UnauthorizedAccessException("Set the Avalon 15XP login in Settings.");
        var login = await Send(ip, "login.cgi", new Dictionary<string, string> { ["username"] = credential.UserName, ["passwd"] = credential.Password }, token).ConfigureAwait(false);
        // The login counts as accepted only if the reply references the cgconf page and
        // get_home.cgi and contains no login form.
        if (!login.Contains("pageid=\"cgconf\"", StringComparison.Ordinal) || !login.Contains("get_home.cgi", StringComparison.Ordinal) || login.Contains("name=\"loginform\"", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Avalon 15XP login rejected. Check Settings.");
        var configurationScript = await Send(ip, "updatecgconf.cgi", null, token).ConfigureAwait(false);
        var config = ParseConfiguration(configurationScript);
        using var statsDocument = JsonDocument.Parse(await Query(ip, "stats", token).ConfigureAwait(false));
        if (AvalonAdapter.Parse(ip, statsDocument.RootElement.GetRawText(), "{}", "{}") is null)
            throw new InvalidDataException("Avalon current controller state is unavailable.");
        // Joins, with spaces, the values of every "MM ID..." property across all STATS entries. If
        // the STATS property is missing, GetProperty throws.
        var details = string.Join(" ", statsDocument.RootElement.GetProperty("STATS")
            .EnumerateArray()
            .SelectMany(o => o.EnumerateObject())
            .Where(p => p.Name.StartsWith("MM ID", StringComparison.Ordinal))
            .Select(p => p.Value.ToString()));
        // SoftOFF[0] or SoftOFF[1] must appear at the start or after whitespace; for example "...
        // SoftOFF[1] ..." sets software_off to true.
        var soft = Regex.Match(details, @"(?:^|\s)SoftOFF\[(?<off>[01])\]");
        if (!soft.Success)
            throw new InvalidDataException("Cannot preserve Avalon software-off state on this firmware.");
        // Soft-off state and controller MAC join the snapshot, so a change in either also blocks a
        // later submit.
        config["software_off"] = soft.Groups["off"].Value == "1";
        config["controller_mac"] = identity.Mac;
        return config;
    }

    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        var config = await Current(ip, token).ConfigureAwait(false);
        // A clone is stored, so changes the caller makes to the returned object cannot alter the
        // snapshot.
        snapshots[ip] = (JsonObject)config.DeepClone();
        return config;
    }

    public void ValidatePlan(string ip, JsonObject desired)
    {
        // Exactly three entries are required; a null entry or a non-string, over-256-character or
        // control-character field fails.
        if (desired["pools"] is not JsonArray pools || pools.Count != 3)
            throw new ArgumentException("Avalon requires all three existing pools.");
        foreach (var pool in pools)
            foreach (var key in new[] { "url", "user", "pass" })
                if (pool?[key] is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length > 256 || text.Any(char.IsControl))
                    throw new ArgumentException("Avalon pool fields must contain at most 256 characters without control characters.");
    }

    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // The array is cloned before wrapping, so the caller's array keeps its parent.
        ValidatePlan(ip, new JsonObject { ["pools"] = pools.DeepClone() });
        if (!snapshots.TryGetValue(ip, out var expected))
            throw new Antminer.PoolSubmissionNotSentException("Review Avalon settings before saving.");
        // Re-reads the full state, including a fresh login, and aborts with
        // PoolSubmissionNotSentException on any difference. The snapshot is neither removed nor
        // refreshed here.
        var fresh = await Current(ip, token).ConfigureAwait(false);
        if (!JsonNode.DeepEquals(fresh, expected))
            throw new Antminer.PoolSubmissionNotSentException("Avalon settings changed. Review again.");
        // Only mode and power_level are posted with the pools, taken from the fresh state;
        // mode_count, level_down and level_up are not sent.
        var fields = new Dictionary<string, string> { ["mode"] = fresh["mode"]!.ToString(), ["power_level"] = fresh["power_level"]!.ToString() };
        for (var slot = 0; slot < 3; slot++)
        {
            fields["pool" + (slot + 1)] = pools[slot]!["url"]!.ToString();
            fields["worker" + (slot + 1)] = pools[slot]!["user"]!.ToString();
            fields["passwd" + (slot + 1)] = pools[slot]!["pass"]!.ToString();
        }
        await Send(ip, "cgconf.cgi", fields, token).ConfigureAwait(false);
    }

    private async Task<string> Send(string ip, string endpoint, Dictionary<string, string>? fields, CancellationToken token)
    {
        // Runs on the IP before it is placed into the URL; its result is discarded.
        IpRange.Parse(ip);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(8000);
        // GET when fields is null, otherwise a form-encoded POST.
        using var request = new HttpRequestMessage(fields is null ? HttpMethod.Get : HttpMethod.Post, "http://" + ip + "/" + endpoint)
        { Content = fields is null ? null : new FormUrlEncodedContent(fields) };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Avalon dashboard returned HTTP " + (int)response.StatusCode + ".");
        await using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var body = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        // Streams the body and stops at 2 MiB: with 2,097,000 bytes buffered, an 8,192-byte chunk
        // exceeds 2,097,152 and throws.
        while ((read = await stream.ReadAsync(chunk, stop.Token).ConfigureAwait(false)) > 0)
        {
            if (body.Length + read > 2 * 1024 * 1024)
                throw new InvalidDataException("Avalon response is too large.");
            body.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(body.ToArray());
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one passed by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}
