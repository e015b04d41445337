using System.Globalization;
using System.Text.Json.Nodes;
using BraroRia.Core;
using BraroRia.Miners.Avalon;

namespace BraroRia.Miners.IPollo;

/// <summary>
/// Identity from the LuCI page and device information; readings from the ipolloeth RPC.
/// Dispose disposes Api even when the caller supplied it.
/// </summary>
public sealed class IPolloAdapter(IPolloApi? api = null) : IDisposable
{
    public IPolloApi Api { get; } = api ?? new IPolloApi();

    /// <summary>
    /// Errors other than cancellation are treated as "not an iPollo" so that scanning continues.
    /// </summary>
    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, CancellationToken token)
    {
        try { return await Api.IdentifyAsync(ip, timeoutMs, token).ConfigureAwait(false) ? new Miner { Ip = ip, DeviceType = "iPollo", Model = "iPollo", Algorithm = "Ethash", Status = "Details pending" } : null; }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    static string Text(JsonNode? n, string key) => n?[key]?.ToString().Trim() is { Length: > 0 } s ? s : "—";
    static double Number(JsonNode? n, string key) => double.TryParse(n?[key]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    static JsonObject? First(JsonObject o, string key) => (o[key] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();

    /// <summary>
    /// Hashrates are read in MH/s from the cgminer summary and kept in TH/s, shown in MH/s; the
    /// hottest device temperature wins.
    /// </summary>
    public static Miner Parse(string ip, JsonObject device, JsonObject summary, JsonObject devs, JsonObject pools)
    {
        var model = Text(device, "Model");
        if (!model.StartsWith("iPollo", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsupported iPollo identity.");
        var s = First(summary, "SUMMARY");
        var hash = Number(s, "MHS 5s"); var uptime = Number(s, "Elapsed");
        var temperatures = (devs["DEVS"] as JsonArray)?.OfType<JsonObject>().Select(d => Number(d, "Temperature")).Where(t => t is >= 0 and < 200).ToList() ?? [];
        var poolList = (pools["POOLS"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        return new Miner
        {
            Ip = ip, DeviceType = "iPollo", Model = model, Firmware = Text(device, "OSVERSION"), Mac = Text(device, "MAC").ToUpperInvariant(), Algorithm = "Ethash",
            Hashrate = HashrateUnits.ToCanonical(hash, "MH/s"), AverageHashrate = HashrateUnits.ToCanonical(Number(s, "MHS av"), "MH/s"), HashrateUnit = "MH/s",
            Temperature = temperatures.Count == 0 ? -1 : (int)Math.Round(temperatures.Max()),
            UptimeSeconds = uptime, Uptime = AvalonAdapter.FormatUptime(uptime),
            Pool = poolList.Count == 0 ? "—" : string.Join(" | ", poolList.Select(p => Text(p, "URL"))), Worker = poolList.Count == 0 ? "—" : Text(poolList[0], "User"),
            Status = Text(device, "cgminer") == "0" ? "Stopped" : double.IsFinite(hash) ? hash > 0 ? "Mining" : "Not hashing" : "Responding",
            IdentityStatus = "Identity from iPollo device information; serial not exposed"
        };
    }

    /// <summary>
    /// Parse runs before any field is assigned, so an unsupported reply leaves the miner unchanged.
    /// </summary>
    public async Task EnrichAsync(Miner miner, CancellationToken token)
    {
        var device = await Api.DeviceInfoAsync(miner.Ip, token).ConfigureAwait(false);
        var summary = await Api.ReadAsync(miner.Ip, "ipolloeth", "getSummary", new(), token).ConfigureAwait(false);
        var devs = await Api.ReadAsync(miner.Ip, "ipolloeth", "getDevs", new(), token).ConfigureAwait(false);
        var pools = await Api.ReadAsync(miner.Ip, "ipolloeth", "getPools", new(), token).ConfigureAwait(false);
        var d = Parse(miner.Ip, device, summary, devs, pools);
        miner.UpdateReading(d); miner.Firmware = d.Firmware; if (d.Mac != "—") miner.Mac = d.Mac; miner.IdentityStatus = d.IdentityStatus; miner.IdentityUpdated();
    }

    public Task RefreshAsync(Miner miner, CancellationToken token) => EnrichAsync(miner, token);
    public void Dispose() => Api.Dispose();
}
