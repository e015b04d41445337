/*
 * Talks to iPollo miners' LuCI web interface over HTTP. It recognises a device by its page
 * markers, logs in with credentials supplied per address, and makes ubus JSON-RPC calls to read
 * status and to stage, check, apply, confirm, commit and reload pool settings. Logins are cached
 * per IP and serialised by a per-session gate, so concurrent calls share one login. Reads retry
 * once after a rejected session, while writes are sent at most once. Before applying, the pending
 * uci changes are checked against the reviewed pool values, and nothing is applied if they differ.
 */
using BraroRia.Core;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BraroRia.Miners.IPollo;

public sealed class IPolloApi : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Keyed by the IP string with ordinal comparison. Entries are only removed by Dispose;
    /// Invalidate just blanks them.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// An empty Id means no usable login. Fingerprint ties the cached Id to the credential that
    /// produced it, and Gate lets only one login run per address.
    /// </summary>
    private sealed class Session { public string Id = "", Fingerprint = ""; public DateTimeOffset Until; public readonly SemaphoreSlim Gate = new(1, 1); }
    /// <summary>
    /// The default returns null for every address, so Login throws until a real callback is set.
    /// </summary>
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    public IPolloApi(HttpMessageHandler? handler = null)
    {
        // Redirects are disabled so Login can see the 302/303 after posting credentials. The
        // cookie container carries LuCI's cookie from that POST to the follow-up GET and later
        // requests.
        var metered = handler ?? new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, CookieContainer = new(), ConnectTimeout = TimeSpan.FromSeconds(3) };
        // The client timeout is infinite because every request gets its own deadline from a linked
        // token in IdentifyAsync or Send.
        http = new(metered) { Timeout = Timeout.InfiniteTimeSpan };
    }
    /// <summary>
    /// Both the static asset path and the exact LuCI title must appear, so an ordinary LuCI router
    /// page does not match.
    /// </summary>
    public static bool IsIPollo(string html) => html.Contains("/luci-static/ipolloeth/", StringComparison.OrdinalIgnoreCase) &&
        Regex.IsMatch(html, "<title>\\s*iPollo\\s*-\\s*LuCI\\s*</title>", RegexOptions.IgnoreCase);
    public async Task<bool> IdentifyAsync(string ip, int milliseconds, CancellationToken token)
    {
        IpRange.Parse(ip);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(milliseconds);
        using var request = new HttpRequestMessage(HttpMethod.Get, "http://" + ip + "/cgi-bin/luci/");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        // A 403 body is still inspected, so a protected page can be recognised; any other status
        // is not iPollo.
        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Forbidden) return false;
        await using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var memory = new MemoryStream(); var buffer = new byte[4096]; int count;
        // At most 262144 bytes are read, and each read is capped to the space left. For example,
        // with 260000 bytes stored, the next read asks for at most 2144.
        while (memory.Length < 262144 && (count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, 262144 - memory.Length)), stop.Token).ConfigureAwait(false)) > 0)
        {
            memory.Write(buffer, 0, count);
            // The whole buffer is decoded again after each chunk, so markers split across chunks
            // are still found, and the method returns as soon as they are.
            if (IsIPollo(Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length))) return true;
        }
        return false;
    }
    private async Task<string> Login(string ip, CancellationToken token)
    {
        // The gate is taken before the cache is checked, so a second caller waits and then reuses
        // the first caller's login. It is released in finally even when login throws.
        var session = sessions.GetOrAdd(ip, _ => new()); await session.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var credential = Credentials(ip) ?? throw new UnauthorizedAccessException("Set iPollo credentials in Settings.");
            // The NUL separator keeps user "ab" with password "c" distinct from "a" with "bc".
            // Only the hash is kept, and changing either value forces a new login.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential.UserName + "\0" + credential.Password)));
            if (session.Id.Length > 0 && session.Fingerprint == fingerprint && session.Until > DateTimeOffset.UtcNow) return session.Id;
            // The address is re-identified before credentials are posted to it.
            if (!await IdentifyAsync(ip, 3000, token).ConfigureAwait(false)) throw new InvalidDataException("Address no longer identifies as iPollo.");
            var fields = new Dictionary<string, string> { ["luci_username"] = credential.UserName, ["luci_password"] = credential.Password };
            var (code, body) = await Send(ip, "/cgi-bin/luci/", new FormUrlEncodedContent(fields), 5000, token).ConfigureAwait(false);
            // Because redirects are off, the redirect after login is followed by hand with a GET
            // to the same page.
            if (code is 302 or 303) (code, body) = await Send(ip, "/cgi-bin/luci/", null, 5000, token).ConfigureAwait(false);
            var id = Regex.Match(body, "\"sessionid\"\\s*:\\s*\"(?<id>[a-fA-F0-9]{32})\"");
            if (code != 200 || !IsIPollo(body) || !id.Success) throw new UnauthorizedAccessException("iPollo login rejected. Check Settings.");
            // A session is reused for five minutes unless Invalidate clears it earlier.
            session.Id = id.Groups["id"].Value; session.Fingerprint = fingerprint; session.Until = DateTimeOffset.UtcNow.AddMinutes(5);
            return session.Id;
        } finally { session.Gate.Release(); }
    }
    public async Task<JsonObject> DeviceInfoAsync(string ip, CancellationToken token)
    {
        // The returned id is not used here. This GET relies on state the handler keeps from login,
        // such as the cookie container of the default handler.
        await Login(ip, token).ConfigureAwait(false);
        var (code, body) = await Send(ip, "/cgi-bin/luci/admin/ipollo_main/ipollo_devinfo/cmapi", null, 5000, token).ConfigureAwait(false);
        // A 401 or 403 leads to one fresh login and one repeated request. A second failure falls
        // through to the status check below.
        if (code is 401 or 403) { Invalidate(ip); await Login(ip, token).ConfigureAwait(false); (code, body) = await Send(ip, "/cgi-bin/luci/admin/ipollo_main/ipollo_devinfo/cmapi", null, 5000, token).ConfigureAwait(false); }
        if (code != 200) throw new IOException("iPollo device information is unavailable.");
        return JsonNode.Parse(body) as JsonObject ?? throw new InvalidDataException("Unsupported iPollo device response.");
    }
    public Task<JsonObject> ReadAsync(string ip, string obj, string method, JsonObject args, CancellationToken token)
    {
        // This is an allow-list of read-only calls. uci get is accepted only for the cgminer
        // config; for example, args {"config":"network"} is refused.
        if (!(obj == "ipolloeth" && method is "getSummary" or "getPools" or "getDevs") && !(obj == "system" && method == "board") &&
            !(obj == "luci-rpc" && method == "getNetworkDevices") && !(obj == "uci" && method == "changes") && !(obj == "uci" && method == "get" && args["config"]?.ToString() == "cgminer"))
            throw new ArgumentException("Unsupported iPollo read operation.");
        return Rpc(ip, obj, method, args, false, token);
    }
    public Task<JsonObject> StagePoolsAsync(string ip, JsonObject values, CancellationToken token)
    {
        // Keys must match names such as eth_pool2user or etc_pool3pw, and values must be scalars.
        // An empty object is rejected.
        if (values.Count == 0 || values.Any(p => !Regex.IsMatch(p.Key, "^(etc|eth)_pool[123](url|user|pw)$") || p.Value is not JsonValue))
            throw new ArgumentException("Only iPollo pool fields can be written.");
        // values is deep-cloned because a JsonNode that already has a parent cannot be attached to
        // another object.
        return Rpc(ip, "uci", "set", new JsonObject { ["config"] = "cgminer", ["section"] = "default", ["values"] = values.DeepClone() }, true, token);
    }
    public Task<JsonObject> CommitPoolsAsync(string ip, CancellationToken token) => Rpc(ip, "uci", "commit", new JsonObject { ["config"] = "cgminer" }, true, token);
    public async Task<bool> CanCommitPoolsAsync(string ip, CancellationToken token)
    {
        var result = await Rpc(ip, "session", "access", new JsonObject { ["scope"] = "ubus", ["object"] = "uci", ["function"] = "commit" }, false, token).ConfigureAwait(false);
        // A missing access field throws instead of defaulting to false.
        return result["access"]?.GetValue<bool>() ?? throw new InvalidDataException("iPollo save permissions could not be checked.");
    }
    public async Task ApplyStagedPoolsAsync(string ip, JsonObject expected, CancellationToken token)
    {
        var pending = await ReadAsync(ip, "uci", "changes", new JsonObject(), token).ConfigureAwait(false);
        if (!OnlyPoolChanges(pending, expected))
            throw new InvalidOperationException("iPollo pending edits differ from this reviewed pool change. Nothing was applied.");
        // With rollback set, the device expects ConfirmPoolsAsync within the 60-second timeout;
        // otherwise the applied changes are reverted.
        await Rpc(ip, "uci", "apply", new JsonObject { ["timeout"] = 60, ["rollback"] = true }, true, token).ConfigureAwait(false);
    }
    public Task<JsonObject> ConfirmPoolsAsync(string ip, CancellationToken token) => Rpc(ip, "uci", "confirm", new JsonObject(), true, token);
    public static bool OnlyPoolChanges(JsonObject pending, JsonObject expected)
    {
        // Key names are checked again here, so an expected object that StagePoolsAsync would
        // refuse never matches.
        if (expected.Count == 0 || expected.Any(p => !Regex.IsMatch(p.Key, "^(etc|eth)_pool[123](url|user|pw)$"))) return false;
        // Pending changes must touch only the cgminer config, with exactly one action per expected
        // key.
        if (pending["changes"] is not JsonObject changes || changes.Count != 1 || changes["cgminer"] is not JsonArray actions || actions.Count != expected.Count) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in actions)
        {
            // Each action must have the form ["set","default",key,value].
            if (action is not JsonArray change || change.Count != 4 || change[0]?.ToString() != "set" || change[1]?.ToString() != "default") return false;
            var key = change[2]?.ToString() ?? "";
            // Duplicate keys fail, and so does any value differing from the expected one. For
            // example, expected {"eth_pool1url":"x"} matches only
            // [["set","default","eth_pool1url","x"]].
            if (!seen.Add(key) || !expected.TryGetPropertyValue(key, out var value) || !JsonNode.DeepEquals(value, change[3])) return false;
        }
        return true;
    }
    public Task<JsonObject> ReloadMinerAsync(string ip, CancellationToken token)
    {
        var args = new JsonObject { ["name"] = "cgminer", ["action"] = "reload" };
        return Rpc(ip, "luci", "setInitAction", args, true, token);
    }
    /// <summary>
    /// This runs outside the gate and keeps Fingerprint, so the next Login performs a full login
    /// again.
    /// </summary>
    private void Invalidate(string ip) { if (sessions.TryGetValue(ip, out var session)) { session.Id = ""; session.Until = default; } }
    private async Task<JsonObject> Rpc(string ip, string obj, string method, JsonObject args, bool write, CancellationToken token)
    {
        // Reads get two attempts and writes one, so a write is never re-sent after an auth
        // failure.
        for (var attempt = 0; attempt < (write ? 1 : 2); attempt++)
        {
            var id = await Login(ip, token).ConfigureAwait(false);
            // ubus call params are [session id, object, method, arguments]. The arguments are
            // cloned so the caller's object keeps its parent.
            var envelope = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "call", ["params"] = new JsonArray(id, obj, method, args.DeepClone()) };
            var (code, body) = await Send(ip, "/ubus/", new StringContent(envelope.ToJsonString(), Encoding.UTF8, "application/json"), write ? 10000 : 5000, token).ConfigureAwait(false);
            // HTTP 401/403 on a read's first attempt clears the session and retries; in every
            // other case it throws.
            if (code is 401 or 403) { if (!write && attempt == 0) { Invalidate(ip); continue; } throw new UnauthorizedAccessException("iPollo session rejected. Check Settings."); }
            var response = JsonNode.Parse(body) as JsonObject;
            // RPC error -32002 or status 6 in the result is handled like a rejected session, but
            // only on a read's first attempt.
            if ((code is 401 or 403 || response?["error"]?["code"]?.ToString() == "-32002" || response?["result"]?[0]?.ToString() == "6") && !write && attempt == 0) { Invalidate(ip); continue; }
            // Success needs HTTP 200, no error member and a result array whose first element is 0.
            if (code != 200 || response?["error"] != null || response?["result"] is not JsonArray result || result.Count == 0 || result[0]?.ToString() != "0")
                throw new IOException($"iPollo {obj}.{method} rejected (HTTP {code}, RPC {response?["error"]?["code"]?.ToString() ?? "none"}, status {response?["result"]?[0]?.ToString() ?? "missing"}). Check login and firmware compatibility.");
            // For writes, a second element whose result is false or 1 is treated as a refused
            // miner action. A call with no object payload returns an empty object.
            if (result.Count > 1 && result[1] is JsonObject second) { if (write && second["result"] is JsonValue action && action.ToString() is "false" or "1") throw new IOException("iPollo did not accept the miner action."); return second; }
            return new();
        }
        // Reached only when both read attempts ended in an invalidated session.
        throw new UnauthorizedAccessException("iPollo session expired. Check Settings.");
    }
    private async Task<(int, string)> Send(string ip, string path, HttpContent? body, int milliseconds, CancellationToken token)
    {
        IpRange.Parse(ip); using var stop = CancellationTokenSource.CreateLinkedTokenSource(token); stop.CancelAfter(milliseconds);
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "http://" + ip + path) { Content = body };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        // A declared length over 2 MiB is refused before the body is read. The loop below also
        // counts the bytes actually received, for bodies with no length header.
        if (response.Content.Headers.ContentLength > 2097152) throw new InvalidDataException("iPollo response too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var memory = new MemoryStream(); var buffer = new byte[8192]; int count;
        while ((count = await stream.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0) { if (memory.Length + count > 2097152) throw new InvalidDataException("iPollo response too large."); memory.Write(buffer, 0, count); }
        return ((int)response.StatusCode, Encoding.UTF8.GetString(memory.ToArray()));
    }
    /// <summary>
    /// Cached sessions are dropped with the client, so their gates are not reused after disposal.
    /// </summary>
    public void Dispose() { http.Dispose(); sessions.Clear(); }
}
