namespace BraroRia.AppServices;

/// <summary>
/// Notes bundled with the program for the installed version, shown when the feed has none.
/// </summary>
public static class ReleaseHighlights
{
    private static readonly Dictionary<string, string> Notes = new()
    {
        ["1.2.1"] = "Network scan of IP ranges for Antminer, Avalon, Goldshell, iBeLink, iPollo, IceRiver, NerdQaxe and WhatsMiner miners; live monitoring; pool and worker editing with read-back; pool recovery profiles; restart and factory reset; miner log reading and offline diagnosis; IP Finder."
    };

    /// <summary>
    /// The same notes serve every platform; an unknown version gives null.
    /// </summary>
    public static string? For(string platform, string version) => Notes.GetValueOrDefault(version);
}
