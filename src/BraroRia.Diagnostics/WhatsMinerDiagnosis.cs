/*
 * Turns one snapshot day's lines into LogFinding entries by running a fixed sequence of
 * case-insensitive regex rules. Each rule claims the lines it matches, and records their numbers
 * in a shared set. A line claimed by an earlier rule is skipped by every later rule, so the call
 * order sets priority, with the catch-all "unknown" rule last. Lines that contain "kernel:" are
 * ignored by every rule except the one that opts in.
 */
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

internal static class WhatsMinerDiagnosis
{
    /// <summary>
    /// date is passed unchanged to snapshot.Select, which supplies the numbered lines that every
    /// rule reads.
    /// </summary>
    internal static IReadOnlyList<LogFinding> Analyze(MinerLogSnapshot snapshot, string date)
    {
        var lines = snapshot.Select(date);
        var result = new List<LogFinding>();
        // Holds the numbers of lines already claimed by a rule; it is shared by all Pattern calls.
        var covered = new HashSet<int>();

        void Pattern(
            string key,
            string pattern,
            string title,
            string explanation,
            string action,
            bool hardware = false,
            bool kernel = false)
        {
            // ToArray is needed here: a lazy query would be re-run after the loop below marks the
            // lines as covered, and would then match nothing.
            var matches = lines.Where(l =>
                !covered.Contains(l.Number) &&
                IsMatch(l.Text, pattern) &&
                (kernel || !IsMatch(l.Text, @"\bkernel:"))).ToArray();
            if (matches.Length == 0) return;
            foreach (var line in matches) covered.Add(line.Number);
            result.Add(new LogFinding(
                title,
                explanation,
                action,
                hardware,
                false,
                matches.Length,
                matches.TakeLast(5).ToArray(),
                key));
        }

        Pattern(
            "coolingload",
            "Fan percent too high",
            "Fans working at a high setting",
            "The firmware reported a high fan percentage and requested an environment-temperature check. This is not a fan-failure report.",
            "Check room temperature, intake/exhaust clearance and cooling conditions. Compare the latest fan speeds and temperatures in the dashboard before deciding on repairs.");
        // Matches, for example, "fan 2 speed too low" or "fan lost", but not a fan line that only
        // states a speed.
        Pattern(
            "fan",
            @"fan.*(?:speed.*(?:too low|failure|failed)|not detected|lost|failure|failed)",
            "Fan feedback needs checking",
            "An explicit fan problem is recorded. A fan, cable or controller may be involved; the entry does not confirm replacement is required.",
            "Check fan feedback in the dashboard. Keep mining stopped if fan protection remains active, and have a technician inspect the fan/cable with power isolated.",
            true);
        // Matches, for example, "overheat protection triggered" or "temperature over limit"; a
        // bare limit setting without such wording does not match.
        Pattern(
            "heat",
            @"(?:overheat|over.?temperature).*(?:shutdown|stop|protection triggered)|temperature.*(?:too high|over limit)|(?:stop|shutdown).*overheat",
            "Temperature protection reported",
            "An explicit temperature protection event is recorded. Configured temperature limits alone are not treated as active faults.",
            "Check the current dashboard and cooling conditions. Do not bypass temperature protection or repeatedly restart through it.",
            true);
        // "over.?voltage" accepts "overvoltage", "over-voltage" and "over voltage"; "PSU failure"
        // matches through the first alternative.
        Pattern(
            "power",
            @"(?:PSU|power supply).*(?:failure|failed|fault)|power.*(?:over.?voltage|under.?voltage|over.?current|protection triggered)",
            "Power protection or supply warning",
            "The mining service reported a power-related problem. Input supply, connections, load or PSU may be involved; replacement is not confirmed.",
            "Have the supply and external connections checked safely. A technician must investigate repeated protection; never open an energized PSU.",
            true);
        // Matches, for example, "slot 1 chip 5 lost", since a slot number followed later by "chip
        // ... lost" qualifies.
        Pattern(
            "board",
            @"(?:hashboard|hash board|slot\s*\d+).*(?:not found|missing|chip.*(?:failed|lost))",
            "Board or chip communication needs checking",
            "A board/chip detection problem is recorded. This rule does not convert a slot number to a physical board number or prove permanent board damage.",
            "Save the entries for a technician and compare the latest board table. Check connections only with power isolated.",
            true);
        // The hardware flag stays false because a pool failure is not treated as a device fault.
        Pattern(
            "pool",
            @"(?:pool|stratum).*(?:authentication failed|authorization failed|connect failed|connection failed)|unauthorized worker|All pools disabled",
            "Pool connection needs checking",
            "The log records a pool/account connection problem, which does not establish hardware damage. Saved miner-state entries can describe an earlier outage rather than the current connection.",
            "Check the current active pool, worker and Internet connection before treating an older outage as still active. Backup pools can fail while another pool mines.");
        Pattern(
            "web",
            @"\buhttpd(?:\[\d+\])?:.*(?:sed: write error|tail: short write|Broken pipe)",
            "Dashboard log response was interrupted",
            "The dashboard service reported an interrupted write. A closed or timed-out log-page request can cause this; it is not evidence of a failed mining component.",
            "Try reading the page again if needed and check the dashboard connection. Do not replace mining components based only on these web-service entries.");
        // This is the only rule with kernel set, and its pattern requires "kernel:"; word
        // boundaries keep "errors" from matching, while "probe failed" does match.
        Pattern(
            "boot",
            @"\bkernel:.*(?:\berror\b|\bfailed\b|\bfail\b)",
            "Controller startup warnings",
            "The system log includes controller/kernel startup warnings. Optional driver probing can report failures even when mining later starts. These entries alone do not identify a broken fan, PSU or hashboard.",
            "Compare with the latest dashboard and miner-state log. Send persistent warnings to a technician if mining or control remains abnormal.",
            false,
            true);
        // Runs last, so it only sees lines that no earlier rule claimed; examples of matches are
        // "Code <warn> [12]" and " E tag[3]:".
        Pattern(
            "unknown",
            @"Code\s*<(?:warn|error|fatal)>\s*\[\d+\]|\bERROR_[A-Z_]+\b|\sE\s+[A-Za-z0-9_-]+(?:\[\d+\])?:",
            "Other WhatsMiner warnings need review",
            "These firmware messages do not match a verified meaning in the current rules. Antminer numeric error-code meanings have not been applied.",
            "Give the exact entries and firmware version to support. No component replacement is inferred from an unknown code.");
        return result;
    }

    /// <summary>
    /// The 100 ms timeout makes a slow match throw RegexMatchTimeoutException instead of hanging
    /// the analysis.
    /// </summary>
    internal static bool IsMatch(string text, string pattern) =>
        Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
}
