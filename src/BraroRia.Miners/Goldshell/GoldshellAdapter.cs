/*
 * Turns Goldshell web API responses into Miner records. Discovery sends one unauthenticated status
 * read and parses it only when the reply identifies as Goldshell. Enrichment reads status, devs,
 * settings and pools in parallel through GoldshellApi, builds a fresh Miner with Parse, then
 * copies readings and identity onto the existing one. Parse accepts absent devs, settings or pools
 * and fills gaps with "—" and NaN, using the Js and Jd helpers.
 */
using System.IO; using System.Linq; using System.Text.Json.Nodes; using BraroRia.Core;
namespace BraroRia.Miners.Goldshell;
public sealed class GoldshellAdapter : IDisposable
{
    public GoldshellApi Api { get; } = new();
    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, CancellationToken token)
    {
        try
        {
            // Any failure except cancellation returns null, so the scan skips this address.
            // Cancellation still propagates.
            var status = await Api.GetAsync(ip, "status", false, token, timeoutMs).ConfigureAwait(false);
            return GoldshellApi.IsGoldshell(status) ? Parse(ip, status) : null;
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }
    public static Miner Parse(string ip, JsonNode status, JsonNode? devs = null, JsonNode? settings = null, JsonNode? pools = null)
    {
        if (!GoldshellApi.IsGoldshell(status)) throw new InvalidDataException("Unsupported Goldshell identity response.");
        var boards = (devs?["data"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        double Sum(string key)
        {
            var values = boards.Select(b => Jd(b, key)).ToList();
            // A total is produced only when every board reports a finite, non-negative value. For
            // example, boards with 500000 and 700000 give 1,200,000, but one board missing the key
            // makes the result NaN. No boards also gives NaN.
            return values.Count > 0 && values.All(double.IsFinite) && values.All(v => v >= 0) ? values.Sum() : double.NaN;
        }
        var mhs = Sum("hashrate"); var avMhs = Sum("av_hashrate");
        // Each board's temp text may hold several numbers. For example, "65.5/70" yields 65.5 and
        // 70. Readings outside 0 to below 200 are dropped, and the maximum is rounded later.
        var temps = boards.SelectMany(b => System.Text.RegularExpressions.Regex.Matches(Js(b, "temp"), @"-?\d+(?:\.\d+)?").Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture))).Where(n => n >= 0 && n < 200).ToList();
        var fans = boards.Select(b => Js(b, "fanspeed")).Where(t => t != "—").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The smallest valid board time is multiplied by 60 to get seconds. When no board has one,
        // NaN*60 stays NaN.
        var minsInPool = boards.Select(b => Jd(b, "time")).Where(n => double.IsFinite(n) && n >= 0).DefaultIfEmpty(double.NaN).Min() * 60;
        var poolList = pools is JsonArray poolItems ? poolItems.OfType<JsonObject>().ToList() : [];
        // The active pool is matched on the literal text "true", with the first pool as fallback
        // for Worker.
        var pool = poolList.FirstOrDefault(p => p["active"]?.ToString() == "true") ?? poolList.FirstOrDefault();
        var name = Js(settings, "name"); var macAddress = Js(status, "mac"); if (macAddress == "—") macAddress = Js(status, "macaddr");
        var serial = Js(status, "serial_number"); if (serial == "—") serial = Js(status, "serial"); if (serial == "—") serial = Js(status, "sn");
        // Precedence runs: no boards, then any board with a positive minerstatus, then a positive
        // hashrate, then Idle.
        var status0 = boards.Count == 0 ? "Details pending" : boards.Any(b => Jd(b, "minerstatus") > 0) ? "Board warning" : double.IsFinite(mhs) && mhs > 0 ? "Mining" : "Idle";
        // A devs status of 0 or 1 overrides every board-based status. A missing status is NaN and
        // matches neither.
        if (Jd(devs, "status") is 0 or 1) status0 = "Miner warning";
        // Hashrate is the summed value divided by 1,000,000. The unit becomes TH/s once the sum
        // reaches 1,000,000, so 1,200,000 shows as 1.2 TH/s.
        return new Miner { Ip = ip, DeviceType = "Goldshell", Model = Js(status, "model"), Name = name, Firmware = Js(status, "firmware"), Mac = macAddress, Serial = serial, Algorithm = Js(settings, "algoname"),
            Hashrate = mhs / 1_000_000, AverageHashrate = avMhs / 1_000_000, HashrateUnit = double.IsFinite(mhs) && mhs >= 1_000_000 ? "TH/s" : "MH/s",
            Temperature = temps.Count > 0 ? (int)Math.Round(temps.Max()) : -1,
            UptimeSeconds = minsInPool,
            Uptime = Avalon.AvalonAdapter.FormatUptime(minsInPool),
            Fans = fans.FirstOrDefault() ?? "—", Pool = poolList.Count > 0 ? string.Join(" | ", poolList.Select(p => Js(p, "url"))) : "—", Worker = Js(pool, "user"), Status = status0,
            IdentityStatus = serial == "—" ? "Identity from Goldshell API; serial not exposed" : "Identity from Goldshell API"
        };
    }
    public async Task EnrichAsync(Miner miner, CancellationToken token)
    {
        // A failed endpoint becomes null instead of aborting the other reads. Parse copes with
        // null devs, settings and pools.
        async Task<JsonNode?> Read(string endpoint) { try { return await Api.ReadTelemetryAsync(miner.Ip, endpoint, token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { return null; } }
        var status = Read("status"); var devs = Read("cgminer?cgminercmd=devs"); var settings = Read("setting"); var pools = Read("pools");
        await Task.WhenAll(status, devs, settings, pools).ConfigureAwait(false);
        // Identity is rechecked so a different device at the same IP is rejected before any data
        // is copied.
        if (!GoldshellApi.IsGoldshell(await status)) throw new IOException("Goldshell no longer responds with a supported identity.");
        var parsed = Parse(miner.Ip, await status, await devs, await settings, await pools); miner.UpdateReading(parsed);
        // Mac is kept when the new read lacks one, while name, serial and firmware are overwritten
        // even with "—".
        miner.Name = parsed.Name; miner.Serial = parsed.Serial; miner.Firmware = parsed.Firmware; if (parsed.Mac != "—") miner.Mac = parsed.Mac; miner.IdentityStatus = parsed.IdentityStatus; miner.IdentityUpdated();
    }
    public Task RefreshAsync(Miner miner, CancellationToken token) => EnrichAsync(miner, token);
    /// <summary>
    /// Returns "—" for a missing key, a non-object node, a non-scalar value or a blank value.
    /// </summary>
    internal static string Js(JsonNode? node, string key) => node is JsonObject o && o[key] is JsonValue v && !string.IsNullOrWhiteSpace(v.ToString()) ? v.ToString() : "—";
    /// <summary>
    /// Parses with invariant culture, so "—" or malformed text gives NaN.
    /// </summary>
    internal static double Jd(JsonNode? node, string key) => double.TryParse(Js(node, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : double.NaN;
    public void Dispose() => Api.Dispose();
}
