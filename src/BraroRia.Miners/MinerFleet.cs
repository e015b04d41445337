/*
 * Routes miner discovery, detail reading and refresh to per-brand adapters, chosen by the device
 * type a miner was identified as. Discovery runs all brand identifiers as one race, preceded by a
 * direct IceRiver controller check when retrying. The fast scan wires presence checking, this
 * discovery, enrichment and result routing into the scan pipeline, and records the running scan so
 * callers can wait for it to settle. Credential and trace callbacks are forwarded into the
 * adapters that use them.
 */
using BraroRia.Miners.Antminer;
using BraroRia.Miners.Avalon;
using BraroRia.Miners.Goldshell;
using BraroRia.Miners.IBeLink;
using BraroRia.Miners.IPollo;
using BraroRia.Miners.IceRiver;
using BraroRia.Miners.NerdQaxe;
using BraroRia.Miners.WhatsMiner;
using BraroRia.Core;
using BraroRia.Networking;

namespace BraroRia.Miners;

/// <summary>Coordinates all supported miner protocols.</summary>
public sealed class MinerFleet : IDisposable
{
    readonly AntminerTcpAdapter cgminer = new();
    readonly AvalonAdapter avalon = new();
    readonly NerdQaxeAdapter nerd = new();
    readonly GoldshellAdapter goldshell = new();
    readonly IceRiverAdapter iceRiver = new(null);
    readonly WhatsMinerAdapter whatsMiner = new(null);
    readonly IPolloAdapter ipollo = new(null);
    readonly IBeLinkAdapter ibelink = new(null);

    /// <summary>
    /// Write-only: each credential callback is stored on its adapter, so it applies to later calls
    /// and replaces any earlier one.
    /// </summary>
    public Func<string, System.Net.NetworkCredential?>? Credentials
    {
        set => cgminer.Credentials = value;
    }
    public Func<string, System.Net.NetworkCredential?>? GoldshellCredentials
    {
        set => goldshell.Api.Credentials = value;
    }
    public Func<string, System.Net.NetworkCredential?>? IceRiverCredentials
    {
        set => iceRiver.Api.Credentials = value;
    }
    public Func<string, System.Net.NetworkCredential?>? WhatsMinerCredentials
    {
        set => whatsMiner.Api.Credentials = value;
    }
    public Func<string, System.Net.NetworkCredential?>? IPolloCredentials
    {
        set => ipollo.Api.Credentials = value;
    }
    public Func<string, System.Net.NetworkCredential?>? IBeLinkCredentials
    {
        set => ibelink.Api.Credentials = value;
    }

    System.Action<string, string, string, string?>? discoveryTrace;
    /// <summary>Receives per-protocol discovery results (ip, protocol, state, detail).</summary>
    public Action<string, string, string, string?>? DiscoveryTrace
    {
        get => discoveryTrace;
        // The AntminerTcpAdapter also reports its own probe steps through the same callback, so it
        // must be updated together with the field.
        set { discoveryTrace = value; cgminer.ProbeTrace = value; }
    }

