/*
 * Talks HTTP to a Goldshell web API: it reads a fixed allowlist of /mcb endpoints, writes pool
 * settings, and logs in on demand. Sessions are kept per IP in a concurrent dictionary, and each
 * session has a semaphore so concurrent callers share one login. A cached JWT is reused for ten
 * minutes, and only while the credentials still hash to the same fingerprint. SendAsync turns 401
 * and 403 into UnauthorizedAccessException. GetAsync and ReadTelemetryAsync catch that exception
 * to retry once with a login, and response bodies are capped at 1 MiB.
 */
using System.Collections.Concurrent; using System.Net; using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text; using System.Text.Encodings.Web; using System.Text.Json; using System.Text.Json.Nodes; using BraroRia.Core;
namespace BraroRia.Miners.Goldshell;
public sealed class GoldshellApi : IDisposable
{
    /// <summary>
    /// Token is null until a login succeeds or after a rejection clears it. Until is the UTC
    /// expiry, and Gate serializes logins for one IP.
    /// </summary>
    private sealed class Session { public string? Token; public DateTimeOffset Until; public readonly SemaphoreSlim Gate = new(1,1); public string Fingerprint = ""; }
    private readonly HttpClient http; private readonly ConcurrentDictionary<string, Session> sessions = new();
    /// <summary>
    /// The default returns null, which makes any login throw until a caller supplies credentials
    /// per IP.
    /// </summary>
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    /// <summary>
    /// The client timeout is infinite because each request gets its own deadline in SendAsync.
    /// Redirects and proxies are disabled, and connecting is limited to 3 seconds.
    /// </summary>
    public GoldshellApi(HttpMessageHandler? handler = null) { var h = handler ?? new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(3) }; http = new HttpClient(h) { Timeout = Timeout.InfiniteTimeSpan }; }
    /// <summary>
    /// All three checks must pass: a model starting with "Goldshell-", a firmware key, and either
    /// mcbversion or hardware.
    /// </summary>
    public static bool IsGoldshell(JsonNode? status) => status is JsonObject o && o["model"]?.ToString().StartsWith("Goldshell-", StringComparison.OrdinalIgnoreCase) == true && o.ContainsKey("firmware") && (o.ContainsKey("mcbversion") || o.ContainsKey("hardware"));
    public static string EncodePassword(string password)
    {
        using var aes = Aes.Create(); aes.Key = Encoding.UTF8.GetBytes("!!!!!!!!!!!!!!!!"); aes.IV = new byte[16]; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
        // The password is zero-padded to a multiple of 16 bytes. For example, 5 bytes become 16
        // and 17 bytes become 32. An empty password yields an empty string.
        var block = Encoding.UTF8.GetBytes(password); var padded = new byte[(block.Length + 15) / 16 * 16]; block.CopyTo(padded, 0);
        // The result is lowercase hex, 32 characters per block.
        try { return Convert.ToHexString(aes.EncryptCbc(padded, aes.IV, PaddingMode.None)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(block); CryptographicOperations.ZeroMemory(padded); }
    }
    private async Task<string> LoginAsync(string ip, CancellationToken token)
    {
        var login = Credentials(ip) ?? throw new UnauthorizedAccessException("Set Goldshell credentials in Settings.");
        // Hashing user and password with a NUL separator lets a credential change invalidate the
        // cached token without storing the password.
        var session = sessions.GetOrAdd(ip, _ => new()); var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{login.UserName}\0{login.Password}")));
        await session.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (session.Token is not null && session.Fingerprint == fingerprint && session.Until > DateTimeOffset.UtcNow) return session.Token;
            // The identity is reconfirmed before credentials are sent to the address.
            if (!IsGoldshell(await GetAsync(ip, "status", false, token).ConfigureAwait(false))) throw new InvalidDataException("The address no longer identifies as a supported Goldshell miner.");
            var body = $"username={Uri.EscapeDataString(login.UserName)}&password={EncodePassword(login.Password)}&cipher=true";
            JsonNode? answer;
            try { answer = await SendAsync(ip, HttpMethod.Get, "/user/login?" + body, null, null, 5000, token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException) { throw new UnauthorizedAccessException("Goldshell login rejected. Check its profile in Settings."); }
            // Empty or oversized tokens over 8192 characters are refused. Session fields are set
            // only on success.
            var jwt = answer?["JWT Token"]?.ToString(); if (string.IsNullOrWhiteSpace(jwt) || jwt.Length > 8192) throw new UnauthorizedAccessException("Goldshell login did not return a valid session. Check Settings."); session.Token = jwt; session.Fingerprint = fingerprint; session.Until = DateTimeOffset.UtcNow.AddMinutes(10); return jwt;
        }
        finally { session.Gate.Release(); }
    }
    public async Task<JsonNode?> GetAsync(string ip, string endpoint, bool authenticated, CancellationToken token, int timeoutMs = 3000)
    {
        // Only these read paths are allowed, because the endpoint text is appended straight into
        // the URL.
        var safe = endpoint is "status" or "setting" or "pools" or "ip" or "cgminer?cgminercmd=devs"; if (!safe) throw new ArgumentException("Unsupported read endpoint.");
        var jwt = authenticated ? await LoginAsync(ip, token).ConfigureAwait(false) : null;
        try { return await SendAsync(ip, HttpMethod.Get, "/mcb/" + endpoint, null, jwt, timeoutMs, token).ConfigureAwait(false); }
        catch (UnauthorizedAccessException) when (authenticated) { if (sessions.TryGetValue(ip, out var stale)) stale.Token = null; jwt = await LoginAsync(ip, token).ConfigureAwait(false); return await SendAsync(ip, HttpMethod.Get, "/mcb/" + endpoint, null, jwt, timeoutMs, token).ConfigureAwait(false); }
    }
    public async Task<JsonNode?> ReadTelemetryAsync(string ip, string endpoint, CancellationToken token)
    {
        // Anonymous access is tried first, and a login happens only when the miner answers 401 or
        // 403.
        try { return await GetAsync(ip, endpoint, false, token).ConfigureAwait(false); }
        catch (UnauthorizedAccessException) { return await GetAsync(ip, endpoint, true, token).ConfigureAwait(false); }
    }
    public async Task PutPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        // A PUT always logs in first, and its response body is discarded.
        var jwt = await LoginAsync(ip, token).ConfigureAwait(false); await SendAsync(ip, HttpMethod.Put, "/mcb/pools", pools, jwt, 10000, token).ConfigureAwait(false);
    }
    private async Task<JsonNode?> SendAsync(string ip, HttpMethod method, string path, JsonNode? body, string? jwt, int timeoutMs, CancellationToken token)
    {
        // The linked source cancels after timeoutMs or with the caller's token, and it covers both
        // headers and body streaming.
        IpRange.Parse(ip); using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(timeoutMs);
        using var request = new HttpRequestMessage(method, "http://" + ip + path); if (jwt is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8, "application/json");
        // Reading headers first lets the body be streamed and size-checked instead of buffered
        // whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("Goldshell API login required.");
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Goldshell API returned HTTP " + (int)response.StatusCode + ".");
        // A declared length is rejected early. The loop below enforces the same cap when the
        // length is absent or wrong.
        if (response.Content.Headers.ContentLength is > 1_048_576) throw new InvalidDataException("Goldshell response is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false); using var memory = new MemoryStream(); var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) > 0) { if (memory.Length + read > 1_048_576) throw new InvalidDataException("Goldshell response is too large."); memory.Write(buffer, 0, read); }
        return method == HttpMethod.Put ? null : JsonNode.Parse(memory.ToArray());
    }
    /// <summary>
    /// Clearing sessions drops every cached token, and the semaphores are not disposed.
    /// </summary>
    public void Dispose() { http.Dispose(); sessions.Clear(); }
}
