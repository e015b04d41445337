/*
 * Talks to an IceRiver controller over HTTP. IdentifyControllerAsync fingerprints the web UI by
 * hashing two static files, while every other call is a form POST through SendAsync. SendAsync
 * enforces a per-call deadline, a 1 MiB body cap and the controller's error code. Operations that
 * change the miner first run AuthenticateAsync, which re-reads the overview, re-checks identity
 * and the optional MAC, then logs in with credentials from the Credentials callback. The default
 * handler's cookie container keeps cookies across these requests.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;

namespace BraroRia.Miners.IceRiver;

public sealed class IceRiverApi : IDisposable {
    private readonly HttpClient http;
    public Func<string, NetworkCredential?> Credentials { get; set; } = _ => null;
    /// <summary>
    /// Redirects and proxies are off. The client timeout is infinite because each call sets its own
    /// deadline through a linked token.
    /// </summary>
    public IceRiverApi(HttpMessageHandler? handler = null) =>
        http = new HttpClient(handler ?? new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(3), CookieContainer = new CookieContainer() })
            { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// All five checks must hold: a recognised softver1, a firmver1 starting with BOOT, a pools
    /// array, and both mac and rtpow keys.
    /// </summary>
    public static bool IsIceRiver(JsonNode? d) => d is JsonObject o && IsFirmwareIdentity(o["softver1"]?.ToString())
        && (o["firmver1"]?.ToString().StartsWith("BOOT", StringComparison.OrdinalIgnoreCase) ?? false)
        && o["pools"] is JsonArray && o.ContainsKey("mac") && o.ContainsKey("rtpow");
    /// <summary>
    /// Accepts an ICM prefix, or 7 to 40 hex characters followed by _ks, a digit, optional letters
    /// or digits, and _miner.
    /// </summary>
    public static bool IsFirmwareIdentity(string? version) => version?.StartsWith("ICM", StringComparison.OrdinalIgnoreCase) == true
        || Regex.IsMatch(version ?? "", "^[0-9a-f]{7,40}_ks[0-9][a-z0-9]*_miner$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Compares the upper-case hex SHA-256 of the body with fixed digests. index.js accepts either
    /// of two digests, and any other path is false.
    /// </summary>
    public static bool IsKnownControllerAsset(string path, byte[] bytes) => path switch {
        "/nav_logo.png" => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
            == "E8200586082FC8B8A816445E277140E3330E9044A3AA45A42626BF6A8BD3E152",
        "/js/index.js" => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) is
            "8F9D62E901F166A5E9F3A4078959618C0A7BEDF7F8EAB7B7C7E4B83E2E17369C"
          or "D87CD63B971A033D674B3EEB66DD252FB8C987690F45DF41648D5EBA34F6FCF4",
        _ => false,
    };
    public async Task<bool> IdentifyControllerAsync(string ip, int timeoutMs, CancellationToken token) {
        IpRange.Parse(ip);
        // One deadline covers both fetches together, not each one separately.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(timeoutMs);
        async Task<bool> FetchAsync(string path) {
            using var request = new HttpRequestMessage(HttpMethod.Get, "http://" + ip + path);
            request.Headers.ConnectionClose = true;
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                stop.Token).ConfigureAwait(false);
            // The declared length is checked first. The read loop repeats the 64 KiB cap because
            // the header may be absent.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 64 * 1024)
                return false;
            await using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
            await using var memory = new MemoryStream();
            var buffer = new byte[4096]; int n;
            while ((n = await stream.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0) {
                if (memory.Length + n > 64 * 1024) return false; memory.Write(buffer, 0, n);
            }
            return IsKnownControllerAsset(path, memory.ToArray());
        }
        // The logo is fetched only after index.js matches. Network errors and the deadline surface
        // as exceptions rather than false.
        if (!await FetchAsync("/js/index.js").ConfigureAwait(false)) return false;
        return await FetchAsync("/nav_logo.png").ConfigureAwait(false);
    }
    /// <summary>
    /// Needs no login, which lets AuthenticateAsync re-identify the device before sending
    /// credentials.
    /// </summary>
    public Task<JsonObject> OverviewAsync(string ip, CancellationToken token, int timeoutMs = 4000) =>
        SendAsync(ip, "userpanel", new Dictionary<string, string> { ["post"] = "4" }, token, timeoutMs);
    public async Task RebootAsync(string ip, CancellationToken token, string? expectedMac = null) {
        await AuthenticateAsync(ip, token, expectedMac).ConfigureAwait(false);
        await SendAsync(ip, "userpanel", new() { ["post"] = "3" }, token, 10_000).ConfigureAwait(false);
    }
    /// <summary>
    /// A failed reset request throws, so ResetAccepted is always true in a returned result. Any
    /// failure of the following reboot, cancellation included, gives (true, false).
    /// </summary>
    public async Task<IceRiverResetResult> FactoryResetAsync(string ip, CancellationToken token, string? expectedMac = null) {
        await AuthenticateAsync(ip, token, expectedMac).ConfigureAwait(false);
        await SendAsync(ip, "userpanel", new() { ["post"] = "2" }, token, 10_000).ConfigureAwait(false);
        try {
            await SendAsync(ip, "userpanel", new() { ["post"] = "3" }, token, 10_000).ConfigureAwait(false);
            return new(true, true);
        } catch (Exception) { return new(true, false); }
    }
    public async Task AuthenticateAsync(string ip, CancellationToken token, string? expectedMac = null) {
        var overview = await OverviewAsync(ip, token).ConfigureAwait(false);
        if (!IsIceRiver(overview)) throw new InvalidDataException("The address no longer identifies as a supported IceRiver miner.");
        // Dashes become colons and case is ignored, so "aa-bb-cc-dd-ee-ff" matches
        // "AA:BB:CC:DD:EE:FF". An overview without a mac never matches.
        if (expectedMac is not null && !string.Equals(expectedMac.Replace('-', ':'), overview["mac"]?.ToString().Replace('-', ':'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The miner hardware address no longer matches the selected device. Re-scan before continuing.");
        // The default callback returns null, so no login is attempted until a callback is set.
        var c = Credentials(ip) ?? throw new UnauthorizedAccessException("Set IceRiver credentials in Settings.");
        await SendAsync(ip, "loginpost", new() { ["post"] = "6", ["user"] = c.UserName, ["pwd"] = c.Password }, token, 5000).ConfigureAwait(false);
    }
    public async Task<JsonObject> ConfigurationAsync(string ip, CancellationToken token) {
        await AuthenticateAsync(ip, token).ConfigureAwait(false);
        return await SendAsync(ip, "machineconfig", new() { ["post"] = "1" }, token, 5000).ConfigureAwait(false);
    }
    public async Task WritePoolsAsync(string ip, JsonArray pools, CancellationToken token) {
        await AuthenticateAsync(ip, token).ConfigureAwait(false);
        var form = new Dictionary<string, string> { ["post"] = "2" };
        // Only the first three entries become the pool1 to pool3 fields, and extra entries are
        // ignored. Fewer than three entries, or a missing url, user or pass, throws before
        // anything is sent.
        for (var i = 0; i < 3; i++) { var p = pools[i]!; form[$"pool{i + 1}address"] = p["url"]!.ToString();
            form[$"pool{i + 1}miner"] = p["user"]!.ToString(); form[$"pool{i + 1}pwd"] = p["pass"]!.ToString(); }
        await SendAsync(ip, "machineconfig", form, token, 10_000).ConfigureAwait(false);
    }
    private async Task<JsonObject> SendAsync(string ip, string endpoint, Dictionary<string, string> form,
        CancellationToken token, int timeoutMs) {
        IpRange.Parse(ip);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(timeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://" + ip + "/user/" + endpoint) {
            Content = new FormUrlEncodedContent(form)
        };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token).ConfigureAwait(false);
        // 401 and 403 map to UnauthorizedAccessException, so callers can tell a rejected login
        // from other HTTP failures.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("IceRiver login rejected. Check Settings.");
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("IceRiver API returned HTTP " + (int)response.StatusCode + ".");
        if (response.Content.Headers.ContentLength > 1_048_576) throw new InvalidDataException("IceRiver response is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(stop.Token).ConfigureAwait(false);
        await using var memory = new MemoryStream(); var buffer = new byte[8192]; int n;
        while ((n = await stream.ReadAsync(buffer, stop.Token).ConfigureAwait(false)) > 0) {
            if (memory.Length + n > 1_048_576) throw new InvalidDataException("IceRiver response is too large.");
            memory.Write(buffer, 0, n);
        }
        var data = JsonNode.Parse(memory.ToArray()) as JsonObject ?? throw new InvalidDataException("Invalid IceRiver response.");
        // The body's error member must read as "0", whether string or number; a missing member
        // throws too. A missing or non-object data member yields an empty object.
        if (data["error"]?.ToString() != "0") throw new UnauthorizedAccessException("IceRiver request rejected. Check login and miner availability.");
        return data["data"] as JsonObject ?? new JsonObject();
    }
    public void Dispose() => http.Dispose();
}

/// <summary>
/// Produced only after the reset was accepted. RebootAccepted tells whether the follow-up reboot
/// also succeeded.
/// </summary>
public sealed record IceRiverResetResult(bool ResetAccepted, bool RebootAccepted);
