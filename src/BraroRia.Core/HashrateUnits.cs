/*
 * Turns the unit spellings found in miner output into a normalized prefix plus "H/s" or "Sol/s",
 * and scales values against TH/s. Normalize is the gate for Factor, ToCanonical and Format: an
 * unrecognized unit yields an empty string, NaN or "—". Plain H/s and Sol/s share one scale.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BraroRia.Core;

/// <summary>Units accepted by miner APIs and displayed by BraroRia.</summary>
public static class HashrateUnits
{
    /// <summary>
    /// Accepts forms such as "GH/s", "mhps", "ksol/s" or "TH". The whole trimmed string must match.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"\A(?<prefix>[kKmMgGtTpPeE]?)(?<quantity>sols?|solutions?|h|hash(?:es)?)(?:\s*/\s*s|ps)?\z",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches a number and unit at the end of a reading, so "95.2 TH/s" yields "TH/s". Only "h" or
    /// "sol(s)", with an optional "/s", count as units here.
    /// </summary>
    private static readonly Regex Reading = new(
        @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)\s*(?<unit>[kKmMgGtTpPeE]?(?:sols?|h)(?:/s)?)\s*\z",
        RegexOptions.IgnoreCase);

    /// <summary>Returns an official display unit, or an empty string when unknown.</summary>
    public static string Normalize(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
            return "";
        Match match = Pattern.Match(unit.Trim());
        if (!match.Success)
            return "";
        string prefix = match.Groups["prefix"].Value.ToUpperInvariant();
        // Kilo stays lowercase, and every other prefix is uppercased, so "mh/s" becomes "MH/s"
        // (mega).
        if (prefix == "K")
            prefix = "k";
        string quantity = match.Groups["quantity"].Value.StartsWith("s", StringComparison.OrdinalIgnoreCase)
            ? "Sol/s"
            : "H/s";
        return prefix + quantity;
    }

    /// <summary>Factor from the normalized unit to canonical TH/s.</summary>
    public static double Factor(string unit)
    {
        string normalized = Normalize(unit);
        if (normalized.Length == 0)
            return double.NaN;
        // This gives TH/s per one unit. For example, 1 GH/s is 1e-3 TH/s, and an empty prefix
        // (H/s, Sol/s) is 1e-12.
        return normalized[0] switch
        {
            'k' => 1e-9,
            'M' => 1e-6,
            'G' => 1e-3,
            'T' => 1,
            'P' => 1e3,
            'E' => 1e6,
            _ => 1e-12
        };
    }

    /// <summary>Converts a visible value to the canonical TH/s column.</summary>
    public static double ToCanonical(double value, string unit)
    {
        string normalized = Normalize(unit);
        if (normalized.Length == 0)
            return double.NaN;
        // This equals value times Factor. For example, 95000 GH/s gives 95 TH/s.
        return normalized[0] switch
        {
            'k' => value / 1e9,
            'M' => value / 1e6,
            'G' => value / 1e3,
            'T' => value,
            'P' => value * 1e3,
            'E' => value * 1e6,
            _ => value / 1e12
        };
    }

    /// <summary>Infers a unit from a firmware display string, falling back to TH/s.</summary>
    public static string FromReading(string text, string fallback = "TH/s") =>
        Reading.Match(text.Trim()) is { Success: true } match ? Normalize(match.Groups["unit"].Value) : fallback;

    public static string Format(double value, string unit)
    {
        string normalized = Normalize(unit);
        double factor = Factor(normalized);
        if (!double.IsFinite(value) || value < 0 || !double.IsFinite(factor))
            return "—";
        // The input is taken as TH/s and shown in the target unit. For example, 0.095 with "gh/s"
        // gives 95, shown as "95.00 GH/s".
        double shown = value / factor;
        if (!double.IsFinite(shown))
            return "—";
        // Values between 0 and 0.01 keep up to nine decimals so they don't round to "0.00". For
        // example, 0.0042 shows as "0.0042".
        return shown.ToString(shown > 0 && shown < .01 ? "0.#########" : "0.00", CultureInfo.CurrentCulture)
            + " " + normalized;
    }
}
