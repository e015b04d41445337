/*
 * Identifies Antminer controllers at an IP address and reads their statistics, pools, summary and
 * identity. DiscoverAsync races a TCP "stats" query, a TCP "version" query and HTTP probes, and
 * returns the first miner any of them recognises. EnrichAsync then fills StatsJson from the web
 * stats page or TCP stats, fetches the pools, summary and system info pages, and merges them
 * through Parse and ApplyIdentity. RefreshAsync repeats discovery and enrichment on a fresh Miner
 * and copies what it found onto the existing one. Parse turns the JSON texts into a Miner, picking
 * the hashrate unit, temperature, uptime, fans and algorithm from whichever fields are present.
 */
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.Avalon;

namespace BraroRia.Miners.Antminer;

/// <summary>
/// Besides the three configurable callbacks, the adapter keeps no state between calls.
/// </summary>
public sealed class AntminerTcpAdapter : IMinerAdapter
{
    /// <summary>
    /// Receives the IP, a probe label, a state, and a detail (an HTTP status or an exception type
    /// name) from discovery probes.
    /// </summary>
    public Action<string, string, string, string>? ProbeTrace { get; set; }
    private void Trace(string ip, string protocol, string state, string detail)
    {
        // Any exception from the callback is swallowed, so tracing can never change a probe's
        // result.
        try { ProbeTrace?.Invoke(ip, protocol, state, detail); }
        catch { }
    }
    /// <summary>
    /// Looked up for each web request by IP. The default returns null, so requests are sent without
    /// credentials.
    /// </summary>
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    /// <summary>Overrides the HTTP handler used by web discovery.</summary>
    public Func<HttpMessageHandler>? DiscoveryHandlerFactory { get; init; }

    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, bool webFallback, CancellationToken token)
    {
        // The parsed result is discarded; every probe uses the address string as given.
        IpRange.Parse(ip);
        // Linked to the caller's token, so the finally block can stop the losing probes without
        // cancelling the caller.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var tasks = new List<Task<Miner?>> { TcpAsync(), WebAsync(), CgismartAsync() };
        try
        {
            // Results are taken in completion order, not list order. A probe returning null just
            // drops out, and the first non-null miner wins.
            while (tasks.Count > 0)
            {
                var next = await Task.WhenAny(tasks).ConfigureAwait(false);
                tasks.Remove(next);
                var miner = await next.ConfigureAwait(false);
                if (miner is not null) return miner;
            }
            return null;
        }
        finally
        {
            stop.Cancel();
            foreach (var probe in tasks)
            {
                // Each remaining probe is awaited so none outlives this call. While only the
                // linked token is cancelled, the probes catch their own errors, so cancellation is
                // the only failure expected here.
                try { await probe.ConfigureAwait(false); }
                catch (OperationCanceledException) { } // expected cleanup result
            }
        }

        async Task<Miner?> TcpAsync()
        {
            try
            {
                using var doc = await QueryAsync(ip, "stats", timeoutMs, stop.Token).ConfigureAwait(false);
                var root = doc.RootElement;
                var raw = root.GetRawText();
                // Avalon liveness must not be mistaken for Antminer.
                var avalon = AvalonAdapter.Parse(ip, raw);
                if (avalon is not null) return avalon;
                // A stats reply that parses but whose model lacks "Antminer" is rejected.
                var miner = Parse(ip, raw);
                return miner.Model.Contains("Antminer", StringComparison.OrdinalIgnoreCase) ? miner : null;
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The filter lets an exception escape only when the caller cancelled. A probe
                // stopped because another one already won is traced as Cancelled and returns null.
                Trace(ip, "Antminer TCP stats", stop.IsCancellationRequested ? "Cancelled" : "Error", ex.GetType().Name);
                return null;
            }
        }

        async Task<Miner?> CgismartAsync()
        {
            try
            {
                using var doc = await QueryAsync(ip, "version", timeoutMs, stop.Token).ConfigureAwait(false);
                var root = doc.RootElement;
                var avalon = AvalonAdapter.ParseVersion(ip, root.GetRawText());
                if (avalon is not null) return avalon;
                // The model comes from the first Type field at any depth, else from miner_type. An
                // Antminer match gives a placeholder miner without readings, which EnrichAsync
                // later fills.
                var model = Value(Find(root, "Type"));
                if (model == "—") model = Value(Find(root, "miner_type"));
                return model.Contains("Antminer", StringComparison.OrdinalIgnoreCase)
                    ? new() { Ip = ip, Model = model, Status = "Details pending", IdentityStatus = "Identified by version; statistics pending" }
                    : null;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return null;
            }
        }

        async Task<Miner?> WebAsync()
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // Web probing gets its own clamped deadline: 50 ms becomes 200 ms and 10,000 ms
            // becomes 6,000 ms, while stop can still end it early.
            budget.CancelAfter(Math.Clamp(timeoutMs, 200, 6_000));
            // The handler is disposed when this probe ends, so DiscoveryHandlerFactory has to
            // return a new handler on each call.
            using var handler = DiscoveryHandlerFactory?.Invoke() ?? new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
            // With an infinite client timeout, budget is the only deadline.
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            var tasks = new List<Task<Miner?>> { Candidate("/cgi-bin/stats.cgi"), Candidate("/") };
            try
            {
                while (tasks.Count > 0)
                {
                    var next = await Task.WhenAny(tasks).ConfigureAwait(false);
                    tasks.Remove(next);
                    var candidate = await next.ConfigureAwait(false);
                    if (candidate is not null) return candidate;
                }
                return null;
            }
            finally
            {
                budget.Cancel();
                foreach (var probe in tasks)
                    try { await probe.ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { }
            }

            async Task<Miner?> Candidate(string path)
            {
                try
                {
                    using var response = await client.GetAsync($"http://{ip}{path}", budget.Token).ConfigureAwait(false);
                    Trace(ip, $"Antminer HTTP {path}", "Response", $"HTTP {(int)response.StatusCode}");
                    // A 401 whose WWW-Authenticate parameter contains "antMiner Configuration"
                    // identifies the controller without credentials. This is the only way the root
                    // path can yield a miner.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
                        response.Headers.WwwAuthenticate.Any(h =>
                            h.Parameter?.Contains("antMiner Configuration", StringComparison.OrdinalIgnoreCase) == true))
                        return new Miner
                        {
                            Ip = ip,
                            Model = "Antminer",
                            Status = "Controller online",
                            IdentityStatus = "Identified by Antminer web interface; statistics pending"
                        };
                    if (!path.EndsWith("stats.cgi", StringComparison.Ordinal) || !response.IsSuccessStatusCode) return null;
                    var raw = await response.Content.ReadAsStringAsync(budget.Token).ConfigureAwait(false);
                    // Length is counted in characters after the whole body has been read; a body
                    // longer than 1,048,576 is dropped rather than parsed.
                    if (raw.Length > 1_048_576) return null;
                    var miner = Parse(ip, raw);
                    return miner.Model.Contains("Antminer", StringComparison.OrdinalIgnoreCase) ? miner : null;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    Trace(ip, $"Antminer HTTP {path}", budget.IsCancellationRequested ? "Cancelled" : "Error", ex.GetType().Name);
                    return null;
                }
            }
        }
    }

    public async Task EnrichAsync(Miner miner, CancellationToken token)
    {
        // Miners identified through the 401 challenge have no statistics yet, so for them the web
        // stats page is tried before TCP.
        var webIdentity = miner.IdentityStatus.StartsWith("Identified by Antminer web", StringComparison.Ordinal);
        if (webIdentity && string.IsNullOrEmpty(miner.StatsJson))
        try
        {
            var ip = miner.Ip;
            var raw = await WebJson(miner.Ip, "stats.cgi", token).ConfigureAwait(false);
            var web = Parse(ip, raw);
            // When the stats page has no Type or miner_type, the model found at discovery is kept.
            if (web.Model == "—") web.Model = miner.Model;
            miner.StatsJson = web.StatsJson;
            miner.UpdateReading(web);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
        }
        // Each later stage runs only while StatsJson is still empty. The order is: web stats
        // (web-identified miners only), then TCP stats with a 3 second timeout, then web stats
        // again.
        if (string.IsNullOrEmpty(miner.StatsJson))
        try
        {
            using var doc = await QueryAsync(miner.Ip, "stats", 3_000, token).ConfigureAwait(false);
            {
                var ip = miner.Ip;
                var raw = doc.RootElement.GetRawText();
                var reading = Parse(ip, raw);
                // Unlike the web stages, a TCP reading is kept only if its model names Antminer.
                if (reading.Model.Contains("Antminer", StringComparison.OrdinalIgnoreCase))
                { miner.StatsJson = reading.StatsJson; miner.UpdateReading(reading); }
            }
        }
        catch (Exception) when (!token.IsCancellationRequested) { }
        if (string.IsNullOrEmpty(miner.StatsJson))
        try
        {
            var raw = await WebJson(miner.Ip, "stats.cgi", token).ConfigureAwait(false);
            var web = Parse(miner.Ip, raw);
            if (web.Model == "—") web.Model = miner.Model;
            miner.StatsJson = web.StatsJson;
            miner.UpdateReading(web);
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
        }
        // Pools and summary are started before the identity request is awaited, so the three
        // requests overlap.
        // A failed CGI reads as "{}", so one missing page does not throw through the WhenAll below.
        async Task<string> Optional(Task<string> read) { try { return await read.ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { return "{}"; } }
        var pools = Optional(WebJson(miner.Ip, "pools.cgi", token));
        var summary = Optional(WebJson(miner.Ip, "summary.cgi", token));
        // UnauthorizedAccessException comes from WebJson's 401 check. On any failure, identity
        // stays "{}", which ApplyIdentity reads as having no fields, so the status set here
        // survives.
        string identity = "{}"; try { identity = await WebJson(miner.Ip, "get_system_info.cgi", token).ConfigureAwait(false); } catch (Exception ex) when (!token.IsCancellationRequested) { miner.IdentityStatus = ex is UnauthorizedAccessException ? "Update Antminer credentials in Settings" : "Identity endpoint unavailable"; }
        await Task.WhenAll(pools, summary).ConfigureAwait(false);
        // Statistics are parsed again together with pools and summary, so Worker, Pool and the
        // summary MH/s fallback can be filled.
        if (!string.IsNullOrEmpty(miner.StatsJson))
        {
            var ip = miner.Ip; var stats = miner.StatsJson; var pl = await pools.ConfigureAwait(false); var sm = await summary.ConfigureAwait(false);
            var parsed = Parse(ip, stats, pl, sm); miner.UpdateReading(parsed);
        }
        // Emit identity independently; an unauthenticated system endpoint must not hide CGMiner data.
        // A page that is not JSON counts as an unavailable identity endpoint.
        try { ApplyIdentity(miner, identity); } catch (JsonException) { miner.IdentityStatus = "Identity endpoint unavailable"; }
        // Runs after the identity fields and status have been settled by the steps above.
        miner.IdentityUpdated();
    }

    public async Task RefreshAsync(Miner miner, CancellationToken token)
    {
        // Discovery and enrichment work on a new Miner with a 2,500 ms timeout. If nothing
        // identifies the address, the method throws IOException and the existing miner is left
        // unchanged.
        var latest = await DiscoverAsync(miner.Ip, 2500, true, token).ConfigureAwait(false) ?? throw new IOException("No response");
        await EnrichAsync(latest, token).ConfigureAwait(false);
        miner.UpdateReading(latest);
        // Identity fields are copied only when the fresh read found them, so a known serial, name,
        // MAC or firmware is not replaced by "—". IdentityStatus is always replaced.
        if (latest.Serial != "—") miner.Serial = latest.Serial; if (latest.Name != "—") miner.Name = latest.Name; if (latest.Mac != "—") miner.Mac = latest.Mac;
        if (latest.Firmware != "—") miner.Firmware = latest.Firmware;
        miner.IdentityStatus = latest.IdentityStatus;
        miner.IdentityUpdated();
    }

    /// <summary>
    /// Digest credentials are registered for the root URI of the address, so they also cover every
    /// page under /cgi-bin/.
    /// </summary>
    private HttpClientHandler Handler(string ip) { var h = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }; var c = Credentials(ip); if (c is not null) { var cache = new CredentialCache(); cache.Add(new Uri("http://" + ip + "/"), "Digest", c); h.Credentials = cache; } return h; }
    private async Task<string> WebJson(string ip, string endpoint, CancellationToken token)
    {
        // Only these four read-only CGI pages can be requested.
        if (endpoint is not ("get_system_info.cgi" or "stats.cgi" or "pools.cgi" or "summary.cgi")) throw new ArgumentException("Read-only endpoint not allowed.");
        using var handler = Handler(ip); using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };
        using var response = await client.GetAsync($"http://{ip}/cgi-bin/{endpoint}", token).ConfigureAwait(false);
        // A 401 becomes UnauthorizedAccessException so EnrichAsync can tell a login problem apart
        // from other failures.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Miner login required.");
        response.EnsureSuccessStatusCode();
        // The declared length is checked when present. The text length is checked again after
        // reading because the header can be missing.
        if (response.Content.Headers.ContentLength > 1_048_576) throw new InvalidDataException("Response too large.");
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (text.Length > 1_048_576) throw new InvalidDataException("Response too large.");
        return text;
    }
    public static async Task<JsonDocument> QueryAsync(string ip, string command, int timeoutMs, CancellationToken token)
    {
        // Only these read-only commands are sent; the caller owns the returned document and must
        // dispose it.
        if (command is not ("stats" or "pools" or "summary" or "version" or "estats")) throw new ArgumentException("Read-only command not allowed.");
        return await MinerTcp.QueryAsync(ip, new { command }, timeoutMs, token).ConfigureAwait(false);
    }

    public static void ApplyIdentity(Miner miner, string json)
    {
        using var doc = JsonDocument.Parse(json); var root=doc.RootElement;
        // G returns the first listed top-level property whose text is not blank, or "—". Unlike
        // Find, it does not search nested objects.
        string G(string[] names) => names.Select(n => root.TryGetProperty(n, out var v) && !string.IsNullOrWhiteSpace(v.ToString()) ? v.ToString() : null).FirstOrDefault(v => v is not null) ?? "—";
        var serial = G(["serinum", "miner_sn", "serial_number"]); var name = G(["hostname", "conf_hostname"]); var mac = G(["macaddr", "mac"]); var fw = G(["system_filesystem_version", "fw_version"]); var type = G(["minertype", "miner_type"]);
        // For example, minertype "Antminer S21" sets Model to that text and Algorithm to SHA-256.
        // A type without "Antminer" leaves both unchanged.
        if (type.Contains("Antminer", StringComparison.OrdinalIgnoreCase)) { miner.Model = type; if (type.Contains("S21", StringComparison.OrdinalIgnoreCase)) miner.Algorithm = "SHA-256"; }
        if (serial != "—") miner.Serial = serial; if (name != "—") miner.Name = name; if (mac != "—") miner.Mac = mac.ToUpperInvariant(); if (fw != "—") miner.Firmware = fw;
        // Only a serial number marks the identity as verified; a name or MAC alone leaves the
        // status as it was.
        if (serial != "—") miner.IdentityStatus = "Identity verified from miner";
    }

    public static Miner Parse(string ip, string statsJson, string poolsJson = "{}", string summaryJson = "{}")
    {
        // Leading and trailing NUL, CR, LF and BOM characters are stripped so a padded TCP reply
        // still parses. Pools and summary texts are parsed as given.
        using var doc = JsonDocument.Parse(statsJson.Trim('\0', '\r', '\n', '\uFEFF'));
        using var poolsDoc = JsonDocument.Parse(poolsJson);
        using var summaryDoc = JsonDocument.Parse(summaryJson);
        var root = doc.RootElement;
        var model = Value(Find(root, "Type"));
        if (model == "—") model = Value(Find(root, "miner_type"));
        // "Antminer Z15 Pro" and "Z9" match, but "Z150" does not, because neither a word boundary
        // nor whitespace follows "Z15".
        var zMining = Regex.IsMatch(model, @"\b(?:Antminer\s+)?Z(?:9|11|15)(?:\b|\s)",
            RegexOptions.IgnoreCase);
        var unit = "GH/s"; var h = Number(Find(root, "GHS 5s")); var avg = Number(Find(root, "GHS av"));
        // CGMiner picks one unit and places its 5s/av readings in the matching
        // rate_5s/rate_avg fields. Do not multiply that coherent pair; prefer it
        // over the legacy KHS fallback to avoid double-scaling Z15 Sol/s.
        var reportedUnit = BraroRia.Core.HashrateUnits.Normalize(Value(Find(root, "rate_unit")));
        // Unit priority: rate_unit with rate_5s or rate_avg; then KHS fields (kSol/s for Z models,
        // kH/s otherwise); then nothing for Z models; then GHS fields; and, when both GHS values
        // are missing, MHS from the summary.
        if (reportedUnit.Length > 0 &&
            (double.IsFinite(Number(Find(root, "rate_5s"))) ||
             double.IsFinite(Number(Find(root, "rate_avg")))))
        {
            unit = reportedUnit; h = Number(Find(root, "rate_5s")); avg = Number(Find(root, "rate_avg"));
        }
        else if (double.IsFinite(Number(Find(root, "KHS 5s"))) || double.IsFinite(Number(Find(root, "KHS av"))))
        { unit = zMining ? "kSol/s" : "kH/s"; h = Number(Find(root, "KHS 5s")); avg = Number(Find(root, "KHS av")); }
        else if (zMining)
        {
            // Z models without KHS or rate fields never fall back to GHS values; they report no
            // hashrate.
            h = avg = double.NaN;
            unit = "kSol/s";
        }
        else if (!double.IsFinite(h) && !double.IsFinite(avg))
        { unit = "MH/s"; h = Number(Find(summaryDoc.RootElement, "MHS 5s")); avg = Number(Find(summaryDoc.RootElement, "MHS av")); }
        // Conversion happens only after the unit has been chosen, so each pair is scaled exactly
        // once.
        h = BraroRia.Core.HashrateUnits.ToCanonical(h, unit);
        avg = BraroRia.Core.HashrateUnits.ToCanonical(avg, unit);
        var temp = Number(Find(root, "temp_max"));
        // The first fallback is the largest finite tempN or temp2_N leaf at any depth, so temp1 =
        // 60 and temp2_3 = 72 give 72.
        if (!double.IsFinite(temp)) temp = Leaves(root).Where(p => Regex.IsMatch(p.Name, @"^temp(2_)?[0-9]+$")).Select(p => Number(p.Value)).Where(double.IsFinite).ToList() is { Count: > 0 } live ? live.Max() : double.NaN;
        if (!double.IsFinite(temp))
        {
            // The last fallback is the board arrays. Zero and negative entries are dropped, so
            // temp_pcb [0, 55, 61] gives 61.
            var boardTemperatures = Leaves(root)
                .Where(p => p.Name is "temp_chip" or "temp_pcb" or "temp_pic")
                .Where(p => p.Value.ValueKind == JsonValueKind.Array)
                .SelectMany(p => p.Value.EnumerateArray())
                .Select(Number)
                .Where(v => double.IsFinite(v) && v > 0)
                .ToList();
            if (boardTemperatures.Count > 0) temp = boardTemperatures.Max();
        }
        var elapsed = Number(Find(root, "Elapsed"));
        // The range check keeps TimeSpan.FromSeconds from throwing. For example, 93784 seconds
        // formats as "1d 02h 03m 04s".
        var uptime = double.IsFinite(elapsed) && elapsed >= 0 && elapsed < TimeSpan.MaxValue.TotalSeconds
            ? TimeSpan.FromSeconds(elapsed).ToString(@"d\d\ hh\h\ mm\m\ ss\s") : "—";
        var pools = poolsDoc.RootElement.TryGetProperty("POOLS", out var p) && p.ValueKind == JsonValueKind.Array ? p.EnumerateArray().ToList() : new List<JsonElement>();
        // The worker comes from the first pool whose Status is Alive, else from the first pool.
        // With no pools, the element is undefined and Worker becomes "—".
        var active = pools.FirstOrDefault(p => FromJson(p, "Status").Equals("Alive", StringComparison.OrdinalIgnoreCase));
        if (active.ValueKind == JsonValueKind.Undefined) active = pools.FirstOrDefault();
        // fan1, fan2 and similar leaves are listed in document order. Only when none exist is a
        // "fan" array used instead.
        var fans = Leaves(root).Where(p => Regex.IsMatch(p.Name, @"^fan[0-9]+$")).Select(p => Value(p.Value)).ToList();
        if (fans.Count == 0)
        {
            var arrayFans = Find(root, "fan");
            if (arrayFans.ValueKind == JsonValueKind.Array) fans = arrayFans.EnumerateArray().Select(Value).ToList();
        }
        // Serialized here because these JsonElements are valid only until the documents are
        // disposed at the end of the method.
        var details = JsonSerializer.Serialize(new
        {
            stats = root,
            pools = pools.Select(p => new { url = FromJson(p, "URL"), user = FromJson(p, "User"), status = FromJson(p, "Status") }),
            summary = summaryDoc.RootElement
        }, new JsonSerializerOptions { WriteIndented = true });
        // The KS check comes before the S19/S21 check, so a model containing both strings counts
        // as kHeavyHash.
        var algorithm = zMining ? "Equihash" : model.Contains("KS", StringComparison.OrdinalIgnoreCase) ? "kHeavyHash" : model.Contains("S19", StringComparison.OrdinalIgnoreCase) || model.Contains("S21", StringComparison.OrdinalIgnoreCase) ? "SHA-256" : "Unknown";
        // A GH/s value of at least 1 after conversion is labelled TH/s, while NaN keeps GH/s. The
        // temperature is truncated to int, and -1 means none was found.
        return new Miner { Ip = ip, Model = model, Firmware = Value(Find(root, "CompileTime")), Algorithm = algorithm, Hashrate = h, AverageHashrate = avg,
            HashrateUnit = unit == "GH/s" && h >= 1 ? "TH/s" : unit, AverageHashrateUnit = unit == "GH/s" && avg >= 1 ? "TH/s" : unit, Temperature = double.IsFinite(temp) ? (int)temp : -1,
            UptimeSeconds = elapsed, Uptime = uptime, Worker = FromJson(active, "User"), Pool = string.Join(" | ", pools.Select(p => FromJson(p, "URL"))),
            Fans = fans.Count > 0 ? string.Join(" / ", fans) + " RPM" : "—", Details = details, StatsJson = root.GetRawText() };
    }
    /// <summary>
    /// Walks depth first, yielding each property before its children. Array items are searched but
    /// are not themselves yielded.
    /// </summary>
    private static IEnumerable<JsonProperty> Leaves(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var property in e.EnumerateObject()) { yield return property; foreach (var child in Leaves(property.Value)) yield return child; }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) foreach (var child in Leaves(item)) yield return child;
    }
    /// <summary>
    /// Returns the first case-insensitive name match in document order. When nothing matches, the
    /// element is undefined.
    /// </summary>
    private static JsonElement Find(JsonElement e, string name) => Leaves(e).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    /// <summary>
    /// Missing and null both read as "—". Strings come back without quotes, and numbers as their
    /// raw text.
    /// </summary>
    private static string Value(JsonElement e) => e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "—" : e.ToString();
    internal static string FromJson(JsonElement p, string key) => Value(Find(p, key));
    /// <summary>
    /// Anything that is not invariant-culture numeric text, including "—" and booleans, becomes
    /// NaN.
    /// </summary>
    private static double Number(JsonElement e) => double.TryParse(Value(e), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
}
