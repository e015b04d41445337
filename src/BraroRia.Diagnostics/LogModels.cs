/*
 * Parses raw miner log text into numbered lines, each with any miner timestamp it carries, and
 * builds headed, optionally masked exports and previews from it. The snapshot constructor hashes
 * the unmodified text, then tries several timestamp formats on each line. Date filtering, export
 * and preview all read from the same parsed line list. Masking runs only on the log body after
 * lines are selected, so the recorded hash always describes the original text.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

/// <summary>Line retaining the original UTF-8 text for accurate evidence.</summary>
public sealed record LogLine(int Number, string Text, DateTime? MinerTime, string? PartialDate = null)
{
    /// <summary>
    /// Prefers the full parsed date and falls back to the partial month-day label, so undated lines
    /// yield null.
    /// </summary>
    public string? DateKey => MinerTime?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? PartialDate;
}

public static class MinerLogClients
{
    /// <summary>
    /// Matching on the brand string is exact and case-sensitive; any other value throws instead of
    /// returning a client.
    /// </summary>
    public static IMinerLogClient Create(string brand, Func<string, System.Net.NetworkCredential?> credentials) => brand switch
    {
        "Antminer" => new AntminerLogClient(credentials),
        "WhatsMiner" => new WhatsMinerLogClient(credentials),
        "Goldshell" => new GoldshellLogClient(credentials),
        "IceRiver" => new IceRiverLogClient(credentials),
        "iPollo" => new IPolloLogClient(credentials),
        _ => throw new NotSupportedException("Log reading has not been verified for this miner brand yet.")
    };
}

public sealed record LogFinding(string Title, string Explanation, string Action, bool Hardware, bool LaterSuccess, int Occurrences, IReadOnlyList<LogLine> Evidence, string Key = "unknown", IReadOnlyList<string>? Parts = null);

public sealed class MinerLogSnapshot
{
    public string Text { get; }
    public string Model { get; }
    public string Firmware { get; }
    public string Ip { get; }
    public MinerLogKind Kind { get; }
    public string Source { get; }
    public string SourceHash { get; }
    public DateTimeOffset FetchedAt { get; } = DateTimeOffset.Now;
    public IReadOnlyList<LogLine> Lines { get; }
    /// <summary>
    /// Keys are distinct and sorted descending as strings, so full ISO dates come out newest first.
    /// </summary>
    public IReadOnlyList<string> Dates => [.. Lines.Select(l => l.DateKey).OfType<string>().Distinct().OrderDescending()];
    public MinerLogSnapshot(string text, string model, string firmware, string ip, MinerLogKind kind, string? source = null)
    {
        // The byte-size check runs before hashing and parsing, so oversized text never reaches the
        // regex loop.
        if (Encoding.UTF8.GetByteCount(text) > AntminerLogClient.MaxBytes) throw new InvalidDataException("Log exceeds the 8 MB limit. Use the miner dashboard to export it.");
        Text = text; Model = model; Firmware = firmware; Ip = ip; Kind = kind; Source = source ?? (kind == MinerLogKind.History ? "Antminer history log" : Kind == MinerLogKind.Current ? "Antminer current log" : "Imported log");
        // The hash covers the text exactly as passed in, before line splitting, filtering or
        // masking, matching what the header claims.
        SourceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var list = new List<LogLine>();
        // Normalizing CRLF first keeps stray carriage returns out of the line text. A trailing
        // newline still produces a final empty line.
        foreach (var l in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Accepts an optional time= prefix or an opening bracket before a date and time
            // separated by a space or a T. Matched text that is not a real date still leaves the
            // line undated.
            var m = Regex.Match(l, @"^\s*(?:time=[""']?|\[)?(20\d{2}-\d{2}-\d{2})[ T](\d{2}:\d{2}:\d{2})\b");
            DateTime? t = m.Success && DateTime.TryParseExact(m.Groups[1].Value + " " + m.Groups[2].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
            if (t is null) { var m2 = Regex.Match(l, @"^\s*\[UTC:([A-Za-z]{3}\s+[A-Za-z]{3}\s+\d{1,2}\s+\d{2}:\d{2}:\d{2}\s+\d{4})\]"); if (m2.Success && DateTime.TryParseExact(Regex.Replace(m2.Groups[1].Value,"\\s+"," "), "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var u)) t = u; }
            // Only for models whose name starts with iPollo, a leading ten-digit epoch within the
            // fixed bounds becomes a UTC time. Values outside the bounds leave the line undated.
            if (t is null && model.StartsWith("iPollo", StringComparison.OrdinalIgnoreCase)) { var u = Regex.Match(l, @"^(\d{10}):\d+(?:\.\d+)?:\d+"); if (u.Success && long.TryParse(u.Groups[1].Value, out var epoch) && epoch >= 946684800 && epoch < 4102444800) t = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime; }
            var d2 = Regex.Match(l, @"^\s*(\d{2})-(\d{2})(?:\s+\d{2}:\d{2}:\d{2}|-\d{2}\s+)");
            // Month and day are checked against year 2000, a leap year, so 02-29 is accepted. The
            // year is never filled in.
            string? partial = null; if (t is null && d2.Success && DateTime.TryParseExact("2000-" + d2.Groups[1].Value + "-" + d2.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) partial = d2.Groups[1].Value + "-" + d2.Groups[2].Value + " (year not recorded)";
            // Numbers are 1-based and follow file order, including empty lines.
            list.Add(new(list.Count + 1, l, t, partial));
        }
        Lines = list;
    }
    /// <summary>
    /// Null, empty or the literal All dates returns every line unfiltered.
    /// </summary>
    public IReadOnlyList<LogLine> Select(string? date) => string.IsNullOrEmpty(date) || date == "All dates" ? Lines : GroupByDate(date);
    IReadOnlyList<LogLine> GroupByDate(string date)
    {
        // Each dated line sets the current date, and undated lines inherit it. With lines dated A,
        // undated, then B, selecting A returns the first two. Lines before the first dated line
        // are never selected.
        var last = (string?)null;
        var list = new List<LogLine>();
        foreach (var l in Lines)
        {
            if (l.DateKey is not null) last = l.DateKey;
            if (last == date) list.Add(l);
        }
        return list;
    }
    public string Header(bool mask, string? date)
        => $"BraroRia — {Kind} miner log\nSource: {Source}\nModel: {Model}\nFirmware: {Firmware}\nMiner: {(mask ? "[hidden]" : Ip)}\nRead at: {FetchedAt:O}\nMiner timestamps: kept as reported, without timezone conversion. Some formats omit the timezone/year; a missing year is never inferred.\nDate filter: {date ?? "All dates"}\nOriginal UTF-8 log SHA-256 (before filtering/masking): {SourceHash}\nAccount masking: {(mask ? "on" : "off")}. Review before sharing; masking cannot guarantee removal of every personal detail.\n\n";

    public string Export(bool mask, string? date = null) => Header(mask, date) + Protect(string.Join("\n", Select(date).Select(l => l.Text)), mask);
    public string Preview(bool mask, string? date = null)
    {
        var selected = Select(date);
        // Keeps at most the last 2000 selected lines. If their joined text exceeds 180000
        // characters, only the final 180000 are kept. For 3000 selected lines, limited is true and
        // the notice is added.
        var tail = selected.TakeLast(2000).ToArray();
        var t = string.Join("\n", tail.Select(l => l.Text));
        var limited = tail.Length < selected.Count || t.Length > 180000;
        if (t.Length > 180000) t = t[^180000..];
        return Header(mask, date)+(limited ? "PREVIEW: most recent portion in file order. Save/share the log to include ALL selected entries. Diagnosis uses the full selected log.\n\n" : "") + Protect(t, mask);
    }

    public static string Protect(string text, bool mask)
    {
        if (!mask) return text;
        const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // URLs are replaced first, so credentials embedded in them vanish along with the whole
        // address.
        text = Regex.Replace(text, @"\b(?:stratum\+(?:tcp|ssl)|https?)://[^\s""'<>]+", "[pool/URL hidden]", O);
        text = Regex.Replace(text, @"(?i)([""']?(?:password|passwd|pwd|token|api[_-]?key|secret|worker|user(?:name)?|wallet|account)[""']?\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^\s,;}]+)", "$1[hidden]");
        // Masks the values after command-line options such as -u, -p or --password, whether
        // separated by spaces or an equals sign.
        text = Regex.Replace(text, @"(?<!\S)(-(?:u|p|O)|--(?:user|pass|userpass|user-pass|password|url))(\s+|=)(?:""[^""]*""|'[^']*'|[^\s]+)", "$1$2[hidden]", O);
        text = Regex.Replace(text, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[IP hidden]");
        text = Regex.Replace(text, @"\b(?:[0-9A-F]{2}:){5}[0-9A-F]{2}\b", "[MAC hidden]", O);
                // Any run of 30 or more letters, digits or colons is treated as an identifier,
                // which catches long wallet-like strings.
                text = Regex.Replace(text, @"\b[A-Za-z0-9:]{30,}\b", "[identifier hidden]");
        return Regex.Replace(text, @"(?i)(authorized\s+as\s+)[^\s""']+", "$1[hidden]");
    }
}
