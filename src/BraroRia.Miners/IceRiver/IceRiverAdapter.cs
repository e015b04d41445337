/*
 * Discovers IceRiver miners and turns their overview JSON into Miner records. Discovery first
 * probes for a controller and, if that fails, fetches the overview and parses it. It returns null
 * instead of throwing on errors the caller did not cancel. Parse turns missing text into a dash,
 * converts hashrates to tera units and days:hours:minutes:seconds runtimes to seconds, and infers
 * model and algorithm from the firmware string when the device omits them. RefreshAsync reuses
 * EnrichAsync and falls back to a controller-only state when mining data cannot be read.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.Avalon;

namespace BraroRia.Miners.IceRiver;

/// <summary>
/// Disposing the adapter disposes Api, including an instance passed in by the caller.
/// </summary>
public sealed class IceRiverAdapter(IceRiverApi? api = null) : IDisposable
{
    public IceRiverApi Api { get; } = api ?? new(null);
    /// <summary>
    /// Returns a placeholder record when the controller assets verify, and null otherwise; any
    /// exception becomes null unless the caller cancelled.
    /// </summary>
    public async Task<Miner?> DiscoverControllerAsync(string ip, int timeoutMs, CancellationToken token)
    { try { return await Api.IdentifyControllerAsync(ip, timeoutMs, token).ConfigureAwait(false) ? new() { Ip = ip, DeviceType = "IceRiver", Model = "IceRiver", Status = "Controller online", IdentityStatus = "Known IceRiver controller assets verified; mining data pending" } : null; } catch (Exception) when (!token.IsCancellationRequested) { return null; } }

    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, CancellationToken token)
    {
        // A single timeoutMs budget covers both the controller probe and the overview fetch.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token); stop.CancelAfter(timeoutMs);
        // A timeout cancels only the linked source, so it yields null, while a cancellation by the
        // caller propagates.
        try
        {
            // A failed probe is ignored so that the overview fetch still runs, unless the timeout
            // has already fired.
            try { if (await Api.IdentifyControllerAsync(ip, timeoutMs, stop.Token).ConfigureAwait(false)) return new() { Ip = ip, DeviceType = "IceRiver", Model = "IceRiver", Status = "Controller online", IdentityStatus = "Known IceRiver controller assets verified; mining data pending" }; } catch (Exception) when (!stop.IsCancellationRequested) { }
            var overview = await Api.OverviewAsync(ip, stop.Token, timeoutMs).ConfigureAwait(false); return IceRiverApi.IsIceRiver(overview) ? Parse(ip, overview) : null;
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Treats null, blank and "none" (any case) as missing and returns a dash for them.
    /// </summary>
    static string Text(JsonNode? d, string k) => d?[k]?.ToString() is { } v && !string.IsNullOrWhiteSpace(v) && !v.Equals("none", StringComparison.OrdinalIgnoreCase) ? v : "—";
    /// <summary>
    /// Returns values scaled to tera units: 120.5G gives 0.1205 and 2P gives 2000. A bare number
    /// takes its prefix from unit. If unit is empty or the dash from Text, or the text does not
    /// match the pattern, the result is NaN.
    /// </summary>
    public static double Rate(string value, string unit = "")
    {
        var m = Regex.Match(value.Trim(), @"^(?<n>\d+(?:\.\d+)?)\s*(?<u>[kKmMgGtTpPeE]?)(?:[hH](?:/[sS])?)?$"); if (!m.Success) return double.NaN;
        var n = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture); var u = m.Groups["u"].Value; if (u.Length == 0) u = unit;
        return u.ToUpperInvariant() switch { "K" => n / 1_000_000_000, "M" => n / 1_000_000, "G" => n / 1_000, "T" => n, "P" => n * 1_000, "E" => n * 1_000_000, _ => double.NaN };
    }
    /// <summary>
    /// Expects exactly four colon-separated non-negative integers; 1:02:03:04 gives 86400 + 7200 +
    /// 180 + 4 = 93784 seconds. Hours of 24 or more, or minutes or seconds of 60 or more, give NaN.
    /// </summary>
    public static double Runtime(string value)
    {
        var p = value.Split(':'); if (p.Length != 4 || p.Any(v => !int.TryParse(v, out var x) || x < 0)) return double.NaN;
        var t = p.Select(int.Parse).ToArray(); if (t[1] >= 24 || t[2] >= 60 || t[3] >= 60) return double.NaN;
        return t[0] * 86400.0 + t[1] * 3600 + t[2] * 60 + t[3];
    }
    public static Miner Parse(string ip, JsonObject d)
    {
        if (!IceRiverApi.IsIceRiver(d)) throw new InvalidDataException("Unsupported IceRiver identity.");
        var model = Text(d, "model"); var inferred = model == "—";
        // Captures the model token between an underscore and _miner in softver1, which is used
        // only when model is missing.
        var firmware = Regex.Match(Text(d, "softver1"), @"_([a-z]+[0-9]+[a-z]*)_miner", RegexOptions.IgnoreCase);
        if (inferred) model = firmware.Success ? "ICERIVER " + firmware.Groups[1].Value.ToUpperInvariant() + " (firmware)" : "ICERIVER";
        var algorithm = Text(d, "algo");
        // The algorithm is inferred only for firmware tokens that start with ks.
        if (algorithm == "—" && firmware.Success && firmware.Groups[1].Value.StartsWith("ks", StringComparison.OrdinalIgnoreCase))
            algorithm = "kHeavyHash (firmware)";
        var now = Rate(Text(d, "rtpow"), Text(d, "unit")); var avg = Rate(Text(d, "avgpow"), Text(d, "unit")); var runtime = Runtime(Text(d, "runtime"));
        // Pools sort by their no field; a pool without a numeric no sorts as 99, after the
        // numbered slots.
        var pools = (d["pools"] as JsonArray)?.OfType<JsonObject>().OrderBy(p => double.TryParse(Text(p, "no"), out var n) ? n : 99).ToList() ?? [];
        // The worker comes from the first connected pool, or else from the first pool with an
        // address; if neither exists, Text on null yields the dash.
        var effective = pools.FirstOrDefault(p => Text(p, "connect") is "1" or "true") ?? pools.FirstOrDefault(p => Text(p, "addr") != "—");
        var boards = (d["boards"] as JsonArray)?.OfType<JsonObject>();
        // Takes the inlet and outlet readings of every board, drops unparsable values and anything
        // outside 0 up to 200, and reports the rounded maximum, or -1 when none remain.
        var temperatures = boards?.SelectMany(b => new[] { Text(b, "intmp"), Text(b, "outtmp") })
            .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN).Where(n => n >= 0 && n < 200).ToList() ?? [];
        var serial = Text(d, "sn"); if (serial == "—") serial = Text(d, "serial");
        return new()
        {
            Ip = ip, DeviceType = "IceRiver", Model = model, Name = Text(d, "host"), Mac = Text(d, "mac").Replace('-', ':').ToUpperInvariant(), Serial = serial,
            Firmware = string.Join(" / ", new[] { "firmver1", "firmver2", "softver1", "softver2" }.Select(k => Text(d, k)).Where(s => s != "—").Distinct()),
            Algorithm = algorithm, Hashrate = now, AverageHashrate = avg,
            Temperature = temperatures.Count > 0 ? (int)Math.Round(temperatures.Max()) : -1,
            UptimeSeconds = runtime, Uptime = AvalonAdapter.FormatUptime(runtime), Fans = (d["fans"] as JsonArray) is { } f ? string.Join(" / ", f.Select(fan => fan?.ToString())) : "—",
            Pool = string.Join(" | ", pools.Select(p => Text(p, "addr"))), Worker = Text(effective, "user"),
            Status = double.IsFinite(now) ? now > 0 ? "Mining" : "Not hashing" : "Responding",
            IdentityStatus = (inferred ? "Model inferred from firmware. " : "") + (serial == "—" ? "Serial not exposed by this firmware." : "Identity from IceRiver API.")
        };
    }
    /// <summary>
    /// Copies the readings through UpdateReading and then the identity fields, and calls
    /// IdentityUpdated only once all of them are set.
    /// </summary>
    public async Task EnrichAsync(Miner miner, CancellationToken token) { var ip = miner.Ip; var parsed = Parse(ip, await Api.OverviewAsync(miner.Ip, token, 4000).ConfigureAwait(false)); miner.UpdateReading(parsed); miner.Name = parsed.Name; miner.Serial = parsed.Serial; miner.Firmware = parsed.Firmware; miner.Mac = parsed.Mac; miner.IdentityStatus = parsed.IdentityStatus; miner.IdentityUpdated(); }
    /// <summary>
    /// If the overview fails but a 3-second controller probe succeeds, sets both hashrates to NaN
    /// and marks the controller online; a failed probe rethrows the original error.
    /// </summary>
    public async Task RefreshAsync(Miner miner, CancellationToken token)
    {
        try { await EnrichAsync(miner, token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested)
        { if (!await Api.IdentifyControllerAsync(miner.Ip, 3000, token).ConfigureAwait(false)) throw; miner.Hashrate = double.NaN; miner.AverageHashrate = double.NaN; miner.Status = "Controller online"; miner.IdentityStatus = "IceRiver controller responds; current mining data unavailable."; miner.IdentityUpdated(); }
    }
    public void Dispose() => Api.Dispose();
}
