/*
 * Probes an address for a NerdQAxe device's JSON system-info endpoint and turns the reply into a
 * Miner record. DiscoverAsync passes the address through IpRange.Parse, fetches the body over
 * plain HTTP under a timeout linked to the caller's token and a 1 MiB cap, then hands the text to
 * Parse. Parse rejects any reply not shaped like a NerdQAxe one. RefreshAsync reuses DiscoverAsync
 * with a 2.5 second budget and copies the fresh reading and identity onto an existing Miner.
 * Missing fields become "—" or NaN rather than errors.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using BraroRia.Core;
using BraroRia.Miners.Avalon;

namespace BraroRia.Miners.NerdQaxe;

/// <summary>Read-only identity and status adapter for NerdQAxe devices.</summary>
public sealed class NerdQaxeAdapter
{
    /// <summary>
    /// Returns null on a non-success status, an oversized body, malformed or non-matching JSON, or
    /// a timeout; when the caller's own token is cancelled, the exception escapes the filter
    /// instead.
    /// </summary>
    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, CancellationToken token)
    {
        IpRange.Parse(ip);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(timeoutMs);
            using var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
            using var client = new HttpClient(handler);
            using var response = await client.GetAsync("http://" + ip + "/api/system/info", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // ContentLength is null for chunked replies, and a null comparison is false, so those
            // replies go on to the read loop, which enforces the same cap.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 1024 * 1024) return null;
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var data = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so the buffer never passes 1 MiB; with 1,048,000
                // bytes held, an 8192-byte chunk would reach 1,056,192 and return null.
                if (data.Length + count > 1024 * 1024) return null;
                data.Write(buffer, 0, count);
            }
            return Parse(ip, Encoding.UTF8.GetString(data.ToArray()));
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    public static Miner? Parse(string ip, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Missing or JSON-null properties give "—"; numbers come back as their JSON text.
        string Text(string key) => root.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "—";
        // Goes through Text, so missing fields, "—" and non-numeric strings all become NaN;
        // invariant culture keeps "." as the decimal point in every locale.
        double Number(string key) => double.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN;
        bool Flag(string key) => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
        // The local functions are only called after this check, because TryGetProperty throws on a
        // non-object root.
        if (root.ValueKind != JsonValueKind.Object) return null;
        var model = Text("deviceModel");
        // Needs both a model starting with "NerdQAxe" and an ASICModel key.
        if (!model.StartsWith("NerdQAxe", StringComparison.OrdinalIgnoreCase) || !root.TryGetProperty("ASICModel", out _)) return null;
        // An empty or missing URL gives "—"; a missing port still gives "url:—".
        string Pool(string p) { var url = Text(p + "URL"); var port = Text(p + "Port"); return url == "—" || string.IsNullOrWhiteSpace(url) ? "—" : url + ":" + port; }
        // The worker name is read from whichever stratum the device reports as in use.
        var activePool = Flag("isUsingFallbackStratum") ? "fallbackStratum" : "stratum";
        var temperature = Number("temp");
        var uptimeSeconds = Number("uptimeSeconds");
        var average = Number("hashRate_1h");
        // Hash rates are divided by 1000, so a hashRate of 1500 becomes 1.5 in GH/s. A temperature
        // of 64.6 becomes 65, while NaN or a negative value becomes -1. A shutdown flag outranks
        // the connection flag when choosing the status.
        return new()
        {
            Ip = ip, DeviceType = "NerdQaxe", Model = model, Name = Text("hostname"), Mac = Text("macAddr").ToUpperInvariant(), Firmware = Text("version"), Serial = Text("serialNumber"), Algorithm = "SHA-256",
            Hashrate = Number("hashRate") / 1000, AverageHashrate = average / 1000, HashrateUnit = "GH/s",
            Temperature = double.IsFinite(temperature) && temperature >= 0 ? (int)Math.Round(temperature) : -1,
            UptimeSeconds = uptimeSeconds, Uptime = AvalonAdapter.FormatUptime(uptimeSeconds),
            Fans = double.IsFinite(Number("fanrpm")) ? Text("fanrpm") + " RPM" : "—",
            Pool = string.Join(" | ", new[] { Pool("stratum"), Pool("fallbackStratum") }),
            Worker = Text(activePool + "User"), Status = Flag("shutdown") ? "Stopped" : (Flag("isStratumConnected") ? "Mining" : "Pool disconnected"),
            IdentityStatus = "Identity from device API; serial shown when supplied"
        };
    }

    public async Task RefreshAsync(Miner miner, CancellationToken token)
    {
        // Turns a null reply into an IOException, so the caller sees a failure rather than an
        // unchanged miner.
        var r = await DiscoverAsync(miner.Ip, 2500, token).ConfigureAwait(false) ?? throw new IOException("NerdQaxe did not respond");
        miner.UpdateReading(r);
        // The identity fields are assigned one by one after UpdateReading, and IdentityUpdated is
        // called only once all of them are set.
        miner.Name = r.Name; miner.Mac = r.Mac; miner.Firmware = r.Firmware; miner.Serial = r.Serial; miner.IdentityStatus = r.IdentityStatus; miner.IdentityUpdated();
    }
}
