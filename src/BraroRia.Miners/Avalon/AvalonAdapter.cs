/*
 * Turns JSON replies from an Avalon controller's TCP command interface into Miner records and
 * updates existing records from them. Parse recognises a device from the stats reply by its ID and
 * "MM ID" text, then adds MAC, firmware and pool details from optional version and pools replies.
 * ParseVersion builds a controller-only record from the version reply alone. RefreshAsync queries
 * estats and lets EnrichAsync add version and pools data, falling back to ParseVersion if that
 * fails. Both routes write into the caller's Miner through Copy, which skips identity fields that
 * read as "—".
 */
using BraroRia.Core;
using BraroRia.Miners.Antminer;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace BraroRia.Miners.Avalon;
public sealed class AvalonAdapter {
    /// <summary>
    /// Returns null unless the first VERSION entry matches either the Nano3s product and hardware
    /// values or a "15XP-" model with three digits and a matching PROD, and SWTYPE is MM319.
    /// </summary>
    public static Miner ParseVersion(string ip, string versionJson) {
        using var doc = JsonDocument.Parse(versionJson);
        var version = doc.RootElement.TryGetProperty("VERSION", out var versions) && versions.ValueKind == JsonValueKind.Array ? versions.EnumerateArray().FirstOrDefault() : default;
        var model = Read(version, "MODEL"); var mac = Read(version, "MAC");
        bool nano = model == "Nano3s" && Read(version, "PROD") == "Avalon Nano3s" && Read(version, "HWTYPE") == "N_MM1v1_X1";
        bool questionable15Xp = Regex.IsMatch(model, @"\A15XP-\d{3}\z") && Read(version, "PROD") == $"AvalonMiner {model}";
        // A MAC must be exactly 12 hex digits, and an all-zero or all-F MAC is rejected.
        if (!(nano || questionable15Xp) || Read(version, "SWTYPE") != "MM319" || !Regex.IsMatch(mac, @"\A[0-9a-fA-F]{12}\z") || mac.All(c => c == '0') || mac.All(c => c is 'f' or 'F')) return null;
        // The MAC is split into byte pairs, so "a1b2c3d4e5f6" becomes "A1:B2:C3:D4:E5:F6". The
        // Nano reports firmware in LVERSION and the 15XP in VERSION.
        return new Miner { Ip=ip, DeviceType="Avalon", Model=nano?"Avalon Nano 3S":$"AvalonMiner {model}", Firmware=Read(version, nano?"LVERSION":"VERSION"), Mac=string.Join(":", Enumerable.Range(0,6).Select(i=>mac.Substring(i*2,2))).ToUpperInvariant(), Algorithm="SHA-256", Status="Controller online", IdentityStatus="Avalon controller version verified; mining data pending; serial not exposed" };
    }
    public static Miner Parse(string ip, string statsJson, string versionJson = "{}", string poolsJson = "{}") {
        using var doc=JsonDocument.Parse(statsJson); using var versionDoc=JsonDocument.Parse(versionJson); using var poolsDoc=JsonDocument.Parse(poolsJson);
        if(!doc.RootElement.TryGetProperty("STATS",out var stats)||stats.ValueKind!=JsonValueKind.Array) return null;
        var items = stats.EnumerateArray().Where(x=>x.ValueKind==JsonValueKind.Object).ToList();
        // The values of every property whose name starts with "MM ID" are joined into one string,
        // which S and N later search for "key[value]" tokens.
        var text = string.Join(" ", items.SelectMany(x=>x.EnumerateObject()).Where(p=>p.Name.StartsWith("MM ID",StringComparison.Ordinal)).Select(p=>p.Value.ToString()));
        bool nano=items.Any(x=>Read(x,"ID").StartsWith("AVALON",StringComparison.OrdinalIgnoreCase))&&text.Contains("Nano3s",StringComparison.OrdinalIgnoreCase);
        // From "Ver[15XP-123-abc]" this captures model "15XP-123" and firmware "abc".
        var ver=Regex.Match(text,@"(?:^|\s)Ver\[(?<model>15XP-\d{3})-(?<firmware>[^\]]+)\]");
        bool questionable15Xp=items.Any(x=>Regex.IsMatch(Read(x,"ID"),@"\AAVA\d+\z"))&&ver.Success&&text.Contains("Core[A3197S]",StringComparison.Ordinal)&&text.Contains("SYSTEMSTATU[",StringComparison.Ordinal);
        if(!nano&&!questionable15Xp) return null;
        // A key must follow the start or whitespace, so "Fan1" does not match "XFan1[…]". A
        // missing key gives "" from S, and N gives NaN for anything that is not an
        // invariant-culture number.
        string S(string key)=>Regex.Match(text,@"(?:^|\s)"+Regex.Escape(key)+@"\[([^\]]*)\]").Groups[1].Value; double N(string key)=>double.TryParse(S(key),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var d)?d:double.NaN;
        var version=versionDoc.RootElement.TryGetProperty("VERSION",out var versions)&&versions.ValueKind==JsonValueKind.Array?versions.EnumerateArray().FirstOrDefault():default;
        var poolItems=poolsDoc.RootElement.TryGetProperty("POOLS",out var pools)&&pools.ValueKind==JsonValueKind.Array?pools.EnumerateArray().ToList():new List<JsonElement>();
        // The pool is the first with "Stratum Active" true, else the first "Alive", else the first
        // listed. With no pools it stays Undefined, and Read then gives "—" for the worker.
        var pool=poolItems.FirstOrDefault(p=>p.TryGetProperty("Stratum Active",out var a)&&a.ValueKind==JsonValueKind.True); if(pool.ValueKind==JsonValueKind.Undefined) pool=poolItems.FirstOrDefault(p=>Read(p,"Status")=="Alive"); if(pool.ValueKind==JsonValueKind.Undefined) pool=poolItems.FirstOrDefault();
        // TMax is used only when it is finite and positive; otherwise OTemp is tried.
        double uptime=N("Elapsed"); double temperature=N("TMax"); if(!double.IsFinite(temperature)||temperature<=0) temperature=N("OTemp"); var state=S("SYSTEMSTATU");
        // A MAC that is not 12 hex digits is kept as read, which may be "—". If the version reply
        // has no firmware, the stats text supplies it: LVer for the Nano, or the Ver[] firmware
        // for the 15XP.
        var mac=Read(version,"MAC"); if(Regex.IsMatch(mac,"^[0-9a-fA-F]{12}$")) mac=string.Join(":", Enumerable.Range(0,6).Select(i=>mac.Substring(i*2,2))).ToUpperInvariant(); var moduleFirmware=nano?Read(version,"LVERSION"):Read(version,"VERSION"); if(moduleFirmware=="—") moduleFirmware=nano?S("LVer"):ver.Groups["firmware"].Value;
        var fans=Enumerable.Range(1,4).Where(i=>double.IsFinite(N("Fan"+i))).Select(i=>S("Fan"+i)).ToList();
        // Status is chosen in order: SoftOFF=1 gives Stopped, then "In Idle", then "In Work", else
        // Responding. A temperature that is not finite or is negative is stored as -1.
        return new Miner { Ip=ip, DeviceType="Avalon", Model=nano?"Avalon Nano 3S":$"AvalonMiner {ver.Groups["model"].Value}", Firmware=moduleFirmware, Mac=mac, Algorithm="SHA-256", Hashrate=N("GHSspd")/1000.0, AverageHashrate=N("GHSavg")/1000.0, HashrateUnit="GH/s", Temperature=double.IsFinite(temperature)&&temperature>=0?(int)Math.Round(temperature):-1, Fans=fans.Count>0?string.Join(" / ",fans)+" RPM":"—", UptimeSeconds=uptime, Uptime=FormatUptime(uptime), Pool=string.Join(" | ",poolItems.Select(p=>Read(p,"URL"))), Worker=Read(pool,"User"), IdentityStatus="MAC / firmware from device; serial not exposed", Status=S("SoftOFF")=="1"?"Stopped":state.Contains("In Idle",StringComparison.OrdinalIgnoreCase)?"Idle":state.Contains("In Work",StringComparison.OrdinalIgnoreCase)?"Mining":"Responding", StatsJson=statsJson };
    }
    /// <summary>
    /// Version and pools are queried together. Stored StatsJson is reused; otherwise estats is
    /// fetched, and "stats" is tried if that reply is not recognised. The final Parse failing
    /// throws IOException and leaves the miner unchanged.
    /// </summary>
    public async Task EnrichAsync(Miner miner, CancellationToken token) { var version=Query("version"); var pools=Query("pools"); await Task.WhenAll(version,pools).ConfigureAwait(false); var statsJson=string.IsNullOrEmpty(miner.StatsJson)?await Query("estats"):miner.StatsJson; if(Parse(miner.Ip,statsJson,"{}","{}")==null) statsJson=await Query("stats"); var latest=Parse(miner.Ip,statsJson,await version,await pools)??throw new IOException("Unsupported Avalon response"); Copy(miner,latest);
        // Any failure except cancellation yields "{}", so one failed query only leaves its fields
        // empty.
        async Task<string> Query(string command){ try{using var document=await AntminerTcpAdapter.QueryAsync(miner.Ip,command,2500,token).ConfigureAwait(false);return document.RootElement.GetRawText();}catch(Exception) when(!token.IsCancellationRequested){return "{}";}}
    }
    public async Task RefreshAsync(Miner miner, CancellationToken token) {
        try {
            using var stats=await AntminerTcpAdapter.QueryAsync(miner.Ip,"estats",2500,token).ConfigureAwait(false);
            var latest=Parse(miner.Ip,stats.RootElement.GetRawText(),"{}","{}")??throw new IOException("No supported Avalon response");
            // latest carries the estats reply in StatsJson, so EnrichAsync reuses it instead of
            // querying estats again.
            await EnrichAsync(latest,token).ConfigureAwait(false);
            Copy(miner,latest);
        } catch(Exception) when (!token.IsCancellationRequested) {
            // On any failure other than cancellation, only the version reply is used. Errors in
            // this fallback reach the caller.
            using var doc=await AntminerTcpAdapter.QueryAsync(miner.Ip,"version",2500,token).ConfigureAwait(false);
            var controller=ParseVersion(miner.Ip,doc.RootElement.GetRawText())??throw new IOException("No supported Avalon response");
            controller.Hashrate=double.NaN; controller.AverageHashrate=double.NaN;
            Copy(miner,controller);
        }
    }
    /// <summary>
    /// Mac and Firmware are overwritten only by real values, so "—" keeps what the target already
    /// had. IdentityStatus is always replaced.
    /// </summary>
    private static void Copy(Miner target,Miner source){ target.UpdateReading(source); if(source.Mac!="—")target.Mac=source.Mac; if(source.Firmware!="—")target.Firmware=source.Firmware; target.IdentityStatus=source.IdentityStatus; target.IdentityUpdated(); }
    /// <summary>
    /// Gives "—" for a non-object element, including the default one, or for a missing key.
    /// </summary>
    private static string Read(JsonElement e,string key)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)?v.ToString():"—";
    internal static string FormatUptime(double seconds) {
        // The upper bound stops TimeSpan.FromSeconds from overflowing. NaN, infinite and negative
        // values also give "—".
        if (!double.IsFinite(seconds) || seconds < 0 || seconds >= TimeSpan.MaxValue.TotalSeconds) return "—";
        // For example, 90061 seconds formats as "1d 01h 01m 01s".
        return TimeSpan.FromSeconds(seconds).ToString(@"d\d\ hh\h\ mm\m\ ss\s");
    }
}
