/*
 * Talks HTTP to an iBeLink miner's web interface at a given IP. It checks that the landing page
 * looks like the expected firmware, logs in with credentials that the Credentials callback
 * supplies per IP, then reads or posts a small fixed set of endpoints with the returned JWT as a
 * bearer token. Tokens are cached per IP for five minutes, together with a hash of the
 * credentials, so a changed login forces a new login. Reads and pool updates for the same IP run
 * one at a time under a per-IP semaphore, and every request goes through Send, which applies a
 * per-call timeout and a 2 MiB response cap.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BraroRia.Core;
using System.Net;

namespace BraroRia.Miners.IBeLink;

public sealed class IBeLinkApi : IDisposable
{
    /// <summary>
    /// Login compares Fingerprint before reusing Token, so editing the credentials for an IP
    /// invalidates its cached token.
    /// </summary>
    private sealed record Session(string Token, string Fingerprint, DateTimeOffset Expires);

    private readonly HttpClient http;
    private readonly ConcurrentDictionary<string, Session> sessions = new();
    /// <summary>
    /// One semaphore per IP, created on first use and never removed; it keeps each device's
    /// login-then-request sequences from interleaving.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new();
    /// <summary>
    /// Maps a device IP to its login. A null result makes Login throw, and the default returns null
    /// for every IP.
    /// </summary>
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    public IBeLinkApi(HttpMessageHandler? handler = null)
    {
        // With redirects off, a redirect status reaches the caller unchanged. The client timeout
        // is infinite because Send cancels each call through its own linked token source.
        http = new(handler ?? new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = true }){ Timeout = Timeout.InfiniteTimeSpan };
    }
    /// <summary>
    /// All three markers must be present: the title and references to both the auth and updatePools
    /// endpoints.
    /// </summary>
    public static bool IsIBeLink(string html) => System.Text.RegularExpressions.Regex.IsMatch(html, "<title>\\s*iBeLinkApp\\s*</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
        && html.Contains("/api/auth", StringComparison.Ordinal) && html.Contains("/api/updatePools", StringComparison.Ordinal);
    public async Task<bool> IdentifyAsync(string ip, int timeout, CancellationToken token)
    {
        var r = await Send(ip, "/", null, null, timeout, token).ConfigureAwait(false);
        return r.Status == 200 && IsIBeLink(r.Text);
    }
    /// <summary>
    /// Callers hold the IP's gate. A cached token is returned if it is unexpired and its
    /// fingerprint matches; otherwise the device is identified again, credentials are posted as a
    /// form, and the reply is validated.
    /// </summary>
    private async Task<string> Login(string ip, CancellationToken token)
    {
        var c = Credentials(ip) ?? throw new UnauthorizedAccessException("Set the iBeLink login in Settings.");
        // The NUL separator keeps pairs such as "ab"/"c" and "a"/"bc" from producing the same
        // hash.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.UserName + "\0" + c.Password)));
        if (sessions.TryGetValue(ip, out var s) && s.Expires > DateTimeOffset.UtcNow && s.Fingerprint == fingerprint) return s.Token;
        if (!await IdentifyAsync(ip, 3000, token).ConfigureAwait(false)) throw new InvalidDataException("Unsupported iBeLink firmware identity.");
        using var body = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = c.UserName, ["password"] = c.Password });
        var r = await Send(ip, "/api/auth", body, null, 6000, token).ConfigureAwait(false);
        JsonObject? j;
        try { j = JsonNode.Parse(r.Text) as JsonObject; }
        catch { throw new UnauthorizedAccessException("iBeLink login rejected."); }
        var jwt = j?["jwt"]?.ToString() ?? "";
        // The token must be 10 to 8192 characters with no whitespace, because it is placed
        // directly in the Authorization header.
        if (r.Status != 200 || j?["success"]?.ToString() != "true" || jwt.Length < 10 || jwt.Length > 8192 || jwt.Any(char.IsWhiteSpace)) throw new UnauthorizedAccessException("iBeLink login rejected. Check Settings.");
        // The five-minute lifetime is only local. If the device drops the session sooner,
        // ReadTextAsync detects it and retries once.
        sessions[ip] = new(jwt, fingerprint, DateTimeOffset.UtcNow.AddMinutes(5));
        return jwt;
    }
    public async Task<string> ReadTextAsync(string ip, string path, CancellationToken token)
    {
        if (path is not ("/api/overview" or "/api/getPools" or "/status")) throw new ArgumentException("Read endpoint is not supported.");
        var gate = gates.GetOrAdd(ip, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var jwt = await Login(ip, token).ConfigureAwait(false);
            var response = await Send(ip, path, null, jwt, 6000, token).ConfigureAwait(false);
            // A 401 or 403, or a /status page without the status box, counts as a stale session.
            // The cache is dropped, Login runs once more and the request is repeated once. A
            // second failure falls through to the status check below.
            if (response.Status is 401 or 403 || (path == "/status" && !response.Text.Contains("main-status-box", StringComparison.Ordinal)))
            {
                sessions.TryRemove(ip, out _);
                jwt = await Login(ip, token).ConfigureAwait(false);
                response = await Send(ip, path, null, jwt, 6000, token).ConfigureAwait(false);
            }
            if (response.Status != 200) throw new HttpRequestException($"iBeLink read failed (HTTP {response.Status}).");
            return response.Text;
        }
        finally { gate.Release(); }
    }
    public async Task<JsonObject> ReadJsonAsync(string ip, string path, CancellationToken token)
    {
        var data = JsonNode.Parse(await ReadTextAsync(ip, path, token).ConfigureAwait(false)) as JsonObject ?? throw new InvalidDataException("Invalid iBeLink data.");
        if (data["success"]?.ToString() != "true") throw new InvalidDataException("iBeLink did not return successful data.");
        return data;
    }
    public async Task UpdatePoolsAsync(string ip, Dictionary<string, string> fields, CancellationToken token)
    {
        // The count check and the set equality together demand exactly Pool1..3, UserName1..3 and
        // Password1..3, with nothing missing and nothing extra.
        var required = Enumerable.Range(1, 3).SelectMany(i => new[] { $"Pool{i}", $"UserName{i}", $"Password{i}" }).ToHashSet();
        if (fields.Count != 9 || !required.SetEquals(fields.Keys)) throw new ArgumentException("Only the three existing iBeLink pool slots can be updated.");
        var gate = gates.GetOrAdd(ip, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var jwt = await Login(ip, token).ConfigureAwait(false);
            using var body = new FormUrlEncodedContent(fields);
            var r = await Send(ip, "/api/updatePools", body, jwt, 10000, token).ConfigureAwait(false);
            // Unlike reads, there is no re-login retry here: the request is a write, and any
            // non-success reply is reported.
            if (r.Status != 200 || JsonNode.Parse(r.Text)?["success"]?.ToString() != "true") throw new IOException("iBeLink submission was not acknowledged; check saved settings before retrying.");
        }
        finally { gate.Release(); }
    }
    private async Task<(int Status, string Text)> Send(string ip, string path, HttpContent? body, string? jwt, int timeout, CancellationToken token)
    {
        // The return value is unused; the call is made only for the checking that IpRange.Parse
        // does on ip before it goes into the URL.
        IpRange.Parse(ip);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(timeout);
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, $"http://{ip}{path}") { Content = body };
        if (jwt != null) request.Headers.Authorization = new("Bearer", jwt);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        // The declared length is checked up front, and the count is checked again while reading
        // because the header can be absent or wrong.
        if (response.Content.Headers.ContentLength > 2 * 1024 * 1024) throw new InvalidDataException("iBeLink response too large.");
        using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[8192]; int n;
        while ((n = await stream.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0)
        {
            if (data.Length + n > 2 * 1024 * 1024) throw new InvalidDataException("iBeLink response too large.");
            data.Write(buffer, 0, n);
        }
        // The body is always decoded as UTF-8, whatever charset the response declares.
        return ((int)response.StatusCode, Encoding.UTF8.GetString(data.ToArray()));
    }
    public void Dispose() => http.Dispose();
}
