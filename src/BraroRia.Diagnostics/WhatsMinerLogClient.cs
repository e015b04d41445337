/*
 * Fetches a WhatsMiner's current system log or its saved miner-state log from the LuCI web pages.
 * ReadAsync validates the address and asks the miner's TCP API on port 4028 for get_version to
 * confirm the device. It then uses one HttpClient, whose cookie container carries the session, for
 * three ordered requests: the LuCI landing page, the login form post and the log page. The local
 * Fetch helper streams every response under a size cap and decodes it as strict UTF-8. Extract
 * pulls the log text out of the returned HTML.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroRia.Diagnostics;

public sealed class WhatsMinerLogClient : IMinerLogClient
{
    /// <summary>
    /// Returns the login for an IP, or null when none is set; null makes ReadAsync stop before any
    /// HTTP request.
    /// </summary>
    private readonly Func<string, NetworkCredential?> _credentials;
    /// <summary>
    /// If it returns a non-null handler, that handler replaces the built-in one and the certificate
    /// callback below is not installed.
    /// </summary>
    private readonly Func<HttpMessageHandler?>? _handlerFactory;
    /// <summary>
    /// Optional replacement for ReadIdentity; its text is parsed as the same JSON the port 4028 API
    /// returns.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>>? _identityReader;

    public WhatsMinerLogClient(Func<string, NetworkCredential?> credentials,
        Func<HttpMessageHandler?>? handlerFactory = null,
        Func<string, CancellationToken, Task<string>>? identityReader = null)
    {
        _credentials = credentials;
        _handlerFactory = handlerFactory;
        _identityReader = identityReader;
    }

    public async Task<MinerLogSnapshot> ReadAsync(string ip, MinerLogKind kind, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork ||
            IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.GetAddressBytes()[0] >= 224)
            throw new ArgumentException("Choose the miner's local IPv4 address.");
        if (kind == MinerLogKind.Imported) throw new ArgumentException("Imported logs are opened locally.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One 45-second budget covers the identity query and all three HTTP requests, and each
        // request is also held to the 22-second HttpClient timeout.
        cancellation.CancelAfter(TimeSpan.FromSeconds(45));
        var token = cancellation.Token;
        var tcp = _identityReader is null ? await ReadIdentity(ip, token).ConfigureAwait(false) :
            await _identityReader(ip, token).ConfigureAwait(false);
        using var identity = JsonDocument.Parse(tcp);
        var root = identity.RootElement;
        // The reply must carry STATUS "S" and a Msg object with api_ver, fw_ver and platform;
        // fw_ver becomes the snapshot's firmware text.
        if (!root.TryGetProperty("STATUS", out var status) || status.GetString() != "S" ||
            !root.TryGetProperty("Msg", out var page) || !page.TryGetProperty("api_ver", out _) ||
            !page.TryGetProperty("fw_ver", out var firmware) || !page.TryGetProperty("platform", out _))
            throw new NotSupportedException("This address did not identify as the supported WhatsMiner API.");
        var credential = _credentials(ip) ?? throw new InvalidOperationException("Enable the WhatsMiner login in Settings first.");

        // Captured by the validation callback; holds the SHA-256 hex of the first certificate
        // accepted during this call.
        string? pin = null;
        using var fallback = _handlerFactory?.Invoke();
        using var handler = fallback ?? new HttpClientHandler {
            UseProxy = false, AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer(),
            ServerCertificateCustomValidationCallback = (request, certificate, _, _) =>
            {
                // Only a certificate for the validated address itself is considered, and a null
                // certificate fails.
                if (request.RequestUri?.Host != address.ToString() || certificate is null) return false;
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData));
                // The first certificate seen is pinned, and each later handshake in the same call
                // succeeds only if its hash matches, so the certificate cannot change between the
                // three requests.
                return (pin ??= hash) == hash;
            }
        };
        using var http = new HttpClient(handler) { BaseAddress = new($"https://{address}/"), Timeout = TimeSpan.FromSeconds(22) };
        async Task<(HttpStatusCode, string)> Fetch(string path, HttpContent? body = null)
        {
            using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body };
            // ResponseHeadersRead lets the size checks below run while the body streams instead of
            // after it is fully buffered.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // A declared length over the cap fails at once, and a missing length counts as 0 and
            // is left to the running total in the loop.
            if ((response.Content.Headers.ContentLength ?? 0) > AntminerLogClient.MaxBytes)
                throw new InvalidDataException("WhatsMiner response exceeds the 8 MB limit.");
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var memory = new MemoryStream(); var buffer = new byte[16 * 1024]; int n;
            while ((n = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
            {
                if (memory.Length + n > AntminerLogClient.MaxBytes) throw new InvalidDataException("WhatsMiner response exceeds the 8 MB limit.");
                memory.Write(buffer, 0, n);
            }
            // The decoder throws on invalid bytes, so malformed UTF-8 raises an exception instead
            // of being replaced with U+FFFD.
            return (response.StatusCode, new System.Text.UTF8Encoding(false, true).GetString(memory.ToArray()));
        }

        // Both 200 and 403 pass if the title matches "WhatsMiner … LuCI"; a regex exceeding 150 ms
        // throws RegexMatchTimeoutException.
        var page1 = await Fetch("cgi-bin/luci/").ConfigureAwait(false);
        if (page1.Item1 is not (HttpStatusCode.OK or HttpStatusCode.Forbidden) || !Regex.IsMatch(page1.Item2,
            @"<title>\s*WhatsMiner[^<]*LuCI\s*</title>", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(150)))
            throw new NotSupportedException("This WhatsMiner does not expose the verified LuCI log pages. Its firmware may need a different log reader.");
        var login = await Fetch("cgi-bin/luci", new FormUrlEncodedContent(new Dictionary<string, string> {
            ["luci_username"] = credential.UserName, ["luci_password"] = credential.Password
        })).ConfigureAwait(false);
        // With redirects disabled, a 302 or 303 after the post is seen directly and counts as
        // success unless the body still says "Authorization Required".
        if (login.Item1 is not (HttpStatusCode.OK or HttpStatusCode.Found or HttpStatusCode.SeeOther) ||
            login.Item2.Contains("Authorization Required", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("WhatsMiner login rejected. Check its login in Settings.");
        var path = kind == MinerLogKind.Current ? "cgi-bin/luci/admin/status/syslog" : "cgi-bin/luci/admin/status/minerlog";
        var page2 = await Fetch(path).ConfigureAwait(false);
        // A 401, 403 or 302 on the log page, or a body that still holds the password field, means
        // the session did not take, so it is reported as a login failure.
        if (page2.Item1 is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Found ||
            page2.Item2.Contains("name=\"luci_password\"", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("WhatsMiner login rejected or expired. Check Settings.");
        // Any other non-200 status means the page is missing, and no other path is tried.
        if (page2.Item1 != HttpStatusCode.OK)
            throw new NotSupportedException("The requested WhatsMiner log page is unavailable on this firmware. No substitute log was returned.");
        return new(Extract(page2.Item2, kind), "WhatsMiner", firmware.ToString(), ip, kind,
            kind == MinerLogKind.Current ? "WhatsMiner LuCI System Log (recent runtime buffer)"
                : "WhatsMiner LuCI saved Miner State Log (retained entries; not a complete archive)");
    }

    /// <summary>
    /// Current reads the textarea whose id is syslog. Other kinds first cut out the minerstate
    /// container, up to the next container.btminer.default div or the end of input, and take the
    /// first textarea inside it.
    /// </summary>
    public static string Extract(string html, MinerLogKind kind)
    {
        var value = kind == MinerLogKind.Current
            ? Regex.Match(html, "<textarea\\b[^>]*\\bid\\s*=\\s*[\"']syslog[\"'][^>]*>(?<text>.*?)</textarea>",
                RegexOptions.IgnoreCase|RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)).Groups["text"].Value
            : Regex.Match(Regex.Match(html, "<div\\b[^>]*\\bid\\s*=\\s*[\"']container\\.btminer\\.default\\.minerstate[\"'][^>]*>(?<section>.*?)(?=<div\\b[^>]*\\bid\\s*=\\s*[\"']container\\.btminer\\.default\\.|\\z)",
                RegexOptions.IgnoreCase|RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)).Groups["section"].Value,
                "<textarea\\b[^>]*>(?<text>.*?)</textarea>", RegexOptions.IgnoreCase|RegexOptions.Singleline,
                TimeSpan.FromMilliseconds(200)).Groups["text"].Value;
        // A failed match yields an empty group value, so an absent field and a blank log both end
        // here.
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("The expected WhatsMiner log field was empty or missing. This page layout needs verification; no other field was substituted.");
        // The page HTML-encodes the textarea content; decoding turns &lt; back into <, for
        // example.
        return WebUtility.HtmlDecode(value);
    }

    /// <summary>
    /// Sends get_version to port 4028 under a 4-second limit nested inside the caller's token. It
    /// reads until the peer closes or a chunk contains a zero byte, capped at 64 KB.
    /// </summary>
    private static async Task<string> ReadIdentity(string ip, CancellationToken token)
    {
        using var identityCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        identityCancellation.CancelAfter(TimeSpan.FromSeconds(4));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(ip, 4028, identityCancellation.Token).ConfigureAwait(false);
        await using var stream = tcp.GetStream();
        await stream.WriteAsync("{\"cmd\":\"get_version\"}"u8.ToArray(), identityCancellation.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream(); var bytes = new byte[4096]; int n;
        while ((n = await stream.ReadAsync(bytes, identityCancellation.Token).ConfigureAwait(false)) > 0)
        { if (buffer.Length + n > 64*1024) throw new InvalidDataException("WhatsMiner identity response too large."); buffer.Write(bytes,0,n);
          // A zero byte ends the reply, and TrimEnd strips trailing terminators before the text is
          // parsed as JSON.
          if (bytes.AsSpan(0,n).Contains((byte)0)) break; }
        return System.Text.Encoding.UTF8.GetString(buffer.ToArray()).TrimEnd('\0');
    }
}
