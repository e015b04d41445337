using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

/// <summary>
/// The readable form of a log: terminal colour codes and control characters removed, runs of
/// spaces folded, and each line that reports a problem marked with its severity in words. The
/// header that Preview and Export put above the log, up to its blank line, stays as it is.
/// </summary>
public static class ReadableLog
{
    public static string Render(string text)
    {
        var header = text.StartsWith("BraroRia — ") ? text.IndexOf("\n\n") + 2 : 0;
        return text[..header] + string.Join("\n", text[header..].Replace("\r\n", "\n").Split('\n').Select(Line));
    }

    private static string Line(string line)
    {
        line = Regex.Replace(line, @"\x1B\[[0-9;]*[A-Za-z]", "");
        line = Regex.Replace(line, @"[\x00-\x08\x0B-\x1F\x7F]", "");
        line = Regex.Replace(line, @"[ \t]+", " ").Trim();
        var severity = Regex.IsMatch(line, @"\b(?:fatal|critical|panic)\b", RegexOptions.IgnoreCase) ? "Serious problem: "
            : Regex.IsMatch(line, @"\b(?:error|err|fail(?:ed|ure)?)\b|ERROR_", RegexOptions.IgnoreCase) ? "Problem: "
            : Regex.IsMatch(line, @"\b(?:warn(?:ing)?)\b", RegexOptions.IgnoreCase) ? "Warning: " : "";
        return severity + line;
    }
}
