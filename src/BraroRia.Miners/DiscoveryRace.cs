/*
 * Runs several miner identifiers against one address at once and returns the first non-null
 * result. Each probe is wrapped so it never throws: its outcome is reported through an optional
 * trace callback and turned into a miner or null. A linked token lets the race stop the remaining
 * probes once a winner appears, and the race waits for all of them to finish before returning.
 */
using BraroRia.Core;

namespace BraroRia.Miners;

/// <summary>Active identification candidate: a named protocol and a cancellable identifier.</summary>
public sealed record DiscoveryProbe(
    string Protocol,
    Func<CancellationToken, Task<Miner?>> Run);

/// <summary>Runs identifiers together; the first identified miner wins and the rest stop.</summary>
public static class DiscoveryRace
{
    public static async Task<Miner?> RunAsync(
        IReadOnlyList<DiscoveryProbe> probes,
        CancellationToken token,
        Action<string, string, string?>? trace = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task<Miner?> Observed(DiscoveryProbe probe)
        {
            try
            {
                // A timeout or other cancellation raised by the probe itself while stop is not
                // requested falls to the general handler and is traced as Error.
                var found = await probe.Run(stop.Token).ConfigureAwait(false);
                Trace(probe.Protocol, found is null ? "NoMatch" : "Found", found?.Model);
                return found;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                Trace(probe.Protocol, "Cancelled", null);
                return null;
            }
            catch (Exception ex)
            {
                Trace(probe.Protocol, "Error", ex.GetType().Name);
                return null;
            }
        }

        // ToList starts every probe at once; an empty list skips the loop and yields null.
        var pending = probes.Select(Observed).ToList();
        Miner? winner = null;
        try
        {
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                winner = await done.ConfigureAwait(false);
                if (winner is not null) break;
            }
        }
        finally
        {
            // Wait until every remaining probe has exited before another
            // enrichment/monitor touches the same IP.
            stop.Cancel();
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
        // Caller cancellation wins over a found miner: the result is discarded and the exception
        // surfaces only after all probes have exited.
        token.ThrowIfCancellationRequested();
        return winner;

        void Trace(string name, string state, string? detail)
        {
            try { trace?.Invoke(name, state, detail); }
            catch { /* diagnostics never perturb discovery */ }
        }
    }
}
