/*
 * Serves the web pages and JSON answers of four miner brands, each handler reading and replacing
 * the three pool slots held on its Rig. A login checks the posted name and password against that
 * brand's entry in Logins, then sets a session cookie hashed from the rig's serial and Started
 * time; because Restart resets Started, a restart makes earlier cookies fail. Most pool writes
 * replace the whole list at once, which logs them, while iPollo holds uci.set values in Staged
 * until uci.commit or uci.apply merges them field by field. The Avalon and WhatsMiner API builders
 * here also answer the TCP listener on port 4028, and several brands reuse the shared cgminer pool
 * answer.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace BraroRia.StandIn;

/// <summary>Avalon, IceRiver, WhatsMiner and iPollo, as their clients in the program call them.</summary>
public static partial class StandIn
{
    static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=WhatsMiner stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A session cookie per miner, set at login and checked on protected pages.</summary>
    static string Session(Rig rig) => "s" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(rig.Serial + rig.Started.Ticks)))[..31].ToLowerInvariant();
    static bool SignedIn(Rig rig, HttpContext c) => c.Request.Cookies["session"] == Session(rig);
    static void SignIn(Rig rig, HttpContext c) => c.Response.Cookies.Append("session", Session(rig));
    static bool Valid(Rig rig, string? user, string? pass) => (user, pass) == Logins[rig.Brand];

    static JsonObject AvalonApi(Rig rig, string? command) => command switch
    {
        "version" => new() { ["VERSION"] = new JsonArray(new JsonObject { ["MODEL"] = "15XP-100", ["PROD"] = "AvalonMiner 15XP-100", ["SWTYPE"] = "MM319", ["MAC"] = rig.Mac.Replace(":", "").ToLowerInvariant(), ["VERSION"] = "24071501" }) },
        "stats" or "estats" => new() { ["STATS"] = new JsonArray(new JsonObject { ["ID"] = "AVA10", ["MM ID0"] = $"Ver[15XP-100-24071501] Core[A3197S] SYSTEMSTATU[Work: In Work] GHSspd[{rig.Rate(215000)}] GHSavg[{rig.Rate(214000)}] TMax[71] Fan1[3100] Fan2[3140] Elapsed[{(int)rig.Uptime}] SoftOFF[0]" }) },
        "pools" => CgminerPools(rig),
        _ => new() { ["STATUS"] = new JsonArray(new JsonObject { ["STATUS"] = "E" }) }
    };

    static async Task Avalon(Rig rig, HttpContext c)
    {
        switch (c.Request.Path.Value)
        {
            case "/login.cgi" when c.Request.Method == "POST":
                var form = await c.Request.ReadFormAsync();
                if (Valid(rig, form["username"], form["passwd"])) { SignIn(rig, c); await Text(c, "<html><body pageid=\"cgconf\"><script src=\"get_home.cgi\"></script></body></html>"); }
                else await Text(c, "<form name=\"loginform\"></form>");
                break;
            case "/updatecgconf.cgi" when SignedIn(rig, c):
                var config = new JsonObject { ["mode"] = 1, ["mode_count"] = 3, ["power_level"] = 2, ["level_down"] = 0, ["level_up"] = 0 };
                for (var i = 0; i < 3; i++) { config[$"pool{i + 1}"] = rig.Pools[i].Url; config[$"worker{i + 1}"] = rig.Pools[i].User; config[$"passwd{i + 1}"] = rig.Pools[i].Pass; }
                await Text(c, "UpdatePageCallback({\"pageId\":\"cgconf\"});CGConfCallback(" + config.ToJsonString() + ");");
                break;
            case "/cgconf.cgi" when SignedIn(rig, c) && c.Request.Method == "POST":
                var fields = await c.Request.ReadFormAsync();
                rig.Pools = [.. Enumerable.Range(1, 3).Select(i => (fields[$"pool{i}"].ToString(), fields[$"worker{i}"].ToString(), fields[$"passwd{i}"].ToString()))];
                await Text(c, "ok");
                break;
            default: await Text(c, "", 403); break;
        }
    }

    static async Task IceRiver(Rig rig, HttpContext c)
    {
        if (c.Request.Method != "POST") { await Text(c, "", 404); return; }
        var form = await c.Request.ReadFormAsync(); var post = form["post"].ToString();
        Task Ok(JsonNode? data = null) => Json(c, new JsonObject { ["error"] = 0, ["data"] = data });
        Task Refused() => Json(c, new JsonObject { ["error"] = 1, ["message"] = "not logged in" });
        JsonArray Pools() => new([.. rig.Pools.Select((p, i) => new JsonObject { ["no"] = i + 1, ["addr"] = p.Url, ["user"] = p.User, ["pass"] = p.Pass, ["connect"] = i == 0 && p.Url.Length > 0 })]);
        switch (c.Request.Path.Value, post)
        {
            case ("/user/userpanel", "4"):
                var up = TimeSpan.FromSeconds(rig.Uptime);
                await Ok(new JsonObject
                {
                    ["softver1"] = "ICM_ks3l_1.2.0", ["firmver1"] = "BOOT_1.0", ["model"] = "KS3L", ["host"] = "iceriver", ["mac"] = rig.Mac, ["sn"] = rig.Serial,
                    ["rtpow"] = rig.Rate(5000) + "G", ["avgpow"] = rig.Rate(4990) + "G", ["unit"] = "G", ["algo"] = "kHeavyHash",
                    ["runtime"] = $"{up.Days}:{up.Hours:00}:{up.Minutes:00}:{up.Seconds:00}", ["pools"] = Pools(),
                    ["boards"] = new JsonArray(new JsonObject { ["intmp"] = "55", ["outtmp"] = "63" }), ["fans"] = new JsonArray(3600, 3620)
                });
                break;
            case ("/user/loginpost", "6"):
                if (Valid(rig, form["user"], form["pwd"])) { SignIn(rig, c); await Ok(); } else await Refused();
                break;
            case (_, _) when !SignedIn(rig, c): await Refused(); break;
            case ("/user/userpanel", "3"): rig.Restart(); await Ok(); break;
            case ("/user/userpanel", "2"): rig.Reset(); await Ok(); break;
            case ("/user/machineconfig", "1"): await Ok(new JsonObject { ["pools"] = Pools() }); break;
            case ("/user/machineconfig", "2"):
                rig.Pools = [.. Enumerable.Range(1, 3).Select(i => (form[$"pool{i}address"].ToString(), form[$"pool{i}miner"].ToString(), form[$"pool{i}pwd"].ToString()))];
                await Ok();
                break;
            default: await Text(c, "", 404); break;
        }
    }

    static JsonObject WhatsMinerApi(Rig rig, string? command) => command switch
    {
        "get_version" => new() { ["STATUS"] = "S", ["Msg"] = new JsonObject { ["api_ver"] = "2.0.5", ["fw_ver"] = "20240101.22.REL", ["platform"] = "H6OS", ["chip"] = "K70" } },
        "get_miner_info" => new() { ["STATUS"] = "S", ["Msg"] = new JsonObject { ["hostname"] = "whatsminer", ["mac"] = rig.Mac, ["minersn"] = rig.Serial } },
        "summary" => new() { ["SUMMARY"] = new JsonArray(new JsonObject { ["MHS av"] = rig.Rate(100_000_000), ["MHS 5s"] = rig.Rate(100_000_000), ["Temperature"] = 68.5, ["Elapsed"] = (int)rig.Uptime, ["Fan Speed In"] = 4800, ["Fan Speed Out"] = 4790 }) },
        "devs" => new() { ["DEVS"] = new JsonArray(new JsonObject { ["Temperature"] = 70.0 }, new JsonObject { ["Temperature"] = 69.0 }) },
        "pools" => CgminerPools(rig),
        _ => new() { ["STATUS"] = "E", ["Msg"] = "invalid cmd" }
    };

    static async Task WhatsMiner(Rig rig, HttpContext c)
    {
        const string Login = "<html><head><title>WhatsMiner - LuCI</title></head><body><form method=\"post\" action=\"/cgi-bin/luci\"><input name=\"luci_username\"><input type=\"password\" name=\"luci_password\"></form></body></html>";
        var path = c.Request.Path.Value;
        if (path == "/cgi-bin/luci/" && c.Request.Method == "GET") { await Text(c, Login); return; }
        if (path == "/cgi-bin/luci" && c.Request.Method == "POST")
        {
            var form = await c.Request.ReadFormAsync();
            if (Valid(rig, form["luci_username"], form["luci_password"])) { SignIn(rig, c); c.Response.Headers.Location = "/cgi-bin/luci/admin"; await Text(c, "", 302); }
            else await Text(c, "Authorization Required" + Login, 403);
            return;
        }
        if (!SignedIn(rig, c)) { await Text(c, "Authorization Required" + Login, 403); return; }
        switch (path)
        {
            case "/cgi-bin/luci/admin/network/btminer" when c.Request.Method == "POST":
                var form = await c.Request.ReadFormAsync();
                rig.Pools = [.. Enumerable.Range(1, 3).Select(i => (form[$"cbid.pools.default.pool{i}url"].ToString(), form[$"cbid.pools.default.pool{i}user"].ToString(), form[$"cbid.pools.default.pool{i}pw"].ToString()))];
                c.Response.Headers.Location = path; await Text(c, "", 302);
                break;
            case "/cgi-bin/luci/admin/network/btminer":
                var inputs = string.Concat(rig.Pools.Select((p, i) => $"<input name=\"cbid.pools.default.pool{i + 1}url\" value=\"{WebUtility.HtmlEncode(p.Url)}\"><input name=\"cbid.pools.default.pool{i + 1}user\" value=\"{WebUtility.HtmlEncode(p.User)}\"><input name=\"cbid.pools.default.pool{i + 1}pw\" value=\"{WebUtility.HtmlEncode(p.Pass)}\">"));
                await Text(c, $"<form method=\"post\" action=\"/cgi-bin/luci/admin/network/btminer\"><input type=\"hidden\" name=\"token\" value=\"{Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Session(rig)))).ToLowerInvariant()}\"><input type=\"hidden\" name=\"cbi.submit\" value=\"1\">{inputs}<select name=\"cbid.pools.default.coin_type\"><option value=\"BTC\" selected=\"selected\">BTC</option></select></form>");
                break;
            case "/cgi-bin/luci/admin/status/btminerstatus": await Text(c, "<input id=\"cbid.table.1.fanspeedin\" value=\"4800\"><input id=\"cbid.table.1.fanspeedout\" value=\"4790\">"); break;
            case "/cgi-bin/luci/admin/status/overview": await Text(c, "<table><tr><td>Model</td><td>WhatsMiner M50S</td></tr></table>"); break;
            case "/cgi-bin/luci/admin/status/syslog": await Text(c, $"<textarea id=\"syslog\">{WebUtility.HtmlEncode(rig.Log(true))}</textarea>"); break;
            case "/cgi-bin/luci/admin/status/minerlog": await Text(c, $"<div id=\"container.btminer.default.minerstate\"><textarea>{WebUtility.HtmlEncode(rig.Log())}</textarea></div>"); break;
            default: await Text(c, "", 404); break;
        }
    }

    /// <summary>iPollo's staged pool edits, per miner, until a commit or apply takes them.</summary>
    static readonly Dictionary<Rig, JsonObject> Staged = [];

    static async Task IPollo(Rig rig, HttpContext c)
    {
        var id = Session(rig)[1..] + "0";
        string Page(string extra = "") => "<html><head><title>iPollo - LuCI</title><link href=\"/luci-static/ipolloeth/style.css\"></head><body>" + extra + "</body></html>";
        switch (c.Request.Path.Value)
        {
            case "/cgi-bin/luci/" when c.Request.Method == "GET": await Text(c, Page(SignedIn(rig, c) ? $"<script>var s={{\"sessionid\":\"{id}\"}}</script>" : "<form></form>")); return;
            case "/cgi-bin/luci/":
                var form = await c.Request.ReadFormAsync();
                if (Valid(rig, form["luci_username"], form["luci_password"])) { SignIn(rig, c); await Text(c, Page($"<script>var s={{\"sessionid\":\"{id}\"}}</script>")); }
                else await Text(c, Page("<form></form>"), 403);
                return;
            case "/cgi-bin/luci/admin/ipollo_main/ipollo_devinfo/cmapi" when SignedIn(rig, c):
                await Json(c, new JsonObject { ["Model"] = "iPollo V1 Mini", ["OSVERSION"] = "8.136.160", ["cgminer"] = "1", ["MAC"] = rig.Mac });
                return;
            case "/cgi-bin/cgi-exec" when c.Request.Method == "POST":
                var exec = await c.Request.ReadFormAsync();
                if (exec["sessionid"] != id) { await Text(c, "", 403); return; }
                await Text(c, exec["command"] == "/bin/dmesg -r" ? rig.Log(true, t => $"<6>[{(t - rig.Started).TotalSeconds:F3}]") + $"<6>[{rig.Uptime:F3}] cgminer running\n"
                    : rig.Log(false, t => $"{t.ToUnixTimeSeconds()}:0:0") + $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}:3:12\n");
                return;
            case "/ubus/" when c.Request.Method == "POST": break;
            default: await Text(c, "", 403); return;
        }
        var call = JsonNode.Parse(await Body(c))!["params"]!.AsArray();
        Task Result(JsonObject? value = null) => Json(c, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["result"] = value is null ? new JsonArray(0) : new JsonArray(0, value) });
        if (call[0]?.ToString() != id) { await Json(c, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["result"] = new JsonArray(6) }); return; }
        var staged = Staged.TryGetValue(rig, out var s) ? s : Staged[rig] = [];
        void Apply() { if (staged.Count == 0) return; var written = rig.Pools.ToList(); foreach (var (key, value) in staged) { var i = key[8] - '1'; var field = key[9..]; var p = written[i]; written[i] = field == "url" ? (value!.ToString(), p.User, p.Pass) : field == "user" ? (p.Url, value!.ToString(), p.Pass) : (p.Url, p.User, value!.ToString()); } staged.Clear(); rig.Pools = written; }
        switch ($"{call[1]}.{call[2]}")
        {
            case "ipolloeth.getSummary": await Result(new() { ["SUMMARY"] = new JsonArray(new JsonObject { ["MHS 5s"] = rig.Rate(3600), ["MHS av"] = rig.Rate(3590), ["Elapsed"] = (int)rig.Uptime }) }); break;
            case "ipolloeth.getDevs": await Result(new() { ["DEVS"] = new JsonArray(new JsonObject { ["Temperature"] = 61 }, new JsonObject { ["Temperature"] = 63 }) }); break;
            case "ipolloeth.getPools": await Result(CgminerPools(rig)); break;
            case "uci.get":
                var values = new JsonObject { ["algo"] = "eth" };
                for (var i = 0; i < 3; i++) { values[$"eth_pool{i + 1}url"] = rig.Pools[i].Url; values[$"eth_pool{i + 1}user"] = rig.Pools[i].User; values[$"eth_pool{i + 1}pw"] = rig.Pools[i].Pass; }
                await Result(new() { ["values"] = new JsonObject { ["default"] = values } });
                break;
            case "uci.changes": await Result(new() { ["changes"] = staged.Count == 0 ? new JsonObject() : new JsonObject { ["cgminer"] = new JsonArray([.. staged.Select(p => new JsonArray("set", "default", p.Key, p.Value!.DeepClone()))]) } }); break;
            case "session.access": await Result(new() { ["access"] = true }); break;
            case "uci.set": foreach (var (key, value) in call[3]!["values"]!.AsObject()) staged[key] = value!.DeepClone(); await Result(); break;
            case "uci.commit" or "uci.apply": Apply(); await Result(); break;
            case "uci.confirm": await Result(); break;
            case "luci.setInitAction": rig.Restart(); await Result(new() { ["result"] = true }); break;
            default: await Json(c, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["error"] = new JsonObject { ["code"] = -32000 } }); break;
        }
    }
}
