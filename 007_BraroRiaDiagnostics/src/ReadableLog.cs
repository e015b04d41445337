using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

/// <summary>
/// The readable form of a log: terminal colour codes and control characters removed, runs of
/// spaces folded, and each line that reports a problem marked with its severity in words.
/// </summary>
public static class ReadableLog
{
    public static string Render(string text) => string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(Line));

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
