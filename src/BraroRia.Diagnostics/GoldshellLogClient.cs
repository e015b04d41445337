/*
 * Reads a Goldshell log in three HTTP requests. An unauthenticated status read must identify a
 * Goldshell before any credential is sent. A login then returns a JWT, and a bearer-authorized
 * request fetches the miner history or the system log. All three requests share one 35-second
 * cancellation, and each also has its own 15-second limit. Each body is size-checked and decoded
 * as strict UTF-8.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BraroRia.Miners.Goldshell;

namespace BraroRia.Diagnostics;

/// <summary>
/// Reads the Goldshell system log (current) or miner history over the dashboard's API, after the
/// same login the dashboard uses. The model is confirmed from /mcb/status before any credential is
/// sent.
/// </summary>
public sealed class GoldshellLogClient(Func<string, NetworkCredential?> credentials, Func<HttpMessageHandler>? handlerFactory = null) : IMinerLogClient
{
    public async Task<MinerLogSnapshot> ReadAsync(string ip, MinerLogKind kind, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.GetAddressBytes()[0] >= 224)
            throw new ArgumentException("Choose the miner's local IPv4 address.");
        if (kind == MinerLogKind.Imported) throw new ArgumentException("Imported logs are opened locally.");
        // A null credential from the delegate stops the read before any request is made.
        var login = credentials(ip) ?? throw new InvalidOperationException("Enable the Goldshell login profile in Settings first.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(35));
        var token = timeout.Token;
        // Redirects are not followed, so a 3xx reply fails at EnsureSuccessStatusCode instead of
        // leading to another address.
        using var handler = handlerFactory?.Invoke() ?? new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(4) };
        using var client = new HttpClient(handler) { BaseAddress = new Uri($"http://{address}/"), Timeout = TimeSpan.FromSeconds(15) };
        async Task<string> Get(string path, string? jwt)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (jwt is not null) request.Headers.Authorization = new("Bearer", jwt);
            // Reading the headers first lets the declared length be checked before the body is
            // read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("Goldshell login rejected. Check its profile in Settings.");
            if (response.StatusCode == HttpStatusCode.NotFound) throw new NotSupportedException("This firmware does not expose the requested log. Try the miner dashboard; no substitute log was returned.");
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > AntminerLogClient.MaxBytes) throw new InvalidDataException("Miner response exceeds the safe reading limit (logs: 8 MB).");
            var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            // The length is checked again because a reply without Content-Length passes the first
            // check.
            if (bytes.Length > AntminerLogClient.MaxBytes) throw new InvalidDataException("Miner response exceeds the safe reading limit (logs: 8 MB).");
            // Invalid UTF-8 throws rather than being replaced.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        var status = JsonNode.Parse(await Get("mcb/status", null).ConfigureAwait(false));
        if (!GoldshellApi.IsGoldshell(status)) throw new NotSupportedException("Goldshell identity was not verified; no login was sent.");
        var answer = JsonNode.Parse(await Get($"user/login?username={Uri.EscapeDataString(login.UserName)}&password={GoldshellApi.EncodePassword(login.Password)}&cipher=true", null).ConfigureAwait(false));
        var jwt = answer?["JWT Token"]?.ToString();
        if (string.IsNullOrWhiteSpace(jwt)) throw new UnauthorizedAccessException("Goldshell login did not return a valid session. Check Settings.");
        // History reads mcb/minerlog, and any other kind reads mcb/syslog.
        var text = await Get(kind == MinerLogKind.History ? "mcb/minerlog" : "mcb/syslog", jwt).ConfigureAwait(false);
        var trimmed = text.TrimStart();
        // A reply that is blank or starts with '<', such as an HTML page, is refused.
        if (trimmed.Length == 0 || trimmed.StartsWith('<')) throw new InvalidDataException("Goldshell returned no log text; no other data was substituted.");
        // The untrimmed text is returned. Model and firmware come from the status reply read at
        // the start.
        return new MinerLogSnapshot(text, status!["model"]!.ToString(), status["firmware"]!.ToString(), ip, kind,
            kind == MinerLogKind.History ? "Goldshell miner history" : "Goldshell miner system log");
    }
}

/// <summary>
/// IceRiver log routes have not been verified on live firmware, so no read is attempted.
/// </summary>
public sealed class IceRiverLogClient(Func<string, NetworkCredential?> credentials, Func<HttpMessageHandler>? handlerFactory = null) : IMinerLogClient
{
    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than stored in
    /// a returned task.
    /// </summary>
    public Task<MinerLogSnapshot> ReadAsync(string ip, MinerLogKind kind, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Log reading has not been verified for this miner brand yet.");
}
