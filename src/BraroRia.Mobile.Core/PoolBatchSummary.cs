/*
 * Builds the text summary for a batch of pool-settings writes by grouping results into verified,
 * submitted-but-unverified and not-applied lists. It also flags miners that produced no result.
 * ReportBurstFilter separately suppresses repeat reports from the same brand and IP.
 */
using BraroRia.Miners.Antminer;
namespace BraroRia.Mobile.Core;
public static class PoolBatchSummary
{
    public static string Describe(IReadOnlyList<PoolWriteResult> results, int total)
    {
        // A verified result counts here whether or not Submitted is set, so the three groups never
        // overlap.
        var verified = results.Where(r => r.Verified).ToList();
        var uncertain = results.Where(r => r.Submitted && !r.Verified).ToList();
        var notApplied = results.Where(r => !r.Submitted && !r.Verified).ToList();
        var lines = new List<string> { $"{verified.Count} of {total} miners verified matching the reviewed settings." };
        Add("Verified", verified);
        Add("Submitted, not verified — check dashboard before retrying", uncertain);
        Add("Not applied", notApplied);
        // Fewer results than total means some miners were never reached, e.g. 10 total with 7
        // results reports 3 not processed.
        if (results.Count < total)
            lines.Add($"{total - results.Count} miners were not processed. Check their dashboards before retrying if the operation was interrupted.");
        lines.Add("See the results list for each miner’s IP and details.");
        return string.Join("\n\n", lines);
        void Add(string label, List<PoolWriteResult> rows)
        {
            if (rows.Count > 0)
                lines.Add(label + ": " + string.Join(", ", rows.Take(12).Select(r => r.Ip)) + (rows.Count > 12 ? $" (+{rows.Count - 12} more; see results)" : ""));
        }
    }
}
/// <summary>
/// Accepts a report only if more than 6 seconds have passed since the previous one with the same
/// brand and IP.
/// </summary>
public sealed class ReportBurstFilter
{
    private readonly Dictionary<string, DateTimeOffset> last = new();
    private readonly object gate = new();
    public bool Accept(string brand, string ip, string? mac, DateTimeOffset now)
    {
        var key = brand + "|" + ip;
        // The lock keeps the lookup and the update atomic when callers run on several threads.
        lock (gate)
        {
            var accept = !last.TryGetValue(key, out var previous) || now - previous > TimeSpan.FromSeconds(6);
            // The time is stored even for rejected reports, so reports that keep arriving under 6
            // seconds apart stay rejected.
            last[key] = now;
            return accept;
        }
    }
}
