using System.Net;
using System.Net.Sockets;
using System.Text;
using BraroRia.Core;
using BraroRia.Networking;

namespace BraroRia.Tests;

[Collection("stand-in")]
public class NetworkingTests
{
    [Fact]
    public void ScanRangesAreParsed()
    {
        // Semicolons, commas, spaces and a spaced en dash all separate entries. The repeated .2
        // appears once, so "1 – 3", 9 and 2 give four addresses.
        Assert.Equal(["192.168.1.1", "192.168.1.2", "192.168.1.3", "192.168.1.9"], ScanPlan.Parse("192.168.1.1 – 3; 192.168.1.9,192.168.1.2"));
        // A /24 yields 256 addresses counted from the network address. The host part .77 is masked
        // off, so the first entry is 10.0.0.0.
        Assert.Equal(256, ScanPlan.Parse("10.0.0.77/24").Count);
        Assert.Equal("10.0.0.0", ScanPlan.Parse("10.0.0.77/24")[0]);
        // A /15 would span 131,072 addresses and is refused.
        Assert.Throws<ArgumentException>(() => ScanPlan.Parse("10.0.0.0/15"));
        // A range whose end (3) is below its start (9) is an error, not an empty list.
        Assert.Throws<ArgumentException>(() => ScanPlan.Parse("10.0.0.9-3"));
        Assert.Throws<ArgumentException>(() => ScanPlan.Parse("10.0.0.256"));
        // Expects a refusal for this pair of a /16 (65,536 addresses) and a /31 (2 addresses).
        Assert.Throws<ArgumentException>(() => ScanPlan.Parse("10.0.0.0/16 10.1.0.0/31"));
    }

    [Fact]
    public async Task ScanningARangeIdentifiesAndReadsItsMiners()
    {
        // Locked below because the publish callback may run on several of the four concurrent
        // workers at once.
        var published = new List<string>();
        var addresses = ScanPlan.Parse("10.0.0.1-20");
        // Only .5 and .7 answer the first callback. Details turn .5 into an Antminer S19 and leave
        // .7 with IsAsic false. The read sets Hashrate to 95.
        var result = await MinerScanPipeline.RunAsync(addresses,
            (ip, _, _, _) => Task.FromResult<Miner>(ip is "10.0.0.5" or "10.0.0.7" ? new() { Ip = ip, IsAsic = false } : null!),
            (ip, _, _, _) => Task.FromResult(ip == "10.0.0.5" ? new Miner { Ip = ip, Model = "Antminer S19" } : new Miner { Ip = ip, IsAsic = false }),
            (m, _) => { m.Hashrate = 95; return Task.CompletedTask; },
            (m, _) => { lock (published) published.Add($"{m.Ip} {m.Hashrate}"); return Task.CompletedTask; },
            null!, default, allDevices: false, concurrency: 4, detailsTimeoutMs: 1000);
        // All 20 addresses are checked, and 2 are found.
        Assert.Equal((20, 2, 20), (result.Checked, result.Found, result.Total));
        // Only .5 is published, twice: once before its read with a NaN hashrate, and again after
        // the read sets 95. The .7 device is not ASIC, and allDevices is false, so it never
        // appears.
        Assert.Equal(["10.0.0.5 NaN", "10.0.0.5 95"], published);
    }

    [Fact]
    public async Task AnAnsweringHostKeepsItsNeighbourMac()
    {
        // Nothing listens on port 1, so the refusal is the answer.
        var device = await new DeviceDiscovery([1], false, _ => "02:00:00:00:00:AA").DiscoverAsync("127.0.0.1", 650, false, default);
        // The third constructor argument maps an address to a MAC. The refused connection within
        // 650 ms counts as a live host, so that MAC is kept.
        Assert.Equal("02:00:00:00:00:AA", device!.Mac);
    }

    [Fact]
    public void IpReportsAreDecodedByPort()
    {
        // Antminer-port payloads are "ip,mac" text, and the MAC comes back upper-cased.
        var ant = IpReportListener.Parse(Encoding.ASCII.GetBytes("192.168.1.20,aa:bb:cc:dd:ee:ff"), "192.168.1.20", IpReportListener.AntminerPort);
        Assert.Equal(("192.168.1.20", "AA:BB:CC:DD:EE:FF", "Antminer"), (ant!.Ip, ant.Mac, ant.Brand));
        // The IceRiver payload is a zero-padded 40-byte field with the MAC at its start. Its
        // dashes become colons in the result.
        var field = new byte[40]; Encoding.ASCII.GetBytes("aa-bb-cc-dd-ee-01").CopyTo(field, 0);
        var ice = IpReportListener.Parse(field, "192.168.1.21", IpReportListener.IceRiverPort);
        Assert.Equal(("192.168.1.21", "AA:BB:CC:DD:EE:01", "IceRiver"), (ice!.Ip, ice.Mac, ice.Brand));
        // An IP with no MAC still yields a report, whose Mac is an em dash.
        Assert.Equal("—", IpReportListener.Parse(Encoding.ASCII.GetBytes("IP:192.168.1.22"), "x", IpReportListener.WhatsMinerPort)!.Mac);
        Assert.Null(IpReportListener.Parse(Encoding.ASCII.GetBytes("no address here"), "1.2.3.4", IpReportListener.AntminerPort));
        // All-zero buffers of 10 and 32 bytes on the Goldshell port give no report.
        Assert.Null(IpReportListener.Parse(new byte[10], "1.2.3.4", IpReportListener.GoldshellPort));
        Assert.Null(IpReportListener.Parse(new byte[32], "1.2.3.4", IpReportListener.GoldshellPort));
        // Dashes and colons between MAC octets both come back as colons.
        foreach (var text in new[] { "IP:10.99.3.12 MAC:02-00-00-00-00-0C", "IP:10.99.3.12 MAC:02:00:00:00:00:0C" })
            Assert.Equal("02:00:00:00:00:0C", IpReportListener.Parse(Encoding.ASCII.GetBytes(text), "x", IpReportListener.AntminerPort)!.Mac);
        // A port with no known brand gives null even for a well-formed field.
        Assert.Null(IpReportListener.Parse(field, "1.2.3.4", 9999));
    }

    [Fact]
    public async Task IpReportsArriveOverUdp()
    {
        // Caps the whole test at 10 seconds, so a lost datagram fails the test instead of hanging
        // it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var received = new TaskCompletionSource<IpReport>();
        var started = new TaskCompletionSource();
        // The third argument is called once listening begins. Awaiting it before sending keeps the
        // datagram from arriving at a port not yet bound.
        var listening = IpReportListener.ListenAllAsync(r => received.TrySetResult(r), stop.Token, (_, _) => started.TrySetResult(), [IpReportListener.IBeLinkPort]);
        await started.Task;
        using var udp = new UdpClient();
        // The iBeLink payload is a 32-byte zero-padded ASCII MAC with no IP in it.
        var mac = new byte[32]; Encoding.ASCII.GetBytes("AA:BB:CC:DD:EE:02").CopyTo(mac, 0);
        await udp.SendAsync(mac, new IPEndPoint(IPAddress.Loopback, IpReportListener.IBeLinkPort));
        var report = await received.Task.WaitAsync(stop.Token);
        // With no IP in the payload, Ip comes from the sender's address, 127.0.0.1.
        Assert.Equal(("127.0.0.1", "AA:BB:CC:DD:EE:02", "iBeLink"), (report.Ip, report.Mac, report.Brand));
        stop.Cancel();
        // Cancelling the token ends ListenAllAsync with an OperationCanceledException rather than
        // a normal return.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => listening);
    }
}
