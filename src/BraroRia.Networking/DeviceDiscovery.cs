/*
 * Decides whether one IP address is live by racing TCP connects to a set of ports, plus an
 * optional ping, under one shared deadline, and returns a provisional Miner record. When nothing
 * answers, DiscoverAsync falls back to a neighbor lookup and returns a candidate if a MAC is
 * known. FindAsync wraps it with the retry budget, then hands any result to EnrichAsync for a
 * reverse-DNS name before the callback sees it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BraroRia.Core;

namespace BraroRia.Networking;

public sealed class DeviceDiscovery
{
    private readonly IReadOnlyList<int> ports;
    private readonly Func<string, string?> neighbor;
    private readonly bool allowPing;
    /// <summary>
    /// The default ports are 80, 443, 554, 22 and 8080. Any supplied port outside 1–65535 throws
    /// before the instance can be used.
    /// </summary>
    public DeviceDiscovery(IReadOnlyList<int>? probePorts = null, bool allowPing = true, Func<string, string?>? neighborLookup = null)
    { this.allowPing = allowPing; neighbor = neighborLookup ?? LocalNeighborCache.Resolve; ports = probePorts ?? [80, 443, 554, 22, 8080]; if (ports.Any(p => p is < 1 or > 65535)) throw new ArgumentOutOfRangeException(nameof(probePorts)); }
    public async Task<Miner?> DiscoverAsync(string ip, int timeoutMs, bool retry, CancellationToken token)
    {
        // The budget is capped by mode. A 3000 ms request becomes 650 ms for a fast probe and 1200
        // ms for a retry, while a smaller request is kept as given.
        var watch = Stopwatch.StartNew(); int timeout = Math.Min(timeoutMs, retry ? 1200 : 650);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(timeout);
        async Task<bool> Ping() { try { using var ping = new Ping(); return (await ping.SendPingAsync(IPAddress.Parse(ip), TimeSpan.FromMilliseconds(timeout), cancellationToken: deadline.Token)).Status == IPStatus.Success; } catch when (!token.IsCancellationRequested) { return false; } }
        // A refused connection still proves that a host answered at that address, so it counts as
        // alive. Other failures count as silent, unless the caller itself cancelled, in which case
        // the exception propagates.
        async Task<bool> Tcp(int port) { try { using var s = new TcpClient(); await s.ConnectAsync(ip, port, deadline.Token); return true; } catch (SocketException x) when (x.SocketErrorCode == SocketError.ConnectionRefused && !token.IsCancellationRequested) { return true; } catch when (!token.IsCancellationRequested) { return false; } }
        var pending = ports.Select(Tcp).ToList(); if (allowPing) pending.Add(Ping());
        bool alive = false;
        // The first probe to return true wins and cancels the shared deadline, so the remaining
        // connects stop early. The finally block then awaits those stragglers and ignores their
        // cancellation.
        try { while (pending.Count > 0) { var completed = await Task.WhenAny(pending); pending.Remove(completed); if (await completed) { alive = true; deadline.Cancel(); break; } } }
        finally { deadline.Cancel(); try { await Task.WhenAll(pending); } catch (OperationCanceledException) { } }
        // Caller cancellation surfaces here as an exception rather than as a null result.
        token.ThrowIfCancellationRequested();
        // A failing neighbor lookup is treated as having no MAC.
        string? mac = null; try { mac = neighbor(ip); } catch { }
        // A silent host with a known MAC is still returned, marked as an unverified neighbor
        // candidate, instead of being dropped.
        if (!alive && mac is not null) return new Miner { Ip = ip, IsAsic = false, DeviceType = "Unidentified device", Model = "Identifying network neighbor…", Mac = mac, IdentityStatus = "Local neighbor cache candidate; current miner identity not yet verified", ResponseMs = watch.Elapsed.TotalMilliseconds, Status = "Neighbor observed — verifying", Algorithm = "—" };
        if (!alive) return null;
        return new Miner { Ip = ip, IsAsic = false, DeviceType = "Unidentified device", Model = "Identifying device…", Mac = mac ?? "—", IdentityStatus = "IP is responding; miner identity is not yet verified", ResponseMs = watch.Elapsed.TotalMilliseconds, Status = "IP found — identifying", Algorithm = "—" };
    }
    /// <summary>
    /// A presence check with the retry budget when timeoutMs is 0; a found device is enriched with
    /// its host name before found receives it.
    /// </summary>
    public async Task<Miner?> FindAsync(string ip, int timeoutMs, Action<Miner>? found, CancellationToken token)
    {
        // Zero or negative timeouts fall back to 1200 ms. DiscoverAsync's retry cap of 1200 ms
        // applies either way.
        var device = await DiscoverAsync(ip, timeoutMs > 0 ? timeoutMs : 1200, true, token).ConfigureAwait(false);
        if (device is not null) { await EnrichAsync(device, token).ConfigureAwait(false); found?.Invoke(device); }
        return device;
    }
    public static async Task EnrichAsync(Miner device, CancellationToken token)
    {
        // The reverse lookup is cut off after one second. A host name equal to the IP text is not
        // stored, and lookup failures are ignored unless the caller cancelled.
        try { var dns = await Dns.GetHostEntryAsync(device.Ip, token).WaitAsync(TimeSpan.FromSeconds(1), token); if (dns.HostName != device.Ip) device.Name = dns.HostName; } catch (Exception) when (!token.IsCancellationRequested) { }
        // Runs after both a successful and a failed lookup, but not when cancellation propagates.
        device.IdentityUpdated();
    }
}
