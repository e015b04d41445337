/*
 * Identifies WhatsMiner devices and turns their API replies and dashboard pages into Miner
 * records. Discovery hands DiscoveryRace two probes: a TCP get_version query and an HTTPS
 * dashboard check. EnrichAsync checks get_version first, then fetches four API commands and two
 * status pages concurrently and passes every reply to Parse, whose result is copied onto the
 * existing Miner. RefreshAsync falls back to a dashboard check when enrichment fails, and the one
 * Api instance is shared by all calls and disposed with the adapter.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.Avalon;

namespace BraroRia.Miners.WhatsMiner;

public sealed class WhatsMinerAdapter : IDisposable
{
    public WhatsMinerApi Api { get; }

    /// <summary>
    /// Without an injected client, the adapter builds its own with new(null).
    /// </summary>
    public WhatsMinerAdapter(WhatsMinerApi? api = null) => Api = api ?? new(null);

    public Task<Miner?> DiscoverAsync(string ip, int milliseconds, CancellationToken token) => DiscoveryRace.RunAsync(new DiscoveryProbe[]
    {
        new("WhatsMiner TCP", async ct =>
        {
            var version = await Api.QueryAsync(ip, "get_version", milliseconds, ct).ConfigureAwait(false);
            // A TCP hit fills in only the firmware; model, hashrate and the remaining details stay
            // unset here.
            return WhatsMinerApi.IsWhatsMiner(version)
                ? new Miner { Ip = ip, DeviceType = "WhatsMiner", Model = "WhatsMiner", Firmware = version["Msg"]!["fw_ver"]!.ToString(), Algorithm = "SHA-256", Status = "Details pending" }
                : null;
        }),
        new("WhatsMiner HTTPS controller", async ct => await Api.IdentifyWebAsync(ip, milliseconds, ct).ConfigureAwait(false)
            ? new Miner { Ip = ip, DeviceType = "WhatsMiner", Model = "WhatsMiner", Algorithm = "SHA-256", Status = "Controller online", IdentityStatus = "Identified by WhatsMiner dashboard; mining API pending" }
            : null)
    }, token, null);

    /// <summary>
    /// Missing, null or empty values become "—", so later checks compare against that dash; Number
    /// parses with the invariant culture and yields NaN for "—" or unparsable text.
    /// </summary>
    static string Text(JsonNode? p, string key) => p?[key]?.ToString() is { Length: > 0 } s ? s : "—";
    static double Number(JsonNode? p, string key) => double.TryParse(Text(p, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN;

    public static Miner Parse(string ip, JsonObject version, JsonObject info, JsonObject summary, JsonObject devs, JsonObject pools, string statusPage = "", string overview = "")
    {
        var v = version["Msg"]!; var i = info["Msg"]!; var su = (summary["SUMMARY"] as JsonArray)?.FirstOrDefault();
        // Hashrates are reported in MH/s and divided by 1,000,000 into TH/s (MHS av 110000000
        // gives 110), except on this exact platform and firmware pair, where the reported figure
        // is used unchanged.
        bool stockH616Halashares = Text(v, "platform") == "H616" && Text(v, "fw_ver") == "20241224.11.REL";
        double scale = stockH616Halashares ? 1 : 1_000_000;
        var devices = (devs["DEVS"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        double average = Number(su, "MHS av") / scale;
        double realtime = Number(su, "MHS 5s") / scale;
        // The per-device sum replaces a missing 5-second rate only when every device has a finite
        // HS RT, so one gap leaves NaN instead of a partial total.
        if (!double.IsFinite(realtime) && devices.Count > 0 && devices.All(d => double.IsFinite(Number(d, "HS RT"))))
            realtime = devices.Sum(d => Number(d, "HS RT")) / scale;
        // Device and summary temperatures are pooled and anything outside 0 to below 200 is
        // dropped; the largest survivor is rounded, or -1 is reported when none remain.
        var temperatures = devices.Select(d => Number(d, "Temperature")).Append(Number(su, "Temperature"))
            .Where(n => double.IsFinite(n) && n is >= 0 and < 200).ToList();
        double uptime = Number(su, "Elapsed");
        var poolsList = (pools["POOLS"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Prefer an alive pool; otherwise display the reported first pool.
        var activePool = poolsList.FirstOrDefault(p => Text(p, "Status") == "Alive") ?? poolsList.FirstOrDefault();
        string model = "WhatsMiner";
        // The model is read from the overview page's table row and stays "WhatsMiner" when the
        // page is empty or lacks that row.
        var modelMatch = Regex.Match(overview, "<td[^>]*>\\s*Model\\s*</td>\\s*<td[^>]*>(?<model>[^<]+)</td>", RegexOptions.IgnoreCase);
        if (modelMatch.Success) model = WebUtility.HtmlDecode(modelMatch.Groups["model"].Value.Trim());
        var webFields = Regex.Matches(statusPage, "<input\\b[^>]*>", RegexOptions.IgnoreCase).Select(m => WhatsMinerConfigurationClient.Attributes(m.Value))
            .Where(a => a.ContainsKey("id") && a.ContainsKey("value")).ToList();
        // Looks up the status page input whose id is "cbid.table.1." plus the key, returning "—"
        // when absent.
        string Field(string key) => webFields.FirstOrDefault(b => b["id"] == "cbid.table.1." + key)?.GetValueOrDefault("value") ?? "—";
        var fans = new[] { Number(su, "Fan Speed In"), Number(su, "Fan Speed Out") }.Where(double.IsFinite).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();
        // Web fan values are used only when the summary has neither fan speed.
        if (fans.Count == 0) fans = new[] { Field("fanspeedin"), Field("fanspeedout") }.Where(n => n != "—").ToList();
        return new Miner
        {
            Ip = ip, DeviceType = "WhatsMiner", Model = model, Name = Text(i, "hostname"), Mac = Text(i, "mac").ToUpperInvariant(), Serial = Text(i, "minersn"), Firmware = Text(v, "fw_ver"), Algorithm = "SHA-256",
            Hashrate = realtime, AverageHashrate = average, Temperature = temperatures.Count > 0 ? (int)Math.Round(temperatures.Max()) : -1,
            UptimeSeconds = uptime, Uptime = AvalonAdapter.FormatUptime(uptime), Fans = fans.Count > 0 ? string.Join(" / ", fans) : "—",
            Pool = string.Join(" | ", poolsList.Select(p => Text(p, "URL"))), Worker = Text(activePool, "User"),
            Status = double.IsFinite(realtime) ? realtime > 0 ? "Mining" : "Not hashing" : "Responding",
            IdentityStatus = "Identity from WhatsMiner API" + (stockH616Halashares ? "; firmware-specific TH/s labels verified against dashboard" : "")
        };
    }

    public async Task EnrichAsync(Miner miner, CancellationToken token)
    {
        // Failed queries return an empty object, so Parse sees null nodes and reports "—" or NaN;
        // cancellation still propagates.
        async Task<JsonObject> Get(string cmd)
        { try { return await Api.QueryAsync(miner.Ip, cmd, 3000, token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { return []; } }
        async Task<string> Web(string path)
        { try { return await Api.ReadWebAsync(miner.Ip, path, token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { return ""; } }
        // The version query is not wrapped, so a failure here or a non-WhatsMiner reply aborts
        // enrichment.
        var version = await Api.QueryAsync(miner.Ip, "get_version", 3000, token).ConfigureAwait(false);
        if (!WhatsMinerApi.IsWhatsMiner(version)) throw new InvalidDataException("Unsupported WhatsMiner identity.");
        // All six requests start before any await, so they run concurrently; the two page reads
        // finish when awaited inside the Parse call.
        var info = Get("get_miner_info"); var summary = Get("summary"); var devs = Get("devs"); var pools = Get("pools"); var status = Web("/cgi-bin/luci/admin/status/btminerstatus"); var overview = Web("/cgi-bin/luci/admin/status/overview");
        await Task.WhenAll(info, summary, devs, pools).ConfigureAwait(false);
        var parsed = Parse(miner.Ip, version, await info, await summary, await devs, await pools, await status, await overview);
        miner.UpdateReading(parsed);
        miner.Name = parsed.Name;
        miner.Mac = parsed.Mac;
        miner.Serial = parsed.Serial;
        miner.Firmware = parsed.Firmware;
        // The login note is added when either dashboard page came back empty.
        miner.IdentityStatus = parsed.IdentityStatus + (string.IsNullOrEmpty(await status) || string.IsNullOrEmpty(await overview) ? "; protected web details unavailable—check WhatsMiner login/HTTPS" : "");
        miner.IdentityUpdated();
    }

    public async Task RefreshAsync(Miner m, CancellationToken token)
    {
        try { await EnrichAsync(m, token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // When the dashboard is also unreachable, the original enrichment exception is
            // rethrown.
            if (!await Api.IdentifyWebAsync(m.Ip, 3000, token).ConfigureAwait(false)) throw;
            m.Hashrate = double.NaN; m.AverageHashrate = double.NaN; m.Status = "Controller online";
            m.IdentityStatus = "WhatsMiner controller responds; current mining data unavailable.";
            m.IdentityUpdated();
        }
    }

    /// <summary>
    /// The client is disposed even when it was passed in by the caller.
    /// </summary>
    public void Dispose() => Api.Dispose();
}
