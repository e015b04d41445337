/*
 * Holds a scanned miner's identity and latest reading as a bindable row. Computed display, pool
 * and sort properties raise change notifications together with the fields they derive from.
 * IpRange converts IPv4 text to a big-endian uint so addresses order and count numerically.
 * PoolPreset describes a pool entry that may still need a rig-specific address.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraroRia.Core;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Assigns and notifies on every call, with no equality check.
    /// </summary>
    protected void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        field = value;
        Notify(name);
    }
    protected void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class Miner : Observable
{
    /// <summary>
    /// The address is parsed again on every read. Parse throws unless Ip is four dotted octets.
    /// </summary>
    public uint IpSortKey => IpRange.Parse(Ip);

    public double FanSortValue
    {
        get
        {
            // Takes the smallest number in the fan text. For example, "4200 / 4380" gives 4200,
            // and "—" gives NaN, which DeviceComparer treats as missing.
            return Regex.Matches(Fans, @"\d+")
                .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture))
                .DefaultIfEmpty(double.NaN)
                .Min();
        }
    }

    public string Ip { get; set; } = "";
    public bool IsAsic { get; set; } = true;
    public string DeviceType { get; set; } = "Antminer";
    private string pool = "—";
    /// <summary>
    /// Pool holds up to three entries joined by " | ". Pool1 to Pool3 are derived from it, so they
    /// are notified with it.
    /// </summary>
    public string Pool { get => pool; set { pool = value; foreach (string name in new[] { "Pool", "Pool1", "Pool2", "Pool3" }) Notify(name); } }
    private string PoolSlot(int slot)
    {
        string[] fields = Pool.Split(" | ");
        // A slot past the end or blank shows "—". For example, "a | | c" gives Pool2 "—".
        return slot < fields.Length && !string.IsNullOrWhiteSpace(fields[slot]) ? fields[slot] : "—";
    }
    public string Pool1 => PoolSlot(0);
    public string Pool2 => PoolSlot(1);
    public string Pool3 => PoolSlot(2);
    private double averageHashrate = double.NaN;
    /// <summary>
    /// The display text depends on this value, so it is notified as well.
    /// </summary>
    public double AverageHashrate { get => averageHashrate; set { Set(ref averageHashrate, value); Notify(nameof(AverageHashrateDisplay)); } }
    private string hashrateUnit = "TH/s";
    /// <summary>
    /// Both displays format with this unit: the average falls back to it when its own unit is
    /// empty.
    /// </summary>
    public string HashrateUnit { get => hashrateUnit; set { Set(ref hashrateUnit, value); Notify(nameof(HashrateDisplay)); Notify(nameof(AverageHashrateDisplay)); } }
    private string averageHashrateUnit = "";
    /// <summary>
    /// Until an average unit is set, the average is shown in the current rate's unit.
    /// </summary>
    public string AverageHashrateUnit { get => string.IsNullOrEmpty(averageHashrateUnit) ? HashrateUnit : averageHashrateUnit; set { Set(ref averageHashrateUnit, value); Notify(nameof(AverageHashrateDisplay)); } }
    private DateTimeOffset lastRead = DateTimeOffset.Now;
    public DateTimeOffset LastRead { get => lastRead; set => Set(ref lastRead, value); }
    private string status = "Responding";
    public string Status { get => status; set => Set(ref status, value); }
    private bool selected;
    public bool Selected { get => selected; set => Set(ref selected, value); }
    public double ResponseMs { get; set; } = double.NaN;
    public double UptimeSeconds { get; set; } = double.NaN;
    public string Name { get; set; } = "—";
    public string Model { get; set; } = "Antminer";
    public string Serial { get; set; } = "—";
    public string Mac { get; set; } = "—";
    public string Firmware { get; set; } = "—";
    public string Algorithm { get; set; } = "Unknown";
    public string IdentityStatus { get; set; } = "Protected identity may require credentials in Settings";
    private double hashrate = double.NaN;
    public double Hashrate { get => hashrate; set { Set(ref hashrate, value); Notify(nameof(HashrateDisplay)); } }
    /// <summary>
    /// -1 means no reading. Any negative value shows "—" and sorts as missing.
    /// </summary>
    private int temperature = -1;
    public int Temperature { get => temperature; set { Set(ref temperature, value); Notify(nameof(TemperatureDisplay)); } }
    /// <summary>
    /// Uses the current culture. For example, 0.5 gives "0.5", 12 gives "12.00" and NaN gives "—".
    /// </summary>
    public static string RateDisplay(double rate) => double.IsFinite(rate) ? (rate > 0 && rate < 1 ? rate.ToString("0.#########") : rate.ToString("F2")) : "—";
    public string HashrateDisplay => HashrateUnits.Format(Hashrate, HashrateUnit);
    public string AverageHashrateDisplay => HashrateUnits.Format(AverageHashrate, AverageHashrateUnit);
    public string TemperatureDisplay => Temperature < 0 ? "—" : Temperature.ToString();
    public string Fans { get; set; } = "—";
    public string Details { get; set; } = "";
    public string StatsJson { get; set; } = "";
    public string Uptime { get; set; } = "—";
    public string Worker { get; set; } = "—";
    public bool IsAvalonFamily => DeviceType == "Avalon" || Model.StartsWith("Avalon", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The heading and lines an identified miner is shown with.
    /// </summary>
    public string IdentityTitle => $"{DeviceType} · {Model}";
    public string IdentityDetails => $"IP {Ip} · MAC {Mac}\nSerial {Serial} · Firmware {Firmware}\nWorker {Worker} · Pool {Pool1}";
    /// <summary>
    /// Copies reading fields only: Name, Serial, Mac, Firmware, IsAsic and DeviceType are left as
    /// they are. The plain auto-properties raise nothing when set, so the loop below notifies them.
    /// </summary>
    public void UpdateReading(Miner other)
    {
        HashrateUnit = other.HashrateUnit;
        AverageHashrateUnit = other.AverageHashrateUnit;
        UptimeSeconds = other.UptimeSeconds;
        Hashrate = other.Hashrate;
        AverageHashrate = other.AverageHashrate;
        Temperature = other.Temperature;
        Uptime = other.Uptime;
        Fans = other.Fans;
        Details = other.Details;
        Worker = other.Worker;
        Pool = other.Pool;
        Model = other.Model;
        Algorithm = other.Algorithm;
        LastRead = other.LastRead;
        Status = other.Status;
        foreach (var name in new[] { nameof(AverageHashrateDisplay), nameof(Uptime), nameof(Fans), nameof(Details), nameof(Worker), nameof(Pool), nameof(Model), nameof(Algorithm) })
            Notify(name);
    }
    public void IdentifyAs(Miner identified)
    {
        // Throws unless the source is a miner with this same IP.
        if (!identified.IsAsic || identified.Ip != Ip)
            throw new ArgumentException("Identification must belong to this IP and identify a miner.");
        IsAsic = true;
        DeviceType = identified.DeviceType;
        UpdateReading(identified);
        // "—" means the source didn't report the field, so the known value is kept.
        if (identified.Name != "—") Name = identified.Name;
        if (identified.Serial != "—") Serial = identified.Serial;
        if (identified.Mac != "—") Mac = identified.Mac;
        if (identified.Firmware != "—") Firmware = identified.Firmware;
        IdentityStatus = identified.IdentityStatus;
        // Raises notifications for the identity properties, which are plain auto-properties.
        IdentityUpdated();
    }
    public void IdentityUpdated()
    {
        foreach (var name in new[] { nameof(IsAsic), nameof(DeviceType), nameof(Name), nameof(Serial), nameof(Mac), nameof(Firmware), nameof(IdentityStatus), nameof(Model), nameof(Algorithm) })
            Notify(name);
    }
}
/// <summary>An IPv4 host range including both its start and end address.</summary>
public readonly record struct IpRange(uint Start, uint End)
{
    /// <summary>
    /// The count is inclusive and computed in long, so 0 through uint.MaxValue gives 4294967296
    /// without overflow.
    /// </summary>
    public long Count => (long)End - Start + 1;
    public static uint Parse(string text)
    {
        string[] parts = text.Trim().Split('.');
        // The digit check rejects forms such as "+1" or " 1" before byte.TryParse enforces the 0
        // to 255 range.
        if (parts.Length != 4 || parts.Any(s => s.Length == 0 || s.Any(c => c is < '0' or > '9') || !byte.TryParse(s, out _)))
            throw new ArgumentException("Use IPv4 addresses, for example 192.168.70.120.");
        return parts.Aggregate(0u, (n, s) => (n << 8) | byte.Parse(s, CultureInfo.InvariantCulture));
    }
    public static IpRange Create(string first, string last)
    {
        var range = new IpRange(Parse(first), Parse(last));
        if (range.End < range.Start)
            throw new ArgumentException("The end IP must follow the start IP.");
        // Up to 65536 addresses are allowed: a full x.y.0.0 to x.y.255.255 block fits exactly.
        if (range.Count > 65536)
            throw new ArgumentException("Use at most 65,536 addresses per scan.");
        return range;
    }
    public static string Format(uint n) => $"{n >> 24}.{(n >> 16) & 255}.{(n >> 8) & 255}.{n & 255}";
}
/// <summary>An editable start point, never an installed or refreshed source of truth.</summary>
public sealed record PoolPreset(
    string Provider,
    string Coin,
    string Algorithm,
    string Url,
    string Source,
    string Note = "")
{
    /// <summary>
    /// A null Url marks a preset that needs the user's own address, and ToString shows that prompt
    /// instead.
    /// </summary>
    public bool RequiresRigAddress => Url is null;
    public override string ToString() => Url ?? "Custom address required";
}
