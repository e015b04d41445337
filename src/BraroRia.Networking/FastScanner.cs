/*
 * Scans a list of addresses in escalating passes through a caller-supplied probe, reporting each
 * hit to a found callback and reporting progress along the way. Pass 1 probes everything quickly.
 * Addresses that stay unanswered move on to slower retry passes, then to extra passes for
 * preferred addresses, then, if a responsiveness check is given, to long probes of hosts it says
 * are up, and finally to one more sweep on small lists. ProbeRound is the shared step: it runs one
 * bounded parallel pass, updates the shared check and find counters, and returns the still-silent
 * addresses.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BraroRia.Core;

namespace BraroRia.Networking;
/// <summary>
/// The two-argument form fills the found count, pass details and elapsed time with zeros and leaves
/// the current IP empty.
/// </summary>
public sealed record ScanProgress(int Checked,int Total,int Found,int Pass,int PassDone,int PassTotal,string CurrentIp,TimeSpan Elapsed){public ScanProgress(int Checked,int Total):this(Checked,Total,0,0,0,0,"",TimeSpan.Zero){}}
public sealed record ScanResult(int Checked,int Found,TimeSpan Elapsed){public int Total{get;init;}}
public sealed class FastScanner
{
    /// <summary>
    /// Two-pass scan: broad fast probes first; only unanswered hosts are re-probed
    /// conservatively. This increases asset coverage without paying the long timeout
    /// for every empty address on large subnets.
    /// </summary>
    public async Task<ScanResult> RunAsync(
        IReadOnlyList<string> addresses,
        Func<string,int,bool,CancellationToken,Task<Miner?>> probe,
        Func<Miner,CancellationToken,Task> found,
        IProgress<ScanProgress>? progress,
        CancellationToken token,
        int concurrency = 128,
        int fastTimeoutMs = 650,
        int retryTimeoutMs = 1600,
        int retryPasses = 1,
        Func<string,CancellationToken,Task<bool>>? responsive = null,
        IReadOnlySet<string>? preferredAddresses = null,
        int? retryConcurrency = null,
        int preferredRetryPasses = 0)
    {
        // Every out-of-range setting is reported under the concurrency parameter name. A null
        // retryConcurrency passes this check and selects the default recovery parallelism below.
        if (concurrency is < 1 or > 256 || fastTimeoutMs is < 100 or > 10000 || retryTimeoutMs is < 100 or > 30000 || retryPasses is < 0 or > 3 || preferredRetryPasses is < 0 or > 3 || retryConcurrency is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(concurrency));
        var watch = Stopwatch.StartNew(); int checkedCount = 0, foundCount = 0;
        async Task<IReadOnlyList<string>> ProbeRound(IReadOnlyList<string> targets, int pass, int parallel, int timeout)
        {
            int complete = 0;
            var unanswered = new ConcurrentBag<string>();
            await Parallel.ForEachAsync(
                targets,
                new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = token },
                async (ip,ct) =>
                {
                    Miner? miner = null;
                    // Pass numbers from 2 upward tell the probe it is a retry. A throwing probe is
                    // treated as no answer unless the scan is being cancelled.
                    try { miner = await probe(ip,timeout, pass >= 2, ct).ConfigureAwait(false); } catch (Exception) when (!ct.IsCancellationRequested) { }
                    // Only the first pass counts checks, so each address adds one to Checked
                    // however many later passes revisit it.
                    if (pass == 1) Interlocked.Increment(ref checkedCount);
                    if (miner is not null) { Interlocked.Increment(ref foundCount); await found(miner,ct).ConfigureAwait(false); }
                    else unanswered.Add(ip);
                    int done=Interlocked.Increment(ref complete);
                    // Progress is throttled to every eighth completion, the round's last
                    // completion, and every find.
                    if (done % 8 == 0 || done == targets.Count || miner is not null) progress?.Report(new ScanProgress(Volatile.Read(ref checkedCount),addresses.Count,Volatile.Read(ref foundCount),pass,done,targets.Count,ip,watch.Elapsed));
                }).ConfigureAwait(false);
            // Leftovers are ordered with preferred addresses first, then by IpRange.Parse in
            // descending order, which sets the order in which later rounds receive them.
            return unanswered.OrderBy(ip => preferredAddresses?.Contains(ip) == true ? 0 : 1)
                .ThenByDescending(IpRange.Parse).ToList();
        }
        // Lists of 512 or fewer addresses are capped at 32 parallel probes. With concurrency 128,
        // 254 addresses run 32 at a time, while 1024 run 128 at a time.
        int hostParallelism = addresses.Count <= 512 ? Math.Min(32, concurrency) : concurrency;
        var pending = await ProbeRound(addresses,1,hostParallelism,fastTimeoutMs).ConfigureAwait(false);
        // Retries default to half the first-pass parallelism and never exceed it. For example, 32
        // becomes 16, and an explicit retryConcurrency of 64 is still cut to 32.
        int recoveryParallelism = Math.Min(hostParallelism, retryConcurrency ?? Math.Max(1, hostParallelism / 2));
        for (int retry=0; retry<retryPasses && pending.Count>0; retry++)
            pending = await ProbeRound(pending,retry+2,recoveryParallelism,retryTimeoutMs).ConfigureAwait(false);
        for (int retry=0; retry<preferredRetryPasses && pending.Count>0; retry++)
        {
            // Only preferred addresses that are still pending get these extra passes. The loop
            // stops once none remain.
            string[] preferred = pending.Where(ip => preferredAddresses?.Contains(ip) == true).ToArray();
            if (preferred.Length == 0) break;
            var answered = await ProbeRound(preferred,retryPasses+2+retry,recoveryParallelism,retryTimeoutMs).ConfigureAwait(false);
            var attempted = preferred.ToHashSet(StringComparer.Ordinal);
            // Attempted preferred addresses are replaced by the ones among them that stayed
            // silent, so pending still holds every unanswered address.
            pending = pending.Where(ip => !attempted.Contains(ip)).Concat(answered).ToList();
        }
        if (responsive is not null && pending.Count > 0)
            for (int retry=0; retry<2 && pending.Count>0; retry++)
            {
                // The second responsiveness round first waits 600 ms.
                if (retry>0) await Task.Delay(600,token).ConfigureAwait(false);
                var candidates = new ConcurrentBag<string>();
                await Parallel.ForEachAsync(pending,new ParallelOptions{MaxDegreeOfParallelism=Math.Min(16,concurrency),CancellationToken=token},async(ip,ct)=>
                {
                    // A failing check counts as not responsive.
                    try{ if(await responsive(ip,ct).ConfigureAwait(false)) candidates.Add(ip); }catch(Exception) when(!ct.IsCancellationRequested){}
                }).ConfigureAwait(false);
                var active=candidates.ToHashSet(StringComparer.Ordinal);
                var quiet=pending.Where(ip=>!active.Contains(ip)).ToList();
                // Hosts that are responsive but still unanswered get a long probe, up to 32 in
                // parallel. The timeout is at least 4000 ms in the first round and 6000 ms in the
                // second, or retryTimeoutMs if that is larger.
                var answered=active.Count==0?Array.Empty<string>():await ProbeRound(active.OrderBy(IpRange.Parse).ToList(),retryPasses+2+retry,Math.Min(32,concurrency),Math.Max(retry==0?4000:6000,retryTimeoutMs)).ConfigureAwait(false);
                pending=quiet.Concat(answered).ToList();
            }
        // Lists of 512 or fewer get one final sweep of everything still silent, up to 16 in
        // parallel and at least 2500 ms per probe.
        if (responsive is not null && pending.Count > 0 && addresses.Count <= 512)
            pending=await ProbeRound(pending,retryPasses+4,Math.Min(16,concurrency),Math.Max(2500,retryTimeoutMs)).ConfigureAwait(false);
        // Found counts hits across all passes, and Total is the input size.
        return new ScanResult(checkedCount, foundCount, watch.Elapsed) { Total = addresses.Count };
    }
}
