using System.Net;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Mobile.Core;
using BraroRia.StandIn;

namespace BraroRia.Tests;

/// <summary>The stand-in miners on loopback, started once for the tests that need sockets.</summary>
public sealed class StandInMiners : IAsyncLifetime
{
    public List<Rig> Rigs { get; } = StandIn.StandIn.Assign(Enumerable.Range(11, 8).Select(i => "127.0.0." + i));
    /// <summary>
    /// Joins the addresses with "; ", a separator ScanPlan.Parse accepts.
    /// </summary>
    public string Range => string.Join("; ", Rigs.Select(r => r.Ip));
    /// <summary>
    /// Holds what StartAsync returns. It stays null if InitializeAsync never completed, so
    /// DisposeAsync checks for null first.
    /// </summary>
    IAsyncDisposable? running;
    public async Task InitializeAsync() => running = await StandIn.StandIn.StartAsync(Rigs);
    public async Task DisposeAsync() { if (running is not null) await running.DisposeAsync(); }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInMiners>;

[Collection("stand-in")]
public class SessionTests(StandInMiners standIn)
{
    /// <summary>
    /// Each call gets a new temporary folder for its archive, so ListScans counts only this
    /// session's scans.
    /// </summary>
    static MobileSession Session() => new() { ScanArchive = new PoolRecoveryStore(Directory.CreateTempSubdirectory().FullName) };

    [Fact]
    public async Task ScanningARangeEndsCompleteWithEveryMinerRead()
    {
        using var session = Session();
        await session.ScanAsync(standIn.Range);
        // Status is passed as the failure message, so a failed scan shows why.
        Assert.True(session.ScanCompleted, session.Status);
        Assert.False(session.Busy);
        // Sorting by IpSortKey lists the brands in rig address order, .11 through .18.
        Assert.Equal(["Antminer", "Avalon", "Goldshell", "IceRiver", "WhatsMiner", "NerdQaxe", "iBeLink", "iPollo"], session.Miners.OrderBy(m => m.IpSortKey).Select(m => m.DeviceType));
        Assert.All(session.Miners, m => Assert.True(double.IsFinite(m.Hashrate), m.Ip + " " + m.IdentityStatus));
        Assert.Equal(standIn.Rigs[0].Mac, session.Miners.Single(m => m.DeviceType == "Antminer").Mac);
        // One archived scan is expected per miner read, eight in all.
        Assert.Equal(8, session.ScanArchive.ListScans().Count);
    }

    [Fact]
    public async Task AStoppedScanIsNotComplete()
    {
        using var session = Session();
        var scan = session.ScanAsync("127.0.0.0/24");
        await Task.Delay(300);
        session.StopScan();
        await scan;
        // A stopped scan ends neither complete nor busy.
        Assert.False(session.ScanCompleted);
        Assert.False(session.Busy);
    }

    [Fact]
    public async Task MonitoringRefreshesAndFindsNewMiners()
    {
        using var session = Session();
        // Nothing plays a miner at 127.0.0.99, and the scan did not ask for all devices.
        await session.ScanAsync(standIn.Rigs[5].Ip + "; " + standIn.Rigs[6].Ip + "; 127.0.0.99");
        var nerd = session.Miners.Single(m => m.DeviceType == "NerdQaxe");
        var first = nerd.LastRead;
        var ibelink = session.Miners.Single(m => m.DeviceType == "iBeLink");
        // Removing iBeLink makes monitoring responsible for finding it again.
        session.Miners.Remove(ibelink);
        await session.StartMonitoringAsync(1);
        // Polls up to 100 times at 100 ms, about 10 seconds, until three conditions hold: the
        // NerdQaxe's LastRead has changed, iBeLink is back, and Status reports live monitoring.
        for (var i = 0; i < 100 && (nerd.LastRead == first || !session.Miners.Any(m => m.DeviceType == "iBeLink") || !session.Status.StartsWith("Live monitoring")); i++) await Task.Delay(100);
        await session.StopMonitoringAsync();
        Assert.NotEqual(first, nerd.LastRead);
        Assert.Contains(session.Miners, m => m.DeviceType == "iBeLink");
        // The address with nothing on it must not be added by monitoring either.
        Assert.DoesNotContain(session.Miners, m => m.Ip == "127.0.0.99");
        Assert.False(session.Monitoring);
    }

    [Fact]
    public async Task OneAddressIsIdentified()
    {
        using var session = Session();
        // The static IdentifyAsync is given the login that LoginFor picks for Goldshell at that
        // address.
        Assert.Equal("Goldshell", await MobileSession.IdentifyAsync(standIn.Rigs[2].Ip, session.LoginFor("Goldshell", standIn.Rigs[2].Ip)));
        var miner = await session.IdentifyMinerAsync(standIn.Rigs[5].Ip);
        Assert.Equal("NerdQAxe++", miner!.Model);
        // An address with nothing answering identifies as null, not as an unknown miner.
        Assert.Null(await session.IdentifyMinerAsync("127.0.0.99"));
    }

