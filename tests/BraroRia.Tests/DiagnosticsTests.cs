/*
 * Covers reading miner logs over HTTP, diagnosing them and rendering them for people. The Antminer
 * and Goldshell clients are fed by a Fake handler that switches on the request path. Each
 * resulting MinerLogSnapshot then flows into LogDiagnosis.Analyze, Explain and Summary. Other
 * tests cover refusals raised before any log is fetched, masking of account and network details,
 * and day keys decoded from iPollo error-log timestamps.
 */
using System.Net;
using BraroRia.Diagnostics;

namespace BraroRia.Tests;

public class DiagnosticsTests
{
    const string Ip = "10.0.0.5";
    /// <summary>
    /// Gives the same credentials for any address. A client built with a function returning null
    /// has none.
    /// </summary>
    static NetworkCredential? Login(string _) => new("root", "root");

    [Fact]
    public async Task AntminerLogIsReadDiagnosedAndRendered()
    {
        // The log spans two day keys with the fan error on the earlier one, so filtering by the
        // later day can be checked.
        var log = "2024-05-01 10:00:00 ERROR_FAN_LOST: fan lost\n2024-05-01 10:05:00 chain 2 find 0 asic\n2024-05-02 09:00:00 pool connected";
        // The system-info page gives model and firmware, log.cgi gives the raw text, and any other
        // path answers empty.
        var fake = new Fake((r, _) => Fake.Reply(r.RequestUri!.AbsolutePath switch
        {
            "/cgi-bin/get_system_info.cgi" => "{\"minertype\":\"Antminer S19\",\"system_filesystem_version\":\"2024\"}",
            "/cgi-bin/log.cgi" => log,
            _ => ""
        }));
        var snapshot = await new AntminerLogClient(Login, () => fake).ReadAsync(Ip, MinerLogKind.Current, default);
        // Day keys are listed newest first.
        Assert.Equal(["2024-05-02", "2024-05-01"], snapshot.Dates);
        var findings = LogDiagnosis.Analyze(snapshot);
        Assert.Contains(findings, f => f.Key == "fan" && f.Hardware);
        // The explanation pairs each finding's plain text with its evidence line, numbered from 1.
        var explained = LogDiagnosis.Explain(snapshot, true);
        Assert.Contains("Fans: a fan was reported missing or too slow.", explained);
        Assert.Contains("Line 1: 2024-05-01 10:00:00 ERROR_FAN_LOST", explained);
        // Restricting analysis to the later day leaves no findings, because the fan line belongs
        // to the earlier one.
        Assert.Empty(LogDiagnosis.Analyze(snapshot, "2024-05-02"));
        // Render prefixes a flagged line with "Problem:".
        Assert.StartsWith("Problem: 2024-05-01 10:00:00 ERROR_FAN_LOST", ReadableLog.Render(log));
        var errorLog = new MinerLogSnapshot("1714557600:1:2 fan error", "iPollo V2", "8", Ip, MinerLogKind.History, "iPollo dashboard Error Log");
        // Rendering exported text gives the header Export wrote followed by the flagged line, so
        // Render keeps that header as is.
        Assert.Equal(errorLog.Header(false, null) + "Problem: 1714557600:1:2 fan error", ReadableLog.Render(errorLog.Export(false)));
    }

    [Fact]
    public async Task GoldshellLogIsReadAfterLoginAndDiagnosed()
    {
        // The syslog path answers only when the Authorization header carries the token from login
        // and returns 401 otherwise, so a successful read shows the client logged in first.
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath switch
        {
            "/mcb/status" => Fake.Reply("{\"model\":\"Goldshell-KD6\",\"firmware\":\"2.2.3\",\"hardware\":\"h\"}"),
            "/user/login" => Fake.Reply("{\"JWT Token\":\"jwt\"}"),
            "/mcb/syslog" when r.Headers.Authorization?.Parameter == "jwt" => Fake.Reply("C1 set voltage failed\nC0 init failed\nC0 init ok\nHW errors: 12 on C2"),
            _ => Fake.Reply("", HttpStatusCode.Unauthorized)
        });
        var snapshot = await new GoldshellLogClient(Login, () => fake).ReadAsync(Ip, MinerLogKind.Current, default);
        // ToDictionary throws on a repeated key, so this also requires at most one finding per
        // key.
        var findings = LogDiagnosis.Analyze(snapshot).ToDictionary(f => f.Key);
        // Parts names the chain from the failing line: C1 for the voltage failure here, and C2 for
        // the hash-error count below.
        Assert.Equal(["C1"], findings["powercontrol"].Parts!);
        // C0 logged a failed init and later "init ok", so the finding is marked LaterSuccess.
        Assert.True(findings["initialization"].LaterSuccess);
        Assert.Equal(["C2"], findings["hasherrors"].Parts!);
        Assert.Contains("Power control: a voltage-setting command failed on reported C1.", LogDiagnosis.Summary(snapshot));
    }

    [Fact]
    public async Task LogReadsAreRefusedBeforeAnythingIsSent()
    {
        var fake = new Fake((_, _) => Fake.Reply("{}"));
        // Three refusals, in order: a loopback address throws ArgumentException, missing
        // credentials throw InvalidOperationException, and an empty status object with no model
        // throws NotSupportedException.
        await Assert.ThrowsAsync<ArgumentException>(() => new GoldshellLogClient(Login, () => fake).ReadAsync("127.0.0.5", MinerLogKind.Current, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new GoldshellLogClient(_ => null, () => fake).ReadAsync(Ip, MinerLogKind.Current, default));
        await Assert.ThrowsAsync<NotSupportedException>(() => new GoldshellLogClient(Login, () => fake).ReadAsync(Ip, MinerLogKind.Current, default));
        // Only the third call reached the network, and it stopped after the status probe, so the
        // first two were refused before any request.
        Assert.Equal(["GET /mcb/status"], fake.Requests);
        // NerdQaxe gets no log client at all, while IceRiver gets a client whose read throws.
        Assert.Throws<NotSupportedException>(() => MinerLogClients.Create("NerdQaxe", Login));
        await Assert.ThrowsAsync<NotSupportedException>(() => MinerLogClients.Create("IceRiver", Login).ReadAsync(Ip, MinerLogKind.Current, default));
    }

    [Fact]
    public void MaskingHidesAccountsAddressesAndPools()
    {
        // Masking replaces the account value, the pool URL, the IPv4 address and the MAC address
        // with bracketed placeholders, and keeps the key name and plain words.
        var masked = MinerLogSnapshot.Protect("user=alice pool stratum+tcp://pool.example:3333 from 192.168.1.7 aa:bb:cc:dd:ee:ff", true);
        Assert.Equal("user=[hidden] pool [pool/URL hidden] from [IP hidden] [MAC hidden]", masked);
    }

    [Fact]
    public void IPolloErrorLogDatesAreDecodedAndValidated()
    {
        // The first field of an iPollo error line is a Unix timestamp, and its day becomes
        // DateKey.
        var snapshot = new MinerLogSnapshot("1714557600:3:12\n", "iPollo V1", "1", Ip, MinerLogKind.History);
        Assert.Equal("2024-05-01", snapshot.Lines[0].DateKey);
        // An HTML login page in place of a history log is refused as invalid data, while a
        // kernel-style line in the current log passes.
        Assert.Throws<InvalidDataException>(() => IPolloLogClient.ValidateLog("<html>login</html>", MinerLogKind.History));
        IPolloLogClient.ValidateLog("<6>[   12.5] boot", MinerLogKind.Current);
    }
}
