/*
 * Guards restart, factory reset and pool changes on Antminer and IceRiver units behind identity
 * checks keyed on a valid hardware address. Restart and factory reset dispatch to the brand
 * client, and reset also needs a typed phrase that names the count. Pool recovery captures the
 * full pool list with unmasked passwords, keeps a first saved profile per MAC in the store, and
 * later compares current assignments to it, marking miners whose pools drifted as ready to
 * restore. Restores re-verify identity before reading and again right before submitting, through a
 * wrapping transport.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Concurrent;
using BraroRia.Miners.Antminer;
using BraroRia.Core;
using BraroRia.Miners.IceRiver;

namespace BraroRia.Miners;

/// <summary>
/// Maintenance workflows for supported miners: restart, factory reset guarded
/// by a typed count-specific phrase, and pool backup and restore.
/// </summary>
public sealed class MinerMaintenanceService : IDisposable
{
    readonly AntminerConfigurationClient antminer;
    readonly IceRiverApi ice;

    public MinerMaintenanceService(
        Func<string, string, System.Net.NetworkCredential?> credentials,
        Func<HttpMessageHandler>? handlerFactory = null)
    {
        // Both clients draw credentials from the same callback, told apart by the brand key passed
        // first.
        antminer = new AntminerConfigurationClient(
            ip => credentials("Antminer", ip), handlerFactory);
        ice = new IceRiverApi(handlerFactory?.Invoke())
        {
            Credentials = ip => credentials("IceRiver", ip)
        };
    }

    public static bool SupportsRestart(Miner miner) =>
        miner.IsAsic && miner.DeviceType is "Antminer" or "IceRiver";

    static bool HasMac(Miner miner)
    {
        // Six hex pairs joined by colon or dash, each separator checked on its own, anchored at
        // both ends so trailing text fails.
        if (!Regex.IsMatch(miner.Mac, "\\A(?:[0-9a-fA-F]{2}[:-]){5}[0-9a-fA-F]{2}\\z"))
            return false;
        // Normalized before the placeholder check, so aa-bb-cc-dd-ee-ff becomes AA:BB:CC:DD:EE:FF;
        // the all-zero and all-FF addresses count as no MAC.
        var n = miner.Mac.Replace('-', ':').ToUpperInvariant();
        return n is not ("00:00:00:00:00:00" or "FF:FF:FF:FF:FF:FF");
    }

    public static bool SupportsFactoryReset(Miner miner) =>
        miner.IsAsic && miner.DeviceType is "IceRiver" or "Antminer" && HasMac(miner);

    public static string FactoryResetPhrase(int count)
    {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // For a count of 12 the phrase is RESET 12; invariant formatting keeps it independent of
        // the user's culture.
        return "RESET " + count.ToString(CultureInfo.InvariantCulture);
    }

    public Task RestartAsync(Miner miner, CancellationToken token)
    {
        if (!SupportsRestart(miner))
            throw new NotSupportedException(
                "Restart currently supports Antminer and IceRiver only.");
        token.ThrowIfCancellationRequested();
        // IceRiver receives the MAC only when it is well formed; otherwise null is passed.
        return miner.DeviceType == "IceRiver"
            ? ice.RebootAsync(miner.Ip, token, HasMac(miner) ? miner.Mac : null)
            : antminer.RebootAsync(miner.Ip, token);
    }

    public Task<IceRiverResetResult> FactoryResetAsync(
        Miner miner, int count, string confirmation, CancellationToken token = default)
    {
        if (!SupportsFactoryReset(miner))
            throw new NotSupportedException(
                "Factory reset is unavailable for this miner or its hardware address is missing. Re-scan before continuing.");
        // Only surrounding whitespace is forgiven; the comparison is case-sensitive, so reset 3
        // does not match RESET 3.
        if (confirmation.Trim() != FactoryResetPhrase(count))
            throw new InvalidOperationException(
                "Factory reset confirmation does not match the selected miner count.");
        token.ThrowIfCancellationRequested();
        return miner.DeviceType == "Antminer"
            ? antminer.FactoryResetAsync(miner.Ip, miner.Mac, token)
            : ice.FactoryResetAsync(miner.Ip, token, miner.Mac);
    }

    public async Task<RecoveryBatchResult> CheckRecoveryBatchAsync(
        IEnumerable<Miner> miners, PoolRecoveryStore store,
        IProgress<RecoveryBatchProgress>? progress, CancellationToken token)
    {
        // Grouping normalizes separators and ignores case, so aa-bb-cc-dd-ee-ff and
        // AA:BB:CC:DD:EE:FF fall into one group and only its first miner is checked.
        var groups = miners.Where(m => SupportsFactoryReset(m) && !store.IsAutomaticPaused(m.Mac))
            .GroupBy(m => m.Mac.Replace('-', ':'), StringComparer.OrdinalIgnoreCase).ToList();
        var eligible = groups.Select(g => g.First()).ToList();
        var candidates = new ConcurrentBag<PoolRecoveryCandidate>();
        int done = 0, ready = 0, failed = 0;
        var gate = new object();
        progress?.Report(new RecoveryBatchProgress(0, eligible.Count, 0, 0, 0));
        var checks = Parallel.ForEachAsync(eligible,
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token },
            async (miner, ct) =>
            {
                // backed decides ready versus failed: a miner left with no saved profile after the
                // check, such as one whose pools were all blank, counts as failed without any
                // record being written.
                bool backed = false;
                try
                {
                    // Each miner gets at most 15 seconds.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The per-miner timeout is not the caller's token, so its expiry is caught
                    // below as CheckFailed rather than rethrown.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    var backup = await CheckRecoveryAfterScanAsync(
                        miner, store, timeout.Token).ConfigureAwait(false);
                    if (backup is not null)
                    {
                        candidates.Add(new PoolRecoveryCandidate(miner, backup));
                        backed = true;
                        store.Record(miner.Mac, SavedProfileState.ReadyToRestore, "Current pools differ from the saved profile", miner.Ip);
                    }
                    else
                    {
                        try { store.Load(miner.Mac); backed = true; store.Record(miner.Mac, SavedProfileState.Online, "Current pools match the saved profile", miner.Ip); }
                        catch (FileNotFoundException) { }
                    }
                }
                // Caller cancellation propagates instead of counting as a per-miner failure.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (InvalidDataException ex) when (ex.Message.StartsWith("Recovery brand")) { store.Record(miner.Mac, SavedProfileState.Mismatch, ex.Message, miner.Ip); }
                catch (Exception ex) { store.Record(miner.Mac, SavedProfileState.CheckFailed, ex.Message, miner.Ip); }
                // Counters and the progress report share one lock so each report shows a
                // consistent snapshot.
                lock (gate)
                {
                    done++;
                    if (backed) ready++; else failed++;
                    progress?.Report(new RecoveryBatchProgress(
                        done, eligible.Count, ready, failed, candidates.Count));
                }
            });
        // A MAC that several miners report is recorded last, so Ambiguous stands over what the
        // check of its first miner recorded, also when the check is cancelled.
        try { await checks.ConfigureAwait(false); }
        finally { foreach (var g in groups.Where(g => g.Count() > 1)) store.Record(g.Key, SavedProfileState.Ambiguous, "Several miners report this MAC: " + string.Join(", ", g.Select(m => m.Ip))); }
        // Candidates finish in any order, so they are sorted by IpSortKey for a stable result.
        return new RecoveryBatchResult(
            candidates.OrderBy(c => c.Miner.IpSortKey).ToList(),
            eligible.Count, ready, failed);
    }

    public async Task<PoolRecoveryBackup?> CheckRecoveryAfterScanAsync(
        Miner miner, PoolRecoveryStore store, CancellationToken token)
    {
        // Paused or unsupported miners are skipped before any network call.
        if (!SupportsFactoryReset(miner) || store.IsAutomaticPaused(miner.Mac)) return null;
        PoolRecoveryBackup? previous = null;
        try { previous = store.Load(miner.Mac); }
        catch (FileNotFoundException) { }
        // Capturing throws if pools are incomplete or masked, so no comparison or first save
        // happens on partial data.
        var current = await CapturePoolsAsync(miner, token).ConfigureAwait(false);
        if (previous is not null)
        {
            // The batch check recognises this case by the message prefix Recovery brand and
            // records Mismatch; rewording the message turns Mismatch into CheckFailed.
            if (previous.Brand != current.Brand)
                throw new InvalidDataException("Recovery brand does not match this miner.");
            // Returns the saved profile only when assignments differ, which the batch treats as
            // ready to restore.
            return PoolRecoveryStore.SameAssignments(previous.Configuration, current.Configuration)
                ? null : previous;
        }
        // A first profile is offered for saving only if at least one pool has both a non-blank url
        // and a non-blank user.
        if (current.Configuration["pools"]!.AsArray().Any(p =>
            !string.IsNullOrWhiteSpace(p?["url"]?.ToString()) &&
            !string.IsNullOrWhiteSpace(p?["user"]?.ToString())))
            store.TrySaveInitial(current);
        return null;
    }

    public Task VerifyIdentityAsync(Miner miner, CancellationToken token)
    {
        if (!SupportsFactoryReset(miner))
            throw new InvalidOperationException(
                "A supported miner with a known hardware address is required.");
        // Antminer identity is verified against the MAC directly; IceRiver passes the MAC to its
        // authentication call.
        return miner.DeviceType == "Antminer"
            ? antminer.VerifyIdentityAsync(miner.Ip, miner.Mac, token)
            : ice.AuthenticateAsync(miner.Ip, token, miner.Mac);
    }

    /// <summary>
    /// A fresh IceRiver configuration client wraps the shared API on each call, while the Antminer
    /// client is reused.
    /// </summary>
    IPoolConfigurationTransport PoolTransport(Miner miner) =>
        miner.DeviceType == "Antminer"
            ? antminer : new IceRiverConfigurationClient(ice);

    public async Task<PoolRecoveryBackup> CapturePoolsAsync(
        Miner miner, CancellationToken token = default)
    {
        // Verify the miner's identity before reading pool credentials.
        await VerifyIdentityAsync(miner, token).ConfigureAwait(false);
        var applied = (await PoolTransport(miner).ReadAsync(miner.Ip, token).ConfigureAwait(false))
            ["pools"] as JsonArray;
        // Requires exactly MinerPoolSlots entries, each an object with url, user and pass present,
        // and a pass that is not only three or more asterisks: **** is rejected, while ** or an
        // empty pass is accepted.
        if (applied is null || applied.Count != PoolRecoveryBackup.MinerPoolSlots || applied.Any(p =>
            p is not JsonObject || p["url"] is null || p["user"] is null ||
            p["pass"] is null || Regex.IsMatch(p["pass"]!.ToString(), "^\\*{3,}$")))
            throw new InvalidDataException(
                "Complete pool credentials are unavailable. Factory reset was not sent.");
        // The pools are deep-cloned so the backup shares no nodes with the document that was read;
        // the capture time is recorded in UTC.
        return new PoolRecoveryBackup(miner.Mac, miner.DeviceType, miner.Model,
            miner.Ip, DateTimeOffset.UtcNow, new JsonObject { ["pools"] = applied.DeepClone() });
    }

    public async Task<PoolWriteResult> RestorePoolsAsync(
        Miner miner, PoolRecoveryBackup backup, CancellationToken token = default)
    {
        // The MAC match ignores separator style and case, the brand must equal DeviceType exactly,
        // and nothing is read or sent on a mismatch.
        if (!backup.Mac.Replace('-', ':').Equals(
                miner.Mac.Replace('-', ':'), StringComparison.OrdinalIgnoreCase) ||
            backup.Brand != miner.DeviceType)
            throw new InvalidOperationException(
                "Saved settings belong to a different miner. No settings were sent.");
        await VerifyIdentityAsync(miner, token).ConfigureAwait(false);
        var identity = new IdentityGuard(this, miner, PoolTransport(miner));
        var original = await identity.ReadAsync(miner.Ip, token).ConfigureAwait(false);
        // Only pools is replaced; every other key read from the miner is kept as it was.
        var desired = (JsonObject)original.DeepClone();
        desired["pools"] = backup.Configuration["pools"]!.DeepClone();
        // Applying through the guard makes the service's submit step re-verify identity just
        // before sending.
        return await new PoolConfigurationService(identity).ApplyAsync(
            new PoolChangePlan { Ip = miner.Ip, Slot = 0,
                Original = original, Desired = desired }, token).ConfigureAwait(false);
    }

    /// <summary>Pool transport that re-verifies the same miner immediately
    /// before submitting pool settings.</summary>
    sealed class IdentityGuard : IPoolConfigurationTransport
    {
        private readonly MinerMaintenanceService owner;
        private readonly Miner miner;
        private readonly IPoolConfigurationTransport inner;
        public IdentityGuard(MinerMaintenanceService owner, Miner miner,
            IPoolConfigurationTransport inner)
        { this.owner = owner; this.miner = miner; this.inner = inner; }
        public void ValidatePlan(string ip, JsonObject desired) => inner.ValidatePlan(ip, desired);
        public Task<JsonObject> ReadAsync(string ip, CancellationToken token) => inner.ReadAsync(ip, token);
        /// <summary>
        /// Any failure other than caller cancellation becomes PoolSubmissionNotSentException
        /// carrying only the message; on caller cancellation the original exception propagates.
        /// </summary>
        public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
        {
            // A failed re-check happens before anything is sent.
            try { await owner.VerifyIdentityAsync(miner, token).ConfigureAwait(false); }
            catch (Exception ex) when (!token.IsCancellationRequested) { throw new PoolSubmissionNotSentException(ex.Message); }
            await inner.SubmitPoolsAsync(ip, pools, token).ConfigureAwait(false);
        }
    }

    public void Dispose() => ice.Dispose();
}
