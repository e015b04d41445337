/*
 * Runs three regex rules over the log lines chosen for a date and turns each rule that has matches
 * into one finding, in rule order. A shared set of claimed line numbers lets each line feed only
 * the first rule that matches it. Each finding records the match count, the last five matching
 * lines, the distinct channel labels seen, and whether a success line appears after the last
 * match.
 */
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

/// <summary>
/// Fixed rules that turn Goldshell log lines into findings. Channel labels such as "C1" are kept
/// as reported; they are not converted to physical board numbers.
/// </summary>
internal static class GoldshellDiagnosis
{
    internal static IReadOnlyList<LogFinding> Analyze(MinerLogSnapshot snapshot, string? date)
    {
        var lines = snapshot.Select(date);
        var result = new List<LogFinding>();
        // Each line counts toward at most one finding, so the order of the Pattern calls sets
        // priority.
        var covered = new HashSet<int>();

        void Pattern(string key, string pattern, string title, string explanation, string action, string? success = null)
        {
            var matches = lines.Where(l => !covered.Contains(l.Number) && WhatsMinerDiagnosis.IsMatch(l.Text, pattern)).ToArray();
            if (matches.Length == 0) return;
            foreach (var line in matches) covered.Add(line.Number);
            // The success search ignores claimed lines, so a success line already counted by an
            // earlier rule still sets this flag.
            var later = success is not null && lines.Any(l => l.Number > matches[^1].Number && WhatsMinerDiagnosis.IsMatch(l.Text, success));
            // Order() compares strings, not numbers, so channels C2 and C10 come out as C10, C2.
            var parts = matches.SelectMany(l => Regex.Matches(l.Text, @"\bC\d+\b").Select(m => m.Value)).Distinct().Order().ToArray();
            result.Add(new LogFinding(title, explanation, action, true, later, matches.Length, matches.TakeLast(5).ToArray(), key, parts));
        }

        // This rule runs first, so a line such as "init: set voltage failed", which also fits the
        // initialization rule, counts only here.
        Pattern(
            "powercontrol",
            @"(?:set|setting|adjust)\w*\s+(?:the\s+)?(?:voltage|volt|vol)\b.*(?:fail|error|timeout)|(?:voltage|power)\s+control.*(?:fail|error)",
            "Voltage setting failed",
            "The controller could not apply a voltage setting. The power supply, its connection or the control board may be involved; a failed PSU is not confirmed.",
            "Check that the miner is hashing now. If the entry repeats, have the power connection and supply checked by a technician.");
        Pattern(
            "initialization",
            @"init\w*\b.*(?:fail|error|timeout)",
            "Startup control or setup failed",
            "A control or setup step failed while the miner started. A later successful start can follow such an entry.",
            "Compare the current dashboard with these entries before deciding on a repair.",
            @"init\w*\b.*(?:ok|success|done|complete)|start(?:ed)? mining");
        // The first error digit must be 1–9: "HW: 0" does not match, but "HW: 3" and "HW: 10" do.
        Pattern(
            "hasherrors",
            @"\bHW(?:\s+errors?)?\s*[:=]\s*[1-9]|hardware errors?\b.*[1-9]|chip\w*\s+check.*(?:fail|error)|bad\s+(?:nonce|chip)",
            "Hardware-error or chip-check entries",
            "The miner counted hardware errors or failed chip checks. Heat, supply or a chip can cause this; a damaged board is not confirmed.",
            "Check current error counts and cooling. Give the entries to a technician if the count keeps rising.");
        return result;
    }
}
