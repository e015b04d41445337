/*
 * Starts one Kestrel app listening on port 80 at every rig's address, and also on 443 for
 * WhatsMiner rigs with one self-signed certificate made at start-up. Each request goes to the
 * handler for the rig whose address it arrived on. Antminer, Avalon and WhatsMiner rigs also get a
 * TCP listener on port 4028, which does one read of at most 4096 bytes per connection, takes
 * "command" or "cmd" from the JSON, and writes a JSON answer ended by a NUL byte. Rig keeps each
 * miner's pools, start time and a locked event log, whose boot index marks the last restart so
 * Log(true) shows only what came after it. Disposing the handle that StartAsync returns cancels
 * the TCP loops, stops the listeners, then stops and disposes the web app.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraroRia.StandIn;

/// <summary>One simulated miner and its state; fed holds the lines of a log file given for it.</summary>
public sealed class Rig(string brand, string ip, int index, IEnumerable<string>? fed = null)
{
    public string Brand { get; } = brand;
    public string Ip { get; } = ip;
    public string Mac { get; } = $"02:00:00:00:00:{index + 11:X2}";
    public string Serial { get; } = $"SN{index + 1000}";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.UtcNow;
    public int Restarts { get; set; }
    List<(string Url, string User, string Pass)> pools = [("stratum+tcp://pool.example:3333", $"worker.{index + 1}", "x"), ("", "", ""), ("", "", "")];
    /// <summary>The pools; each write is logged with its URLs and workers.</summary>
    public List<(string Url, string User, string Pass)> Pools
    {
        get => pools;
        set { pools = value; Note("pools written: " + string.Join(", ", value.Where(p => p.Url.Length > 0).Select(p => p.Url + " " + p.User))); }
    }
    /// <summary>What happened to the miner, oldest first, with times; a fed line has no time of its own.</summary>
    readonly List<(DateTimeOffset? At, string Text)> events = [(DateTimeOffset.UtcNow, brand + " started"), .. (fed ?? []).Select(l => ((DateTimeOffset?)null, l))];
    int boot;
    public void Note(string text) { lock (events) events.Add((DateTimeOffset.UtcNow, text)); }
    /// <summary>The log, whole or since the last start (current), each time written by stamp.</summary>
    public string Log(bool current = false, Func<DateTimeOffset, string>? stamp = null)
    {
        lock (events) return string.Concat(events.Skip(current ? boot : 0).Select(e => (e.At is { } at ? (stamp?.Invoke(at) ?? $"{at:yyyy-MM-dd HH:mm:ss}") + " " : "") + e.Text + "\n"));
    }
    public double Uptime => (DateTimeOffset.UtcNow - Started).TotalSeconds;
    /// <summary>A reading that moves a little between reads around a base rate.</summary>
    public double Rate(double base_) => Math.Round(base_ * (0.98 + Random.Shared.NextDouble() * 0.04), 2);
    public void Restart() { Note("restart requested"); Started = DateTimeOffset.UtcNow; Restarts++; lock (events) boot = events.Count; Note(Brand + " started"); }
    public void Reset() { pools = [("", "", ""), ("", "", ""), ("", "", "")]; Note("factory reset: pools cleared"); Restart(); }
}

public static partial class StandIn
{
    static readonly string[] Brands = ["Antminer", "Avalon", "Goldshell", "IceRiver", "WhatsMiner", "NerdQaxe", "iBeLink", "iPollo"];
    /// <summary>The logins of the program's default settings, per brand.</summary>
    static readonly Dictionary<string, (string User, string Pass)> Logins = new()
    {
        ["Antminer"] = ("root", "root"), ["Goldshell"] = ("admin", "123456789"), ["iBeLink"] = ("root", "root"),
        ["Avalon"] = ("root", "root"), ["IceRiver"] = ("admin", "12345678"), ["WhatsMiner"] = ("admin", "admin"), ["iPollo"] = ("root", "root")
    };

    /// <summary>"Brand=ip" picks the brand, "Brand=ip=path" also feeds that log file's lines to its log; a bare address takes the next brand in order.</summary>
    public static List<Rig> Assign(IEnumerable<string> args) => args.Select((a, i) =>
    {
        var parts = a.Split('=', 3);
        return parts.Length >= 2 ? new Rig(parts[0], parts[1], i, parts.Length == 3 ? File.ReadAllLines(parts[2]) : null) : new Rig(Brands[i % Brands.Length], a, i);
    }).ToList();

    public static async Task<IAsyncDisposable> StartAsync(IReadOnlyList<Rig> rigs)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = SelfSigned();
        builder.WebHost.ConfigureKestrel(k =>
        {
            foreach (var r in rigs) k.Listen(IPAddress.Parse(r.Ip), 80);
            foreach (var r in rigs.Where(r => r.Brand == "WhatsMiner")) k.Listen(IPAddress.Parse(r.Ip), 443, o => o.UseHttps(certificate));
        });
        var app = builder.Build();
        var byIp = rigs.ToDictionary(r => r.Ip);
        app.Run(context => Http(byIp[context.Connection.LocalIpAddress!.ToString()], context));
        await app.StartAsync();
        var stop = new CancellationTokenSource();
        var listeners = rigs.Where(r => r.Brand is "Antminer" or "Avalon" or "WhatsMiner").Select(r => { var l = new TcpListener(IPAddress.Parse(r.Ip), 4028); l.Start(); _ = Tcp(r, l, stop.Token); return l; }).ToList();
        return new Running(app, stop, listeners);
    }

    sealed class Running(WebApplication app, CancellationTokenSource stop, List<TcpListener> listeners) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() { stop.Cancel(); foreach (var l in listeners) l.Stop(); await app.StopAsync(); await app.DisposeAsync(); }
    }

    static async Task Tcp(Rig rig, TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); } catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream(); var buffer = new byte[4096];
                    var n = await stream.ReadAsync(buffer, token);
                    var request = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, n));
                    var command = (request?["command"] ?? request?["cmd"])?.ToString();
                    var answer = rig.Brand switch { "Avalon" => AvalonApi(rig, command), "WhatsMiner" => WhatsMinerApi(rig, command), _ => Cgminer(rig, command) };
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\0"), token);
                }
            }, token);
        }
    }

    /// <summary>The cgminer API answers of an Antminer.</summary>
    static JsonObject Cgminer(Rig rig, string? command) => command switch
    {
        "stats" => new() { ["STATS"] = new JsonArray(new JsonObject { ["Type"] = "Antminer S19" }, new JsonObject { ["GHS 5s"] = rig.Rate(95000), ["GHS av"] = rig.Rate(95000), ["temp_max"] = 64, ["fan1"] = 5400, ["fan2"] = 5460, ["Elapsed"] = (int)rig.Uptime }) },
        "version" => new() { ["VERSION"] = new JsonArray(new JsonObject { ["Type"] = "Antminer S19" }) },
        "summary" => new() { ["SUMMARY"] = new JsonArray(new JsonObject { ["GHS 5s"] = rig.Rate(95000), ["Elapsed"] = (int)rig.Uptime }) },
        "pools" => CgminerPools(rig),
        _ => new() { ["STATUS"] = new JsonArray(new JsonObject { ["STATUS"] = "E", ["Msg"] = "Invalid command" }) }
    };

    static JsonObject CgminerPools(Rig rig) => new() { ["POOLS"] = new JsonArray([.. rig.Pools.Where(p => p.Url.Length > 0).Select(p => new JsonObject { ["URL"] = p.Url, ["User"] = p.User, ["Status"] = "Alive" })]) };

    static JsonArray PoolArray(Rig rig, bool flags = false) => new([.. rig.Pools.Select((p, i) =>
    {
        var o = new JsonObject { ["url"] = p.Url, ["user"] = p.User, ["pass"] = p.Pass };
        if (flags) { o["active"] = i == 0; o["legal"] = true; }
        return o;
    })]);

    static List<(string, string, string)> ReadPools(JsonNode? pools) =>
        [.. pools!.AsArray().Select(p => (p!["url"]!.ToString(), p["user"]!.ToString(), p["pass"]!.ToString()))];

    static Task Json(HttpContext c, JsonNode body, int status = 200) { c.Response.StatusCode = status; c.Response.ContentType = "application/json"; return c.Response.WriteAsync(body.ToJsonString()); }
    static Task Text(HttpContext c, string body, int status = 200) { c.Response.StatusCode = status; return c.Response.WriteAsync(body); }
    static async Task<string> Body(HttpContext c) { using var reader = new StreamReader(c.Request.Body); return await reader.ReadToEndAsync(); }

    static Task Http(Rig rig, HttpContext c) => rig.Brand switch
    {
        "Antminer" => Antminer(rig, c),
        "Goldshell" => Goldshell(rig, c),
        "NerdQaxe" => NerdQaxe(rig, c),
        "iBeLink" => IBeLink(rig, c),
        "Avalon" => Avalon(rig, c),
        "IceRiver" => IceRiver(rig, c),
        "WhatsMiner" => WhatsMiner(rig, c),
        "iPollo" => IPollo(rig, c),
        _ => Text(c, "", 404)
    };

    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>HTTP digest authentication (qop=auth) against the brand's default login.</summary>
    static bool Digest(HttpContext c, string realm)
    {
        var header = c.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Digest ", StringComparison.Ordinal))
        {
            var p = System.Text.RegularExpressions.Regex.Matches(header, @"(\w+)=(?:""([^""]*)""|([^,\s]*))").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value);
            var (user, pass) = Logins["Antminer"];
            var expected = Md5($"{Md5($"{user}:{realm}:{pass}")}:{p.GetValueOrDefault("nonce")}:{p.GetValueOrDefault("nc")}:{p.GetValueOrDefault("cnonce")}:{p.GetValueOrDefault("qop")}:{Md5($"{c.Request.Method}:{p.GetValueOrDefault("uri")}")}");
            if (p.GetValueOrDefault("username") == user && p.GetValueOrDefault("response") == expected) return true;
        }
        c.Response.StatusCode = 401;
        c.Response.Headers.WWWAuthenticate = $"Digest realm=\"{realm}\", nonce=\"{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}\", qop=\"auth\"";
        return false;
    }

    static async Task Antminer(Rig rig, HttpContext c)
    {
        if (!Digest(c, "antMiner Configuration")) return;
        switch (c.Request.Path.Value)
        {
            case "/cgi-bin/get_system_info.cgi": await Json(c, new JsonObject { ["minertype"] = "Antminer S19", ["macaddr"] = rig.Mac, ["serinum"] = rig.Serial, ["hostname"] = "antminer-" + rig.Ip.Split('.')[^1], ["system_filesystem_version"] = "2024-01-01" }); break;
            case "/cgi-bin/stats.cgi": await Json(c, Cgminer(rig, "stats")); break;
            case "/cgi-bin/pools.cgi": await Json(c, Cgminer(rig, "pools")); break;
            case "/cgi-bin/summary.cgi": await Json(c, Cgminer(rig, "summary")); break;
            case "/cgi-bin/get_miner_conf.cgi": await Json(c, new JsonObject { ["pools"] = PoolArray(rig), ["bitmain-fan-ctrl"] = false, ["bitmain-fan-pwm"] = "100" }); break;
            case "/cgi-bin/set_miner_conf.cgi": rig.Pools = ReadPools(JsonNode.Parse(await Body(c))!["pools"]); await Json(c, new JsonObject { ["stats"] = "success", ["code"] = "M000" }); break;
            case "/cgi-bin/reboot.cgi": rig.Restart(); await Text(c, "ok"); break;
            case "/cgi-bin/reset_conf.cgi": rig.Reset(); await Json(c, new JsonObject { ["stats"] = "success", ["code"] = "M000" }); break;
            case "/cgi-bin/log.cgi": await Text(c, rig.Log(true) + $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} chain 0 find 76 asic\n"); break;
            case "/cgi-bin/hlog.cgi": await Text(c, rig.Log()); break;
            default: await Text(c, "", 404); break;
        }
    }

    /// <summary>The Goldshell dashboard's password: AES-128-CBC, fixed key, zero IV, zero padding, hex.</summary>
    static string GoldshellCipher(string password)
    {
        using var aes = Aes.Create(); aes.Key = Encoding.UTF8.GetBytes(new string('!', 16));
        var plain = Encoding.UTF8.GetBytes(password); Array.Resize(ref plain, (plain.Length + 15) / 16 * 16);
        return Convert.ToHexString(aes.EncryptCbc(plain, new byte[16], PaddingMode.None)).ToLowerInvariant();
    }

    static async Task Goldshell(Rig rig, HttpContext c)
    {
        var token = "jwt-" + rig.Serial;
        var authorized = c.Request.Headers.Authorization.ToString() == "Bearer " + token;
        switch (c.Request.Path.Value)
        {
            case "/mcb/status": await Json(c, new JsonObject { ["model"] = "Goldshell-KD6", ["firmware"] = "2.2.3", ["hardware"] = "GS-KD6", ["mac"] = rig.Mac, ["serial_number"] = rig.Serial }); break;
            case "/mcb/setting": await Json(c, new JsonObject { ["name"] = "kd6-" + rig.Ip.Split('.')[^1], ["algoname"] = "kadena" }); break;
            case "/mcb/cgminer": await Json(c, new JsonObject { ["data"] = new JsonArray(new JsonObject { ["hashrate"] = rig.Rate(29_000_000), ["av_hashrate"] = rig.Rate(29_000_000), ["temp"] = "58.0", ["fanspeed"] = "4200 rpm", ["time"] = (int)(rig.Uptime / 60), ["minerstatus"] = 0 }) }); break;
            case "/user/login":
                var (user, pass) = Logins["Goldshell"];
                if (c.Request.Query["username"] == user && c.Request.Query["password"] == GoldshellCipher(pass)) await Json(c, new JsonObject { ["JWT Token"] = token });
                else await Text(c, "", 401);
                break;
            case "/mcb/pools" when !authorized: await Text(c, "", 401); break;
            case "/mcb/pools" when c.Request.Method == "PUT": rig.Pools = ReadPools(JsonNode.Parse(await Body(c))); await Text(c, ""); break;
            case "/mcb/pools": await Json(c, PoolArray(rig, true)); break;
            case "/mcb/syslog" or "/mcb/minerlog" when !authorized: await Text(c, "", 401); break;
            case "/mcb/syslog": await Text(c, rig.Log(true) + "C0 init ok\n"); break;
            case "/mcb/minerlog": await Text(c, rig.Log()); break;
            default: await Text(c, "", 404); break;
        }
    }

    static async Task NerdQaxe(Rig rig, HttpContext c)
    {
        static (string Host, int Port) Split(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? (u.Host, u.Port) : ("", 0);
        switch (c.Request.Path.Value)
        {
            case "/api/system/info":
                var (host, port) = Split(rig.Pools[0].Url); var (fallback, fallbackPort) = Split(rig.Pools[1].Url);
                await Json(c, new JsonObject
                {
                    ["deviceModel"] = "NerdQAxe++", ["ASICModel"] = "BM1370", ["hostname"] = "nerdqaxe", ["macAddr"] = rig.Mac, ["version"] = "1.0.30",
                    ["hashRate"] = rig.Rate(4800), ["hashRate_1h"] = rig.Rate(4800), ["temp"] = 52.5, ["uptimeSeconds"] = (int)rig.Uptime, ["fanrpm"] = 3900,
                    ["stratumURL"] = host, ["stratumPort"] = port, ["stratumUser"] = rig.Pools[0].User,
                    ["fallbackStratumURL"] = fallback, ["fallbackStratumPort"] = fallbackPort, ["fallbackStratumUser"] = rig.Pools[1].User,
                    ["isStratumConnected"] = host.Length > 0, ["shutdown"] = false
                });
                break;
            case "/api/system" when c.Request.Method == "PATCH":
                var changes = JsonNode.Parse(await Body(c))!.AsObject();
                var written = rig.Pools.ToList();
                for (var i = 0; i < 2; i++)
                {
                    var slot = i == 0 ? "stratum" : "fallbackStratum";
                    var (h, p) = Split(written[i].Url);
                    h = changes[slot + "URL"]?.ToString() ?? h; p = changes[slot + "Port"]?.GetValue<int>() ?? p;
                    written[i] = (h.Length == 0 ? "" : $"stratum+tcp://{h}:{p}", changes[slot + "User"]?.ToString() ?? written[i].User, changes[slot + "Password"]?.ToString() ?? written[i].Pass);
                }
                rig.Pools = written;
                await Text(c, "");
                break;
            case "/api/system/restart" when c.Request.Method == "POST": rig.Restart(); await Text(c, ""); break;
            default: await Text(c, "", 404); break;
        }
    }

    static async Task IBeLink(Rig rig, HttpContext c)
    {
        var token = "ibelink-session-" + rig.Serial;
        if (c.Request.Path == "/") { await Text(c, "<html><head><title>iBeLinkApp</title></head><body><script src=\"/api/auth\"></script><!-- /api/updatePools --></body></html>"); return; }
        if (c.Request.Path == "/api/auth")
        {
            var form = await c.Request.ReadFormAsync(); var (user, pass) = Logins["iBeLink"];
            await Json(c, form["username"] == user && form["password"] == pass ? new JsonObject { ["success"] = true, ["jwt"] = token } : new JsonObject { ["success"] = false });
            return;
        }
        if (c.Request.Headers.Authorization.ToString() != "Bearer " + token) { await Text(c, "", 401); return; }
        switch (c.Request.Path.Value)
        {
            case "/api/overview": await Json(c, new JsonObject { ["success"] = true, ["minerInfo"] = new JsonObject { ["model"] = "BM-KS Max", ["macAddress"] = rig.Mac.ToLowerInvariant(), ["sn"] = rig.Serial, ["minerVersion"] = "2.1.0", ["upTime"] = $"{(int)rig.Uptime / 3600} hours {(int)rig.Uptime % 3600 / 60} min {(int)rig.Uptime % 60} s" } }); break;
            case "/status":
                string Box(string icon, string value) => $"<img src=\"/images/zicons/zicon-{icon}.png\"><div><h4>{value}</h4></div>";
                await Text(c, "<div class=\"main-status-box\">" + Box("clock", rig.Rate(10.5) + " TH/s") + Box("switch", rig.Rate(10.4) + " TH/s") + Box("temperature", "61 / 64") + Box("fan", "4200/4260/4180/4220/60") + "</div>");
                break;
            case "/api/getPools": await Json(c, new JsonObject { ["success"] = true, ["pools"] = PoolArray(rig) }); break;
            case "/api/updatePools":
                var form = await c.Request.ReadFormAsync();
                rig.Pools = [.. Enumerable.Range(1, 3).Select(i => (form[$"Pool{i}"].ToString(), form[$"UserName{i}"].ToString(), form[$"Password{i}"].ToString()))];
                await Json(c, new JsonObject { ["success"] = true });
                break;
            default: await Text(c, "", 404); break;
        }
    }
}