    /// <summary>
    /// Run every candidate identifier together and return the first identified
    /// miner. When retrying, the IceRiver controller is checked first.
    /// </summary>
    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, bool retry, CancellationToken token)
    {
        if (retry)
        {
            var controller = await iceRiver
                .DiscoverControllerAsync(ip, timeoutMs, token).ConfigureAwait(false);
            if (controller is not null)
            {
                // A throwing trace callback must not lose a controller that was already found.
                try { DiscoveryTrace?.Invoke(ip, "IceRiver controller", "Found", controller.Model); }
                catch { }
                return controller;
            }
        }

        // Listing order only labels the probes; all seven start together and the first to identify
        // a miner wins. Each protocol, state and detail report is prefixed with the address before
        // reaching DiscoveryTrace.
        return await DiscoveryRace.RunAsync(
            [
                new("Antminer/Avalon", ct => cgminer.DiscoverAsync(ip, timeoutMs, retry, ct)),
                new("NerdQaxe", ct => nerd.DiscoverAsync(ip, timeoutMs, ct)),
                new("Goldshell", ct => goldshell.DiscoverAsync(ip, timeoutMs, ct)),
                new("IceRiver", ct => iceRiver.DiscoverAsync(ip, timeoutMs, ct)),
                new("WhatsMiner", ct => whatsMiner.DiscoverAsync(ip, timeoutMs, ct)),
                new("iPollo", ct => ipollo.DiscoverAsync(ip, timeoutMs, ct)),
                new("iBeLink", ct => ibelink.DiscoverAsync(ip, timeoutMs, ct))
            ],
            token,
            (protocol, state, detail) =>
                DiscoveryTrace?.Invoke(ip, protocol, state, detail)).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatch by DeviceType: NerdQaxe needs no enrichment, and any type not listed, Antminer
    /// included, falls to the AntminerTcpAdapter.
    /// </summary>
    public Task EnrichAsync(Miner m, CancellationToken token) => m.DeviceType switch
    {
        "iBeLink" => ibelink.EnrichAsync(m, token),
        "iPollo" => ipollo.EnrichAsync(m, token),
        "WhatsMiner" => whatsMiner.EnrichAsync(m, token),
        "IceRiver" => iceRiver.EnrichAsync(m, token),
        "Goldshell" => goldshell.EnrichAsync(m, token),
        "Avalon" => avalon.EnrichAsync(m, token),
        "NerdQaxe" => Task.CompletedTask,
        _ => cgminer.EnrichAsync(m, token)
    };

    public Task RefreshAsync(Miner m, CancellationToken token) => m.DeviceType switch
    {
        "iBeLink" => ibelink.RefreshAsync(m, token),
        "iPollo" => ipollo.RefreshAsync(m, token),
        "WhatsMiner" => whatsMiner.RefreshAsync(m, token),
        "IceRiver" => iceRiver.RefreshAsync(m, token),
        "Goldshell" => goldshell.RefreshAsync(m, token),
        "Avalon" => avalon.RefreshAsync(m, token),
        "NerdQaxe" => nerd.RefreshAsync(m, token),
        _ => cgminer.RefreshAsync(m, token)
    };

    /// <summary>
    /// Bounds a single refresh: the linked source cancels at timeoutMs or when the caller cancels,
    /// whichever comes first, so 5000 gives the adapter five seconds.
    /// </summary>
    public async Task RefreshAsync(Miner m, int timeoutMs, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeoutMs);
        await RefreshAsync(m, deadline.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the most recent fast scan is tracked; starting another replaces it.
    /// </summary>
    Task running = Task.CompletedTask;

    /// <summary>
    /// Returns once the last fast discovery has ended, however it ended.
    /// </summary>
    public async Task WaitForIdleAsync(CancellationToken token)
    {
        // Faults and cancellation of the scan itself are swallowed; only cancellation of the
        // caller's token propagates.
        try { await running.WaitAsync(token).ConfigureAwait(false); }
        catch (Exception) when (!token.IsCancellationRequested) { }
    }

    /// <summary>
    /// The scan pipeline over this fleet: a presence check on ports 80, 4028 and 443, then the
    /// protocol race, then the details. Each miner goes to discovered once identified (as does
    /// every responding device when allDevices is set), and to miner once its details are read.
    /// </summary>
    public Task<ScanResult> DiscoverFastAsync(IReadOnlyList<string> addresses, int detailsTimeoutMs, bool allDevices, int maximumParallelism,
        IProgress<ScanProgress>? progress, IEnumerable<string>? preferredAddresses, CancellationToken cancellationToken,
        IProgress<MinerScanPhase>? phaseProgress, Func<Miner, CancellationToken, Task> miner, Func<Miner, CancellationToken, Task> discovered)
    {
        var presence = new DeviceDiscovery([80, 4028, 443]);
        // Keyed by IP: the first routing of an ASIC adds its address and goes to discovered, and
        // any later routing for that address goes to miner. Non-ASIC devices always go to
        // discovered.
        var identified = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        var scan = MinerScanPipeline.RunAsync(addresses, presence.DiscoverAsync, async (ip, timeout, retry, ct) => (await DiscoverAsync(ip, timeout, retry, ct).ConfigureAwait(false))!,
            EnrichAsync, (m, ct) => m.IsAsic && !identified.TryAdd(m.Ip, true) ? miner(m, ct) : discovered(m, ct),
            progress!, cancellationToken, allDevices, maximumParallelism, preferredAddresses, detailsTimeoutMs, phaseProgress);
        // Stored before returning so WaitForIdleAsync observes this scan even if the caller never
        // awaits it.
        running = scan;
        return scan;
    }

    public void Dispose()
    {
        goldshell.Dispose();
        iceRiver.Dispose();
        whatsMiner.Dispose();
        ipollo.Dispose();
        ibelink.Dispose();
    }
}
