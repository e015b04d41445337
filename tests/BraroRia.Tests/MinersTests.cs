/*
 * Covers miner adapters, pool configuration and maintenance across several miner families. Each
 * test scripts a miner's web API with Fake, often keeping mutable state in the closure so that a
 * PUT or a reset changes what later reads return. Pool changes go through
 * PoolConfigurationService, which first reviews a request into a plan and then applies it through
 * a configuration client for that family. Maintenance covers restart, factory reset, and saving
 * and restoring pool profiles tied to a MAC. Avalon and iPollo parsers are tested on fixed JSON.
 */
using System.Net;
using System.Text.Json.Nodes;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Miners.Avalon;
using BraroRia.Miners.Goldshell;
using BraroRia.Miners.IBeLink;
using BraroRia.Miners.IPollo;
using BraroRia.Miners.NerdQaxe;

namespace BraroRia.Tests;

public class MinersTests
{
    const string Ip = "10.0.0.5";

    [Fact]
    public async Task IBeLinkIsDiscoveredAndRead()
    {
        // Discovery sees the root page's title and API paths, and the other paths give login,
        // overview, pools, and an HTML status page whose values follow icon images.
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath switch
        {
            "/" => Fake.Reply("<title>iBeLinkApp</title> /api/auth /api/updatePools"),
            "/api/auth" => Fake.Reply("{\"success\":true,\"jwt\":\"token-1234567890\"}"),
            "/api/overview" => Fake.Reply("{\"success\":true,\"minerInfo\":{\"model\":\"BM-KS Max\",\"macAddress\":\"aa:bb:cc:00:11:22\",\"sn\":\"S1\",\"minerVersion\":\"2.1\",\"upTime\":\"1 day 2 hours\"}}"),
            "/api/getPools" => Fake.Reply("{\"success\":true,\"pools\":[{\"url\":\"stratum+tcp://a:1\",\"user\":\"w1\",\"pass\":\"x\"}]}"),
            "/status" => Fake.Reply("<div class=\"main-status-box\"><img src=\"/images/zicons/zicon-clock.png\"><div><h4>10.5 TH/s</h4></div><img src=\"/images/zicons/zicon-temperature.png\"><div><h4>61 / 64</h4></div></div>"),
            _ => Fake.Reply("", HttpStatusCode.NotFound)
        });
        // Credentials are supplied per address through a function.
        using var adapter = new IBeLinkAdapter(new IBeLinkApi(fake) { Credentials = _ => new("root", "root") });
        var miner = await adapter.DiscoverAsync(Ip, 1000, default);
        Assert.NotNull(miner);
        await adapter.EnrichAsync(miner!, default);
        // Expected: the model gains an iBeLink prefix, the MAC is uppercased, and the temperature
        // 64 comes from the pair "61 / 64". Uptime "1 day 2 hours" is 86400 + 7200 = 93600
        // seconds.
        Assert.Equal(("iBeLink BM-KS Max", "AA:BB:CC:00:11:22", 10.5, 64, "w1", 93600.0), (miner!.Model, miner.Mac, miner.Hashrate, miner.Temperature, miner.Worker, miner.UptimeSeconds));
    }

    /// <summary>A Goldshell whose pools live in a list that PUT replaces.</summary>
    static (Fake, Func<JsonArray>) Goldshell()
    {
        // Two slots: slot 0 holds an active pool and slot 1 is empty.
        var pools = JsonNode.Parse("[{\"url\":\"stratum+tcp://old:1\",\"user\":\"a.1\",\"pass\":\"x\",\"active\":true,\"legal\":true},{\"url\":\"\",\"user\":\"\",\"pass\":\"\",\"active\":false,\"legal\":true}]")!.AsArray();
        var fake = new Fake((r, body) =>
        {
            var path = r.RequestUri!.AbsolutePath;
            if (path == "/mcb/status") return Fake.Reply("{\"model\":\"Goldshell-KD6\",\"firmware\":\"2.2\",\"hardware\":\"h\"}");
            if (path == "/user/login") return Fake.Reply("{\"JWT Token\":\"jwt\"}");
            if (path == "/mcb/setting") return Fake.Reply("{\"name\":\"kd6\",\"algoname\":\"kadena\"}");
            // A PUT replaces the captured array, so later GETs return exactly what was written.
            if (path == "/mcb/pools" && r.Method == HttpMethod.Put) { pools = JsonNode.Parse(body)!.AsArray(); return Fake.Reply(""); }
            if (path == "/mcb/pools") return Fake.Reply(pools.ToJsonString());
            return Fake.Reply("", HttpStatusCode.NotFound);
        });
        // The getter reads the captured variable, so it returns the array after the latest PUT.
        return (fake, () => pools);
    }

    [Fact]
    public async Task PoolChangeIsReviewedAppliedAndReadBack()
    {
        var (fake, pools) = Goldshell();
        using var api = new GoldshellApi(fake) { Credentials = _ => new("admin", "123456789") };
        var service = new PoolConfigurationService(new GoldshellConfigurationClient(api));
        // Slot 1 is empty on the device, so the plan's old URL is empty.
        var plan = await service.ReviewAsync(Ip, new PoolChangeRequest { Slot = 1, Url = "stratum+tcp://new:3333", Worker = "b.2" }, default);
        Assert.Equal(("", "stratum+tcp://new:3333"), (plan.OldUrl, plan.NewUrl));
        var result = await service.ApplyAsync(plan, default);
        // Status is shown as the assertion message if verification fails.
        Assert.True(result.Verified, result.Status);
        // The worker went into slot 1, and slot 0 stayed active.
        Assert.Equal("b.2", pools()[1]!["user"]!.ToString());
        Assert.Equal("true", pools()[0]!["active"]!.ToString());
    }

    [Fact]
    public async Task PoolChangeIsNotSentWhenTheMinerChangedSinceReview()
    {
        var (fake, pools) = Goldshell();
        using var api = new GoldshellApi(fake) { Credentials = _ => new("admin", "123456789") };
        var client = new GoldshellConfigurationClient(api);
        var service = new PoolConfigurationService(client);
        // The review takes a snapshot of the device's pools, so changing slot 0's user on the
        // device afterwards makes the plan stale.
        var plan = await service.ReviewAsync(Ip, new PoolChangeRequest { Slot = 0, Worker = "b.2" }, default);
        // Another review of other values moves the client's snapshot, so the submit itself refuses.
        pools()[0]!["user"] = "someone.else";
        // Apply reports the stale plan as not submitted.
        var stale = await service.ApplyAsync(plan, default);
        Assert.False(stale.Submitted);
        // A fresh read resets the client's snapshot. Changing the password after that makes the
        // direct submit throw PoolSubmissionNotSentException.
        await client.ReadAsync(Ip, default);
        pools()[0]!["pass"] = "changed";
        await Assert.ThrowsAsync<PoolSubmissionNotSentException>(() => client.SubmitPoolsAsync(Ip, (JsonArray)plan.Desired["pools"]!, default));
        // Neither refusal sent a PUT.
        Assert.DoesNotContain(fake.Requests, r => r.StartsWith("PUT"));
    }

    [Theory]
    [InlineData(null, "Choose at least one field")]
    [InlineData("http://pool:1", "stratum")]
    [InlineData("stratum+tcp://user@pool:1", "stratum")]
    public void PoolChangeRequestsAreValidated(string? url, string message)
    {
        // A request with no URL and no worker has nothing to change. An http URL, or a stratum URL
        // with user info, is refused with a message mentioning stratum.
        var e = Assert.Throws<ArgumentException>(() => new PoolChangeRequest { Slot = 0, Url = url }.Validate());
        Assert.Contains(message, e.Message);
        // Slot 3 and a worker name containing a space are refused too.
        Assert.Throws<ArgumentException>(() => new PoolChangeRequest { Slot = 3, Worker = "w" }.Validate());
        Assert.Throws<ArgumentException>(() => new PoolChangeRequest { Slot = 0, Worker = "a b" }.Validate());
    }

    [Fact]
    public void MaskedPasswordsRefuseAPlan()
    {
        // A password shown as asterisks refuses the plan, and so does asking for slot 1 of this
        // one-pool list.
        var original = JsonNode.Parse("{\"pools\":[{\"url\":\"u\",\"user\":\"w\",\"pass\":\"****\"}]}")!.AsObject();
        Assert.Throws<ArgumentException>(() => PoolConfigurationService.CreatePlan(Ip, original, new PoolChangeRequest { Slot = 0, Worker = "x" }));
        Assert.Throws<ArgumentException>(() => PoolConfigurationService.CreatePlan(Ip, original, new PoolChangeRequest { Slot = 1, Worker = "x" }));
    }

    /// <summary>An Antminer's CGI pages, with a reset that empties its pools.</summary>
    static Fake Antminer(List<string> actions)
    {
        // Three slots with only the first filled. The reset handler empties this string, so later
        // reads show no pools.
        var pools = "[{\"url\":\"stratum+tcp://p:1\",\"user\":\"w.1\",\"pass\":\"x\"},{\"url\":\"\",\"user\":\"\",\"pass\":\"\"},{\"url\":\"\",\"user\":\"\",\"pass\":\"\"}]";
        return new Fake((r, _) =>
        {
            var page = r.RequestUri!.AbsolutePath;
            if (page.EndsWith("get_system_info.cgi")) return Fake.Reply("{\"minertype\":\"Antminer S19\",\"macaddr\":\"AA:BB:CC:00:11:22\"}");
            if (page.EndsWith("get_miner_conf.cgi")) return Fake.Reply("{\"pools\":" + pools + ",\"bitmain-fan-ctrl\":false}");
            // Reboot and reset calls are logged to actions, so tests can check their order or that
            // none happened.
            if (page.EndsWith("reboot.cgi")) { actions.Add("reboot"); return Fake.Reply("ok"); }
            if (page.EndsWith("reset_conf.cgi")) { actions.Add("reset"); pools = "[]"; return Fake.Reply("{\"stats\":\"success\",\"code\":\"M000\"}"); }
            return Fake.Reply("", HttpStatusCode.NotFound);
        });
    }

    /// <summary>
    /// The row's MAC uses dashes and lowercase while the device reports colons and uppercase, and
    /// the tests expect both forms to match the same miner.
    /// </summary>
    static Miner AntminerRow => new() { Ip = Ip, DeviceType = "Antminer", Mac = "aa-bb-cc-00-11-22" };

    [Fact]
    public async Task AntminerRestartsAndFactoryResets()
    {
        var actions = new List<string>();
        var fake = Antminer(actions);
        using var service = new MinerMaintenanceService((_, _) => new NetworkCredential("root", "root"), () => fake);
        await service.RestartAsync(AntminerRow, default);
        // The typed confirmation must be RESET followed by the number passed, here 1, and the
        // surrounding spaces in " RESET 1 " are accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FactoryResetAsync(AntminerRow, 1, "RESET 2"));
        var reset = await service.FactoryResetAsync(AntminerRow, 1, " RESET 1 ");
        // The restart and the reset both reached the device, in that order.
        Assert.Equal(["reboot", "reset"], actions);
        // A row without a MAC cannot be factory reset, and a Goldshell row has no restart here.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.FactoryResetAsync(new Miner { Ip = Ip, DeviceType = "Antminer" }, 1, "RESET 1"));
        await Assert.ThrowsAsync<NotSupportedException>(() => service.RestartAsync(new Miner { Ip = Ip, DeviceType = "Goldshell" }, default));
    }

    [Fact]
    public async Task FactoryResetIsRefusedForAnotherMinerAtTheAddress()
    {
        var actions = new List<string>();
        var fake = Antminer(actions);
        using var service = new MinerMaintenanceService((_, _) => new NetworkCredential("root", "root"), () => fake);
        var other = new Miner { Ip = Ip, DeviceType = "Antminer", Mac = "AA:BB:CC:00:11:99" };
        // The device's MAC differs from the row's, so the reset is refused before any action.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FactoryResetAsync(other, 1, "RESET 1"));
        Assert.Empty(actions);
    }

    [Fact]
    public async Task RecoveryProfileIsCapturedSavedAndRestored()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var fake = Antminer([]);
        using var service = new MinerMaintenanceService((_, _) => new NetworkCredential("root", "root"), () => fake);
        // The pool profile is captured from the device's configuration page.
        var backup = await service.CapturePoolsAsync(AntminerRow);
        var store = new PoolRecoveryStore(dir);
        store.Save(backup);
        // The file name takes the hex digits whatever separators the MAC was written with.
        var loaded = store.Load("aabb.cc00.1122");
        Assert.Equal("w.1", loaded.Configuration["pools"]![0]!["user"]!.ToString());
        // The saved .amtprofile file does not contain the worker name as plain text.
        Assert.DoesNotContain("w.1", File.ReadAllText(Directory.GetFiles(dir, "*.amtprofile").Single()));
        var restored = await service.RestorePoolsAsync(AntminerRow, loaded);
        // Restoring onto a device that already matches writes nothing.
        Assert.Equal("Already matches — no write needed", restored.Status);
        // A scan or monitoring pass keeps the state the recovery check set; a restore replaces it.
        store.Record(AntminerRow.Mac, SavedProfileState.ReadyToRestore, "Current pools differ from the saved profile", Ip);
        // SaveScan leaves the ReadyToRestore state in place, while Record replaces it.
        store.SaveScan(AntminerRow);
        Assert.Equal(SavedProfileState.ReadyToRestore, store.ListProfiles().Single().State);
        store.Record(AntminerRow.Mac, SavedProfileState.Online, "Saved pools restored", Ip);
        Assert.Equal(SavedProfileState.Online, store.ListProfiles().Single().State);
        // Restoring onto a device whose MAC differs from the profile's is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestorePoolsAsync(new Miner { Ip = Ip, DeviceType = "Antminer", Mac = "AA:BB:CC:00:11:99" }, loaded));
    }

    [Fact]
    public void AvalonReadsItsRealtimeHashrate()
    {
        // Avalon packs its readings into bracketed fields inside one string.
        var stats = "{\"STATS\":[{\"ID\":\"AVA10\",\"MM ID0\":\"Ver[15XP-100-2401] Core[A3197S] SYSTEMSTATU[Work: In Work] GHSspd[215000.5] GHSavg[214000] TMax[71] Fan1[3000] Elapsed[120]\"}]}";
        var miner = AvalonAdapter.Parse(Ip, stats);
        // GHSspd 215000.5 ÷ 1000 = 215.0005 for Hashrate, and GHSavg 214000 ÷ 1000 = 214 for
        // AverageHashrate. "Work: In Work" maps to Mining.
        Assert.Equal(215.0005, miner.Hashrate, 6);
        Assert.Equal(214, miner.AverageHashrate, 6);
        Assert.Equal("Mining", miner.Status);
    }

    [Fact]
    public async Task NerdQaxeWritesOnlyChangedFieldsThenRestarts()
    {
        var sent = new List<string>();
        // Every request is logged with its method, path and body, and every one gets the same
        // system JSON back.
        var fake = new Fake((r, body) =>
        {
            sent.Add(r.Method + " " + r.RequestUri!.AbsolutePath + " " + body);
            return Fake.Reply("{\"deviceModel\":\"NerdQAxe++\",\"stratumURL\":\"pool.a\",\"stratumPort\":3333,\"stratumUser\":\"w.1\",\"fallbackStratumURL\":\"\",\"fallbackStratumPort\":0,\"fallbackStratumUser\":\"\"}");
        });
        using var client = new NerdQaxeConfigurationClient(fake) { RestartAfterSave = true };
        var read = await client.ReadAsync(Ip, default);
        // The separate host and port fields are combined into one stratum URL for slot 0.
        Assert.Equal("stratum+tcp://pool.a:3333", read["pools"]![0]!["url"]!.ToString());
        var pools = (JsonArray)read["pools"]!.DeepClone();
        pools[1]!["url"] = "stratum+tcp://pool.b:4444";
        // Only slot 1's URL changed, so the PATCH carries just the fallback host and port, split
        // back out of the URL.
        await client.SubmitPoolsAsync(Ip, pools, default);
        Assert.Contains("PATCH /api/system {\"fallbackStratumURL\":\"pool.b\",\"fallbackStratumPort\":4444}", sent);
        // With RestartAfterSave set, the last request is the restart POST with an empty body.
        Assert.Equal("POST /api/system/restart ", sent[^1]);
    }

    [Fact]
    public void IPolloReadingsComeFromTheCgminerSummary()
    {
        // Parse combines four cgminer-style replies: identity, summary, devices and pools.
        var miner = IPolloAdapter.Parse(Ip, JsonNode.Parse("{\"Model\":\"iPollo V1\",\"OSVERSION\":\"1.2\",\"cgminer\":\"1\"}")!.AsObject(),
            JsonNode.Parse("{\"SUMMARY\":[{\"MHS 5s\":3600.5,\"MHS av\":3590,\"Elapsed\":60}]}")!.AsObject(),
            JsonNode.Parse("{\"DEVS\":[{\"Temperature\":60},{\"Temperature\":66}]}")!.AsObject(),
            JsonNode.Parse("{\"POOLS\":[{\"URL\":\"stratum+tcp://e:1\",\"User\":\"w\"}]}")!.AsObject());
        // The hashrate is "MHS 5s" shown with two decimals and MH/s, and the temperature is the
        // highest device value, 66.
        Assert.Equal(("iPollo V1", "3600.50 MH/s", 66, "w", "Mining"), (miner.Model, miner.HashrateDisplay, miner.Temperature, miner.Worker, miner.Status));
        // A model other than iPollo is refused as invalid data.
        Assert.Throws<InvalidDataException>(() => IPolloAdapter.Parse(Ip, new JsonObject { ["Model"] = "Other" }, new(), new(), new()));
    }

    [Fact]
    public void WorkerNamesAreNumberedAndChecked()
    {
        // With numbering on, these arguments give rig005, zero-padded to three digits. With
        // numbering off, the base name is used as is.
        Assert.Equal("rig005", PoolConfigurationService.WorkerName("rig", 4, 1, 3, true));
        Assert.Equal("rig", PoolConfigurationService.WorkerName("rig", 4, 1, 3, false));
        // A base name with a space and a negative third argument are both refused.
        Assert.Throws<ArgumentException>(() => PoolConfigurationService.WorkerName("my rig", 0, 1, 0, true));
        Assert.Throws<ArgumentException>(() => PoolConfigurationService.WorkerName("rig", 0, -1, 0, true));
    }
}