    [Fact]
    public void LoginsArePerBrandAndPerAddress()
    {
        using var session = Session();
        var mine = new NetworkCredential("root", "secret");
        session.LoginOverrides.Add(new("Antminer", "10.0.0.5", new("root", "old")));
        // A second override for the same brand and address is added after the first, and the later
        // one wins.
        session.LoginOverrides.Add(new("Antminer", "10.0.0.5", mine));
        Assert.Same(mine, session.LoginFor("Antminer", "10.0.0.5"));
        // Without a brand, the per-address override is still found.
        Assert.Same(mine, session.LoginFor(null, "10.0.0.5"));
        // No override exists for .6, so the brand-wide Antminer login applies, and its password is
        // "root".
        Assert.Equal("root", session.LoginFor("Antminer", "10.0.0.6")!.Password);
        // With no override and no known brand, there is no login at all.
        Assert.Null(session.LoginFor(null, "10.0.0.6"));
        Assert.Null(session.LoginFor("Unknown", "10.0.0.6"));
    }

    [Fact]
    public async Task PoolRoutesReviewAndApplyAcrossBrands()
    {
        using var session = Session();
        // Skips Rigs[0], the Antminer, and scans the other seven.
        await session.ScanAsync(string.Join(";", standIn.Rigs.Skip(1).Select(r => r.Ip)));
        // The stand-in is shared: the other tests find the pools as they were.
        var before = standIn.Rigs.Select(r => (r, r.Pools)).ToList();
        // restartNerd: true makes applying to the NerdQaxe restart it, which the Restarts check
        // counts.
        using var routes = new MobilePoolRoutes(session, session.Miners.ToList(), restartNerd: true);
        foreach (var miner in session.Miners)
        {
            // Slot 1 is the second pool, Pools[1] on each rig.
            var plan = await routes.Service.ReviewAsync(miner.Ip, new PoolChangeRequest { Slot = 1, Url = "stratum+tcp://backup.example:4444", Worker = "rig.9" }, default);
            var result = await routes.Service.ApplyAsync(plan, default);
            Assert.True(result.Verified, miner.DeviceType + ": " + result.Status);
        }
        Assert.All(standIn.Rigs.Skip(1), r => Assert.Equal(("stratum+tcp://backup.example:4444", "rig.9"), (r.Pools[1].Url, r.Pools[1].User)));
        Assert.Equal(1, standIn.Rigs[5].Restarts);
        foreach (var (rig, pools) in before) rig.Pools = pools;
        // A miner of unknown type is refused when the routes are built.
        Assert.Throws<ArgumentException>(() => new MobilePoolRoutes(session, [new Miner { Ip = "127.0.0.50", DeviceType = "Unknown" }]));
    }

    [Fact]
    public async Task AntminerRestartsAndResetsOverDigestLogin()
    {
        var rig = standIn.Rigs[0];
        using var session = Session();
        var miner = await session.IdentifyMinerAsync(rig.Ip);
        using var service = new MinerMaintenanceService((brand, ip) => session.LoginFor(brand, ip));
        // The backup is captured before the factory reset empties the pools, so RestorePoolsAsync
        // has something to put back.
        var backup = await service.CapturePoolsAsync(miner!);
        await service.RestartAsync(miner!, default);
        // The reset needs the typed phrase "RESET 1" to match the slot argument 1.
        await service.FactoryResetAsync(miner!, 1, "RESET 1");
        Assert.Equal("", rig.Pools[0].Url);
        var restored = await service.RestorePoolsAsync(miner!, backup);
        Assert.True(restored.Verified, restored.Status);
        // The restored URL must equal the first pool URL in the backup's JSON configuration.
        Assert.Equal(backup.Configuration["pools"]![0]!["url"]!.ToString(), rig.Pools[0].Url);
        var ice = await session.IdentifyMinerAsync(standIn.Rigs[3].Ip);
        var icePools = standIn.Rigs[3].Pools;
        await service.RestartAsync(ice!, default);
        await service.FactoryResetAsync(ice!, 1, "RESET 1");
        // After a restart and a reset, the IceRiver's pools are empty and its restart count is 2.
        Assert.Equal(("", 2), (standIn.Rigs[3].Pools[0].Url, standIn.Rigs[3].Restarts));
        // Puts the IceRiver's pools back for the other tests sharing the rigs.
        standIn.Rigs[3].Pools = icePools;
        // A wrong per-address login overrides the brand default, so the next restart is refused
        // with UnauthorizedAccessException.
        session.LoginOverrides.Add(new("Antminer", rig.Ip, new("root", "wrong")));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.RestartAsync(miner!, default));
        // Its pages refuse the login, yet its readings still come over the control port.
        var unread = await session.IdentifyMinerAsync(rig.Ip);
        Assert.Equal(("Update Antminer credentials in Settings", true), (unread!.IdentityStatus, double.IsFinite(unread.Hashrate)));
    }
}
