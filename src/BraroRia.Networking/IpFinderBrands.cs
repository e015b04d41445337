/*
 * Holds the brand choices offered for IP finding with Auto listed first, a matcher that lets Auto
 * accept any brand, and per-brand instructions for getting a miner to reveal its IP.
 */
namespace BraroRia.Networking;

public static class IpFinderBrands
{
    public const string Auto = "Auto — all supported miners";
    public static IReadOnlyList<string> Names { get; } = Array.AsReadOnly(new[]
    {
        Auto,
        "Antminer",
        "WhatsMiner",
        "Avalon",
        "NerdQaxe",
        "Goldshell",
        "IceRiver",
        "iPollo",
        "iBeLink"
    });

    /// <summary>
    /// Brand comparison here ignores case, but Instructions matches exact spelling, so the same
    /// brand name with different casing gets the generic text.
    /// </summary>
    public static bool Matches(string selected, string brand) =>
        selected == Auto || string.Equals(selected, brand, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Auto and any name not listed fall through to the generic instructions.
    /// </summary>
    public static string Instructions(string selected) => selected switch
    {
        "Antminer" => "Start IP Finder, then briefly press IP Report on the miner. Use IP Report, not Reset.",
        "WhatsMiner" => "Start IP Finder, then briefly press IPFOUND on the miner. Use IPFOUND, not Reset.",
        "IceRiver" or "iBeLink" or "Goldshell" => "Start IP Finder, then briefly press the miner's IP button. Use IP, not Reset.",
        "iPollo" => "Manual IP + MAC lookup is available. Physical IP-button reporting is being verified; use network scan to discover an unknown IP meanwhile.",
        "Avalon" => "Use network scan to discover an unknown IP, or enter a known IP below for IP + MAC lookup. The tested Avalon 15XP has no physical IP button.",
        "NerdQaxe" => "Use network scan to discover an unknown IP, or enter a known IP below. Physical IP-button reporting is not verified for this brand.",
        _ => "Choose a miner brand, start IP Finder, then press its supported IP button. Keep the computer/phone and miners on the same network."
    };
}
