/*
 * Turns an iBeLink miner's web interface into a Miner record through the injected IBeLinkApi.
 * DiscoverAsync only asks the API to identify the address and returns a placeholder. EnrichAsync
 * then fetches the overview JSON, the pool JSON and the status HTML, in that order, and passes all
 * three to Parse. Parse takes identity from the JSON and scrapes live readings from dashboard
 * tiles in the HTML.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;

namespace BraroRia.Miners.IBeLink;

public sealed class IBeLinkAdapter : IDisposable {
    public IBeLinkApi Api { get; }
    public IBeLinkAdapter(IBeLinkApi? api = null) => Api = api ?? new IBeLinkApi();
    public async Task<Miner?> DiscoverAsync(string ip, int timeout, CancellationToken token) {
        // Any failure other than a requested cancellation means "not an iBeLink" and yields null.
        // Once the token is cancelled, the exception propagates instead.
        try { return await Api.IdentifyAsync(ip, timeout, token).ConfigureAwait(false) ? new Miner { Ip = ip, DeviceType = "iBeLink", Model = "iBeLink", Status = "Details pending" } : null; }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }
    /// <summary>
    /// Missing nodes, missing keys and values that are blank after trimming all become the em dash
    /// placeholder.
    /// </summary>
    private static string Text(JsonNode? n, string key) => n?[key]?.ToString().Trim() is { Length: > 0 } s ? s : "—";
    /// <summary>
    /// Line breaks become " / " before the other tags are stripped, so multi-value tiles such as
    /// the fans stay slash-separated. Entities are decoded last.
    /// </summary>
    public static string Clean(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<br\\s*/?>", " / ", RegexOptions.IgnoreCase), "<[^>]*>", " ")).Trim();
    /// <summary>
    /// Normalises to TH/s, so "95.5 GH/s" gives 0.0955 and "2 PH/s" gives 2000. A bare "H/s" is
    /// divided by 10^12, and any text that is not a single number plus unit gives NaN.
    /// </summary>
    public static double Rate(string text) { var m = Regex.Match(text.Trim(), "\\A(?<n>\\d+(?:\\.\\d+)?)\\s*(?<u>[kmgpt]?)h/s\\z", RegexOptions.IgnoreCase); if (!m.Success) return double.NaN; var v = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
        return m.Groups["u"].Value.ToUpperInvariant() switch { "T" => v, "G" => v / 1000, "M" => v / 1_000_000, "K" => v / 1_000_000_000, "P" => v * 1000, _ => v / 1_000_000_000_000 }; }
    /// <summary>
    /// Finds a tile by its zicon image and takes the first h4 in the div that follows it. A missing
    /// tile gives the em dash.
    /// </summary>
    private static string Reading(string html, string icon) { var m = Regex.Match(html,
        "<img\\b[^>]*src=\"/images/zicons/zicon-" + icon + "\\.png\"[^>]*>\\s*<div\\b[^>]*>\\s*<h4\\b[^>]*>(?<value>[\\s\\S]*?)</h4>",
        RegexOptions.IgnoreCase); return m.Success ? Clean(m.Groups["value"].Value) : "—"; }
    /// <summary>
    /// Sums every number-unit pair, so "1 day 2 hours 5 min" is 86400 + 7200 + 300 = 93900. Units
    /// are told apart by first letter, so "m" counts as minutes.
    /// </summary>
    public static double Uptime(string text) {
        double total = 0; var found = false;
        foreach (Match m in Regex.Matches(text, "(?<n>\\d+(?:\\.\\d+)?)\\s*(?<u>days?|d|hours?|hrs?|h|minutes?|mins?|min|m|seconds?|secs?|sec|s)\\b", RegexOptions.IgnoreCase)) {
            found = true; var unit = m.Groups["u"].Value.ToLowerInvariant();
            total += double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) * (unit.StartsWith('d') ? 86400 : unit.StartsWith('h') ? 3600 : unit.StartsWith('m') ? 60 : 1);
        }
        return found ? total : double.NaN;
    }
    public static Miner Parse(string ip, JsonObject overview, JsonObject pools, string status) {
        var i = overview["minerInfo"] as JsonObject ?? throw new InvalidDataException("Missing iBeLink identity.");
        // Pages without both the BM- model and the main-status-box marker are rejected rather than
        // parsed into empty readings.
        var model = Text(i, "model"); if (!model.StartsWith("BM-", StringComparison.Ordinal) || !status.Contains("main-status-box", StringComparison.Ordinal)) throw new InvalidDataException("Unsupported iBeLink telemetry page.");
        var hash = Rate(Reading(status, "clock")); var avg = Rate(Reading(status, "switch"));
        // Numbers outside 0 to below 200 are dropped; the maximum is reported, or -1 when none
        // remain.
        var temperatures = Regex.Matches(Reading(status, "temperature"), "\\d+(?:\\.\\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).Where(n => n is >= 0 and < 200).ToList();
        var poolList = (pools["pools"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        var mac = Text(i, "macAddress").ToUpperInvariant(); if (!Regex.IsMatch(mac, "\\A(?:[0-9A-F]{2}:){5}[0-9A-F]{2}\\z")) mac = "—";
        // Only a five-part reading is reformatted, as four fan speeds plus a duty percentage;
        // other shapes stay as scraped.
        var fans = Reading(status, "fan"); var fanParts = fans.Split('/'); if (fanParts.Length == 5) fans = string.Join(" / ", fanParts.Take(4)) + " RPM (duty " + fanParts[4] + "%)";
        // A NaN rate means the tile was missing or unparsable ("Responding"), and zero gives "Not
        // hashing". The worker comes from the first pool only.
        return new Miner { Ip = ip, DeviceType = "iBeLink", Model = "iBeLink " + model, Name = "—", Serial = Clean(Text(i, "sn")), Mac = mac, Firmware = Text(i, "minerVersion"),
            Algorithm = model.StartsWith("BM-KS", StringComparison.Ordinal) ? "kHeavyHash" : "Unknown", Hashrate = hash, AverageHashrate = avg,
            HashrateUnit = HashrateUnits.FromReading(Reading(status, "clock"), "TH/s"), AverageHashrateUnit = HashrateUnits.FromReading(Reading(status, "switch"), "TH/s"),
            Temperature = temperatures.Count == 0 ? -1 : (int)Math.Round(temperatures.Max()), Fans = fans, Uptime = Text(i, "upTime"), UptimeSeconds = Uptime(Text(i, "upTime")),
            Worker = poolList.Count == 0 ? "—" : Text(poolList[0], "user"), Pool = poolList.Count == 0 ? "—" : string.Join(" | ", poolList.Select(p => Text(p, "url"))),
            Status = double.IsFinite(hash) ? hash > 0 ? "Mining" : "Not hashing" : "Responding", IdentityStatus = "iBeLink dashboard readings; serials are reported per board. Worker is configured pool 1." }; }
    /// <summary>
    /// Nothing is assigned to the miner until Parse returns, so a failed request or parse leaves it
    /// untouched.
    /// </summary>
    public async Task EnrichAsync(Miner miner, CancellationToken token) { var o = await Api.ReadJsonAsync(miner.Ip, "/api/overview", token).ConfigureAwait(false);
        var p = await Api.ReadJsonAsync(miner.Ip, "/api/getPools", token).ConfigureAwait(false); var html = await Api.ReadTextAsync(miner.Ip, "/status", token).ConfigureAwait(false);
        var d = Parse(miner.Ip, o, p, html); miner.UpdateReading(d); miner.Serial = d.Serial; miner.Mac = d.Mac; miner.Firmware = d.Firmware; miner.IdentityStatus = d.IdentityStatus; miner.IdentityUpdated(); }
    public Task RefreshAsync(Miner miner, CancellationToken token) => EnrichAsync(miner, token);
    /// <summary>
    /// Api is disposed even when it was passed in, so an injected instance must not be used after
    /// the adapter is disposed.
    /// </summary>
    public void Dispose() => Api.Dispose();
}
