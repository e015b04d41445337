namespace BraroRia;

public static class WorkerNumbering
{
    public static string Prefix(string value, bool numbered, bool addDot)
    {
        string trimmed = value.Trim();
        // Adds a dot only when numbering. "rig" becomes "rig.", while "rig-" stays unchanged.
        return numbered && addDot && trimmed.Length > 0 && !trimmed.EndsWith('.') && !trimmed.EndsWith('-') && !trimmed.EndsWith('_') ? trimmed + "." : trimmed;
    }
}
