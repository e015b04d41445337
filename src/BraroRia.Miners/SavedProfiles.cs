/*
 * Defines saved miner profile records and derives display text for them from an optional saved
 * scan and optional recovery backup. SavedProfileConnection.From matches a profile to a live ASIC
 * miner by normalized MAC and classifies it as online, offline, not seen or not checked, using the
 * miner's status text and read age.
 */
using BraroRia.Core;

namespace BraroRia.Miners;

public sealed record SavedMinerScan(string Mac, string Brand, string Model, string Name, string Serial, string Firmware, string LastIp, DateTimeOffset FirstSeen, DateTimeOffset LastSeen, string Pools, string Worker, bool HasPoolSettings);
public sealed record SavedProfileEntry(
    string Mac,
    string Model,
    string PreviousIp,
    DateTimeOffset SavedAt,
    PoolRecoveryBackup? Backup,
    SavedMinerScan? Scan)
{
    /// <summary>
    /// The kind depends only on whether a backup exists, so an entry with both a scan and a backup
    /// reports "Recovery settings".
    /// </summary>
    public string Kind => Backup is null ? "Saved scan data" : "Recovery settings";
    /// <summary>
    /// The last scan, monitoring or recovery check report for this MAC in this run.
    /// </summary>
    public SavedProfileState State { get; init; } = SavedProfileState.NotChecked;
    public string Detail { get; init; } = "Not checked since the app started";
    /// <summary>
    /// The file this entry was read from: the recovery profile, else the saved scan.
    /// </summary>
    public string SourcePath { get; init; } = "";
    public string Address => Description;
    public string MacAddress => Mac;
    public string LastKnownIp => PreviousIp;
    public DateTimeOffset? LastSeen => Scan?.LastSeen;
    public string CurrentIp { get; init; } = "—";
    /// <summary>
    /// The accepted and rejected counts are always -1 here; only the summary text varies with
    /// whether the scan collected pool settings.
    /// </summary>
    public SavedProfileOverview Overview => new(Scan is { HasPoolSettings: true } s ? $"Pools: {s.Pools} · worker {s.Worker}" : "Compact model; pool/summary not collected", -1, -1);
    /// <summary>
    /// Without a scan, the text is this fixed sentence whether or not a backup exists.
    /// </summary>
    public string Description => Scan is { } m ? $"{m.Model} · {m.Mac}\nLast IP: {m.LastIp}\nPool addresses: {(m.HasPoolSettings ? m.Pools : "Not available yet")}\nReported worker: {(m.HasPoolSettings ? m.Worker : "Not available yet")}\nSerial: {m.Serial}\nFirmware: {m.Firmware}\nLast seen: {m.LastSeen.ToLocalTime():g}\n\n" +
        (Backup is null ? "Scan data contains only fields reported by the miner. Automatic restoration is not available for this saved scan record." : "Complete recovery settings are also saved.")
        : "Complete recovery settings are saved for this miner.";
}

public enum SavedProfileState { Online, Offline, NotSeen, NotChecked, ReadyToRestore, CheckFailed, Unsupported, Ambiguous, Mismatch, PreserveCurrentPool }
public sealed record SavedProfileOverview(string Summary, long PoolAccepted, long PoolRejected);

public sealed record SavedProfileConnection(string State, string CurrentIp, string LastSeen, Miner? Miner)
{
    public bool Online => State == "Online";
    public string Detail => LastSeen;
    public static SavedProfileConnection From(SavedProfileEntry profile, IEnumerable<Miner> miners, DateTimeOffset now)
    {
        var key = Normalize(profile.Mac);
        // Only a 12-hex-digit key is searched, so "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF" and
        // matches, while a short or empty MAC yields "Not seen". With duplicate MACs, the first
        // ASIC match wins.
        var matched = key.Length == 12 ? miners.FirstOrDefault(m => m.IsAsic && Normalize(m.Mac) == key) : null;
        if (matched is null) return new("Not seen", "—", "Not detected in the current list", null);
        var when = matched.LastRead.ToLocalTime().ToString("g");
        // Status text is checked before age, so an unreachable miner reads "Offline" even if read
        // just now. Otherwise, a read more than two minutes old gives "Not checked", and exactly
        // two minutes still counts as "Online".
        return matched.Status.Contains("unreachable", StringComparison.OrdinalIgnoreCase) || matched.Status.Contains("offline", StringComparison.OrdinalIgnoreCase)
            ? new("Offline", matched.Ip, when, matched)
            : now - matched.LastRead > TimeSpan.FromMinutes(2) ? new("Not checked", matched.Ip, when, matched) : new("Online", matched.Ip, when, matched);
    }
    /// <summary>
    /// Drops every non-hex character and upper-cases the rest, so separators and case don't affect
    /// matching.
    /// </summary>
    internal static string Normalize(string mac) => new([.. mac.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant)]);
}
