/*
 * Trims a worker-name prefix and may append a dot before numbering.
 */
namespace BraroRia.Core;

public static class WorkerNumbering
{
    public static string Prefix(string value, bool numbered, bool addDot)
    {
        var trimmed = value.Trim();
        // With both flags set, "rig" becomes "rig."; "rig-" or an empty value stays as trimmed.
        if (!numbered || !addDot || trimmed.Length == 0 || trimmed.EndsWith('.') || trimmed.EndsWith('-') || trimmed.EndsWith('_'))
            return trimmed;
        return trimmed + ".";
    }
}
