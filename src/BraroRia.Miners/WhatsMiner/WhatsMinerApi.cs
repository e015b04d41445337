/*
 * Talks to WhatsMiner devices over two channels: read-only JSON commands through MinerTcp, and the
 * device's LuCI web interface over HTTPS. WhatsMinerApi keeps one HttpClient whose handler holds
 * cookies and pins each IP's certificate hash the first time it is seen. Per-IP semaphores
 * serialise logins and page reads, and a sessions map records which credential fingerprint last
 * logged in. WhatsMinerConfigurationClient reads the pool page, parses it into three pool slots
 * plus hidden form fields and keeps a snapshot. On submit it re-reads the page, requires a match
 * with that snapshot, overwrites the pool fields and posts the form. ReadAsync must therefore come
 * before SubmitPoolsAsync for each address.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners.WhatsMiner;

/// <summary>Reads the authenticated local WhatsMiner web service without module-controlled code.</summary>
public sealed class WhatsMinerApi : IDisposable
{
    /// <summary>
    /// The client has an infinite Timeout because every call sets its own deadline through a linked
    /// cancellation token.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Maps each host to the hex SHA-256 of the first certificate it presented.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> pins = new();
    /// <summary>
    /// Holds one SemaphoreSlim(1,1) per IP; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new();
    /// <summary>
    /// Maps each IP to the fingerprint of the credentials that last logged in successfully; an
    /// absent entry means a login is needed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> sessions = new();
    /// <summary>
    /// The default provider returns null, so ReadWebAsync throws UnauthorizedAccessException until
    /// a real provider is assigned.
    /// </summary>
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    /// <summary>
    /// A supplied handler replaces the default one entirely, including its cookie store and
    /// certificate pinning.
    /// </summary>
    public WhatsMinerApi(HttpMessageHandler? handler = null)
    {
        // The host must be an IP literal. GetOrAdd stores the first certificate hash seen for that
        // host, so the first connection is accepted, and any later certificate with a different
        // hash is rejected.
        handler ??= new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new(),
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                request.RequestUri?.Host is { } host && certificate is not null &&
                IPAddress.TryParse(host, out _) &&
                pins.GetOrAdd(host, Convert.ToHexString(SHA256.HashData(certificate.RawData))) ==
                    Convert.ToHexString(SHA256.HashData(certificate.RawData))
        };
        http = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Requires STATUS "S" plus api_ver, fw_ver, platform and chip inside Msg.
    /// </summary>
    public static bool IsWhatsMiner(JsonObject d) => d["Msg"] is JsonObject m &&
        m["api_ver"] is not null && m["fw_ver"] is not null && m["platform"] is not null && m["chip"] is not null &&
        d["STATUS"]?.ToString() == "S";

    // Accept real firmware branding and modified page titles only when the
    // exact factory login controls are present; still no credentials needed.
    public static bool IsWhatsMinerPage(string html) =>
        Regex.IsMatch(html, @"<title>\s*WhatsMiner(?:_[a-z0-9-]+)?\s*-\s*LuCI\s*</title>", RegexOptions.IgnoreCase) &&
        Regex.IsMatch(html, @"\bname\s*=\s*[""']luci_username[""']", RegexOptions.IgnoreCase);

    /// <summary>
    /// Accepts a 200 or 403 reply and scans at most 256 KiB. It returns true as soon as both the
    /// title and the username field appear. Timeouts and transport errors are not caught here.
    /// </summary>
    public async Task<bool> IdentifyWebAsync(string ip, int milliseconds, CancellationToken token)
    {
        IpRange.Parse(ip);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(milliseconds);
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://" + ip + "/cgi-bin/luci/");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Forbidden)) return false;
        using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var page = new MemoryStream();
        var buffer = new byte[4096];
        // The read is clamped so the page never passes 256 KiB; with 260,000 bytes held, at most
        // 2,144 more are requested.
        for (int count; page.Length < 256 * 1024 &&
                            (count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, 256 * 1024 - page.Length)), stop.Token).ConfigureAwait(false)) > 0;)
        {
            page.Write(buffer, 0, count);
            // The whole page is decoded again after each chunk, so markers that straddle a chunk
            // boundary are still found; GetBuffer can be longer than the data, hence the explicit
            // length.
            if (IsWhatsMinerPage(Encoding.UTF8.GetString(page.GetBuffer(), 0, (int)page.Length))) return true;
        }
        return false;
    }

    /// <summary>
    /// When set, replaces the TCP query but still runs after the address and command checks.
    /// </summary>
    public Func<string, string, int, CancellationToken, Task<JsonObject>>? QueryOverride { get; set; }
    public async Task<JsonObject> QueryAsync(string ip, string command, int milliseconds, CancellationToken token)
    {
        IpRange.Parse(ip);
        // Only these five read commands are allowed.
        if (command is not ("get_version" or "get_miner_info" or "summary" or "pools" or "devs"))
            throw new ArgumentException("Read-only WhatsMiner command required.");
        if (QueryOverride is not null) return await QueryOverride(ip, command, milliseconds, token).ConfigureAwait(false);
        using var document = await MinerTcp.QueryAsync(ip, new { cmd = command }, milliseconds, token).ConfigureAwait(false);
        // Copies the document into a mutable JsonObject so the result outlives the disposed
        // JsonDocument; AsObject throws if the root is not an object.
        return JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
    }

    public async Task<string> ReadWebAsync(string ip, string path, CancellationToken token)
    {
        if (path is not ("/cgi-bin/luci/admin/network/btminer" or "/cgi-bin/luci/admin/status/btminerstatus" or "/cgi-bin/luci/admin/status/overview"))
            throw new ArgumentException("Unsupported read page.");
        // Re-identifies the device through get_version before any credentials are sent to it.
        if (!IsWhatsMiner(await QueryAsync(ip, "get_version", 2500, token).ConfigureAwait(false)))
            throw new InvalidDataException("Address no longer identifies as WhatsMiner.");
        // Serialises login and read per IP, so concurrent calls neither race on the sessions entry
        // nor log in twice.
        var gate = gates.GetOrAdd(ip, _ => new(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var login = Credentials(ip) ?? throw new UnauthorizedAccessException("Set WhatsMiner credentials in Settings.");
            // A change to either the user name or the password changes the fingerprint and forces
            // a fresh login. The NUL separator keeps "ab"+"c" distinct from "a"+"bc".
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(login.UserName + "\0" + login.Password)));
            if (!sessions.TryGetValue(ip, out var cached) || cached != fingerprint) await Login(ip, login, fingerprint, token).ConfigureAwait(false);
            var (status, body) = await Send(ip, path, null, token).ConfigureAwait(false);
            // A stale session is dropped and retried exactly once; a second rejection falls
            // through to the throw below.
            if (status is 401 or 403 || body.Contains("Authorization Required", StringComparison.Ordinal))
            {
                sessions.TryRemove(ip, out _);
                await Login(ip, login, fingerprint, token).ConfigureAwait(false);
                (status, body) = await Send(ip, path, null, token).ConfigureAwait(false);
            }
            if (status != 200 || body.Contains("Authorization Required", StringComparison.Ordinal))
                throw new UnauthorizedAccessException("WhatsMiner web login rejected. Check Settings.");
            return body;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Posts the LuCI login form; the resulting session cookie is kept by the handler's cookie
    /// container. The fingerprint is recorded only after a 200, 302 or 303 reply without
    /// "Authorization Required".
    /// </summary>
    private async Task Login(string ip, NetworkCredential c, string fingerprint, CancellationToken token)
    {
        var (status, body) = await Send(ip, "/cgi-bin/luci", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["luci_username"] = c.UserName,
            ["luci_password"] = c.Password
        }), token).ConfigureAwait(false);
        if (!(status == 200 || status is 302 or 303) || body.Contains("Authorization Required", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("WhatsMiner web login rejected. Check Settings.");
        sessions[ip] = fingerprint;
    }

    public async Task SubmitFormAsync(string ip, Dictionary<string, string> form, CancellationToken token)
    {
        // The random boundary makes a clash with submitted values unlikely.
        var boundary = "----BraroRia" + Guid.NewGuid().ToString("N");
        using var body = new MultipartFormDataContent(boundary);
        // Rewrites the header's boundary parameter to the bare string.
        body.Headers.ContentType!.Parameters.Single(p => p.Name == "boundary").Value = boundary;
        foreach (var pair in form)
        {
            // Field names are restricted to letters, digits, underscore and dot before they are
            // placed inside a quoted header parameter.
            if (!Regex.IsMatch(pair.Key, @"\A[a-zA-Z0-9_.]+\z")) throw new InvalidDataException("Unexpected pool form field.");
            var content = new StringContent(pair.Value, Encoding.UTF8);
            // Removing each part's Content-Type leaves only Content-Disposition on the part.
            content.Headers.ContentType = null;
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + pair.Key + "\"" };
            body.Add(content);
        }
        var (status, response) = await Send(ip, "/cgi-bin/luci/admin/network/btminer", body, token).ConfigureAwait(false);
        // A redirect after posting counts as accepted, just like a 200.
        if (!(status == 200 || status is 302 or 303))
            throw new IOException("WhatsMiner pool form was not accepted. Check readback before retrying.");
    }

    /// <summary>
    /// Uses GET when body is null and POST otherwise, with an 8 second deadline and a 2 MiB cap
    /// checked against both the declared length and the streamed bytes. Non-success statuses are
    /// returned rather than thrown.
    /// </summary>
    private async Task<(int status, string body)> Send(string ip, string path, HttpContent? body, CancellationToken token)
    {
        IpRange.Parse(ip);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(8000);
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "https://" + ip + path) { Content = body };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength > 2 * 1024 * 1024) throw new InvalidDataException("WhatsMiner page is too large.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(chunk, deadline.Token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + count > 2 * 1024 * 1024) throw new InvalidDataException("WhatsMiner page is too large.");
            buffer.Write(chunk, 0, count);
        }
        return ((int)response.StatusCode, Encoding.UTF8.GetString(buffer.ToArray()));
    }

    public void Dispose() { http.Dispose(); sessions.Clear(); pins.Clear(); }
}

public sealed class WhatsMinerConfigurationClient : IPoolConfigurationTransport
{
    /// <summary>
    /// Snapshots hold, per IP, the pool state from the last ReadAsync; SubmitPoolsAsync compares
    /// against them.
    /// </summary>
    private WhatsMinerApi api; private readonly ConcurrentDictionary<string, JsonObject> snapshots = new();
    public WhatsMinerConfigurationClient(WhatsMinerApi api) => this.api = api;

    /// <summary>
    /// Only double-quoted attributes are matched. Keys are case-insensitive and values are
    /// HTML-decoded. A repeated key within one tag makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> Attributes(string tag) =>
        Regex.Matches(tag, @"(?<key>[a-zA-Z0-9_.-]+)\s*=\s*""(?<value>[^""]*)""")
             .ToDictionary(m => m.Groups["key"].Value, m => WebUtility.HtmlDecode(m.Groups["value"].Value), StringComparer.OrdinalIgnoreCase);

    public static (JsonObject desired, Dictionary<string, string> form) ParseForm(string html)
    {
        if (!Regex.IsMatch(html, @"<form[^>]+action=""/cgi-bin/luci/admin/network/btminer""", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsupported WhatsMiner pool page.");
        var form = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var a = Attributes(input.Value);
            // Inputs without a value attribute are skipped, and later duplicates overwrite earlier
            // ones. cbi.apply is excluded here and set again further down.
            if (a.TryGetValue("name", out var name) && a.TryGetValue("value", out var value) && name != "cbi.apply") form[name] = value;
        }
        // If the select is absent, the options group is empty and selected stays null, which
        // triggers the throw below.
        var select = Regex.Match(html, @"<select[^>]+name=""cbid.pools.default.coin_type""[^>]*>(?<options>[\s\S]*?)</select>", RegexOptions.IgnoreCase);
        string? selected = null;
        foreach (Match option in Regex.Matches(select.Groups["options"].Value, @"<option\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var a = Attributes(option.Value);
            // Matches "selected" anywhere in the tag; if several options match, the last one wins.
            if (option.Value.Contains("selected", StringComparison.OrdinalIgnoreCase) && a.TryGetValue("value", out var value)) selected = value;
        }
        // The form needs a selected coin type, a 32-hex-digit token and cbi.submit equal to "1".
        if (selected is null || !form.TryGetValue("token", out var token) || !Regex.IsMatch(token, "^[a-fA-F0-9]{32}$") || form.GetValueOrDefault("cbi.submit") != "1")
            throw new InvalidDataException("WhatsMiner pool form is incomplete.");
        var pools = new JsonArray();
        var expected = new HashSet<string> { "token", "cbi.submit" };
        // Slots 1 to 3 each need url, user and pw; pw is exposed as "pass" in the desired JSON.
        for (int i = 1; i <= 3; i++)
        {
            var p = new JsonObject();
            foreach (var (field, json) in new[] { ("url", "url"), ("user", "user"), ("pw", "pass") })
            {
                var k = $"cbid.pools.default.pool{i}{field}"; expected.Add(k);
                if (!form.TryGetValue(k, out var value)) throw new InvalidDataException("WhatsMiner pool fields are incomplete.");
                p[json] = value;
            }
            pools.Add(p);
        }
        // Any field outside token, cbi.submit and the nine pool fields rejects the page, so
        // unknown firmware settings are never posted back blindly.
        if (form.Keys.Any(k => !expected.Contains(k))) throw new InvalidDataException("Unexpected WhatsMiner configuration fields; unsupported firmware.");
        form["cbid.pools.default.coin_type"] = selected; form["cbi.apply"] = "Save & Apply";
        return (new JsonObject { ["pools"] = pools, ["coin_type"] = selected }, form);
    }

    public void ValidatePlan(string ip, JsonObject desired)
    {
        if (desired["pools"] is not JsonArray pools || pools.Count != 3)
            throw new ArgumentException("WhatsMiner requires all three pool slots.");
        foreach (var pool in pools)
        {
            foreach (var name in new[] { "url", "user", "pass" })
            {
                // Each field must be a JSON value whose text is at most 256 characters with no
                // control characters; numbers pass and are used as their text.
                if (pool?[name] is JsonValue && pool[name]!.ToString().Length <= 256 &&
                    !pool[name]!.ToString().Any(char.IsControl)) continue;
                throw new ArgumentException("WhatsMiner pool fields must be at most 256 characters without control characters.");
            }
        }
    }

    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        var desired = ParseForm(await api.ReadWebAsync(ip, "/cgi-bin/luci/admin/network/btminer", token).ConfigureAwait(false)).desired;
        // Stores a deep clone, so a caller's edits to the returned object cannot alter the
        // snapshot.
        snapshots[ip] = (JsonObject)desired.DeepClone(); return desired;
    }

    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // Validation runs before any network call.
        ValidatePlan(ip, new JsonObject { ["pools"] = pools.DeepClone() });
        var page = ParseForm(await api.ReadWebAsync(ip, "/cgi-bin/luci/admin/network/btminer", token).ConfigureAwait(false));
        // A missing snapshot or any difference from the fresh page throws, and nothing is sent.
        if (!snapshots.TryGetValue(ip, out var old) || !JsonNode.DeepEquals(old, page.desired)) throw new Antminer.PoolSubmissionNotSentException("WhatsMiner configuration changed. Review again.");
        // pools[0] to pools[2] fill form slots 1 to 3. The token and coin type come from the
        // freshly read page.
        for (int i = 0; i < 3; i++)
        {
            page.form[$"cbid.pools.default.pool{i + 1}url"] = pools[i]!["url"]!.ToString();
            page.form[$"cbid.pools.default.pool{i + 1}user"] = pools[i]!["user"]!.ToString();
            page.form[$"cbid.pools.default.pool{i + 1}pw"] = pools[i]!["pass"]!.ToString();
        }
        await api.SubmitFormAsync(ip, page.form, token).ConfigureAwait(false);
    }
}
