using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraroRia;

/// <summary>
/// The Windows program's scan, monitoring and login settings. Scan and monitoring values are saved
/// in the user's profile; logins stay in memory for the session, starting from each brand's
/// factory login.
/// </summary>
public sealed class ToolSettings
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "tool-settings.json");
    public int MonitorSeconds { get; set; } = 15;
    public int ConcurrentScans { get; set; } = 32;
    public int FastTimeoutMs { get; set; } = 650;
    public int RetryTimeoutMs { get; set; } = 1600;
    public int RetryPasses { get; set; } = 1;
    public bool DeepRecovery { get; set; } = true;
    [JsonIgnore]
    public Dictionary<string, NetworkCredential> Logins { get; init; } = new()
    {
        ["Antminer"] = new("root", "root"), ["Goldshell"] = new("admin", "123456789"), ["IceRiver"] = new("admin", "12345678"), ["WhatsMiner"] = new("admin", "admin"),
        ["iPollo"] = new("root", "root"), ["iBeLink"] = new("root", "root"), ["Avalon"] = new("root", "root")
    };

    public NetworkCredential? ForBrand(string brand) => Logins.GetValueOrDefault(brand);

    /// <summary>
    /// Values outside their ranges are refused with a message.
    /// </summary>
    public void Validate()
    {
        if (MonitorSeconds is < 5 or > 300) throw new ArgumentException("Use a monitoring interval of 5–300 seconds.");
        if (ConcurrentScans is < 1 or > 128) throw new ArgumentException("Use 1–128 concurrent IP probes.");
        if (FastTimeoutMs is < 100 or > 10000 || RetryTimeoutMs is < 100 or > 30000 || RetryPasses is < 0 or > 3) throw new ArgumentException("Use timeouts of 100–10,000 ms (first pass) and 100–30,000 ms (retries), and 0–3 retry passes.");
    }

    /// <summary>
    /// A missing or unreadable file, or saved values out of range, give the defaults.
    /// </summary>
    public static ToolSettings Load()
    {
        try { var saved = JsonSerializer.Deserialize<ToolSettings>(File.ReadAllText(FilePath)) ?? new(); saved.Validate(); return saved; }
        catch { return new(); }
    }

    public void SavePreferences()
    {
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
