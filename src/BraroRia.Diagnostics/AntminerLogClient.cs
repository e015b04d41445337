/*
 * Fetches a miner's current or saved log over plain HTTP with a Digest login, and returns it as a
 * MinerLogSnapshot together with the model and firmware that the device reports. ReadAsync first
 * rejects unusable addresses and the Imported kind. It then builds one HttpClient and sends two
 * requests in order: the system-info JSON, which must name an Antminer, and then the log page.
 * Both responses go through the local GetTextAsync helper, which turns status codes into specific
 * exceptions and caps how many bytes are read.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BraroRia.Diagnostics;

public sealed class AntminerLogClient : IMinerLogClient
{
    /// <summary>
    /// Cap for the log body: 8 * 1024 * 1024 = 8,388,608 bytes, which matches the "8 MB" in the
    /// error messages; the system-info request uses a smaller 64 KB cap.
    /// </summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Called with the IP string; a null result means there is no login profile, and the read stops
    /// before any request.
    /// </summary>
    private readonly Func<string, NetworkCredential> _credentials;
    /// <summary>
    /// When the factory returns a handler, that handler is used as it is, so the Digest
    /// credentials, disabled redirects and no-proxy settings below are not applied to it.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handlerFactory;

    public AntminerLogClient(
        Func<string, NetworkCredential> credentials,
        Func<HttpMessageHandler> handlerFactory = null)
    {
        _credentials = credentials;
        _handlerFactory = handlerFactory;
    }

    public async Task<MinerLogSnapshot> ReadAsync(
        string ip,
        MinerLogKind kind,
        CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(ip, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.Broadcast) ||
            address.GetAddressBytes()[0] >= 224)
        {
            throw new ArgumentException("Choose the miner's local IPv4 address.");
        }

        if (kind == MinerLogKind.Imported)
        {
            throw new ArgumentException("Imported logs are opened locally.");
        }

        var credential = _credentials(ip) ??
            throw new InvalidOperationException("Enable the Antminer login profile in Settings first.");
        var baseUri = new Uri($"http://{address}/");
        // Only Digest is answered: Basic would send the login in clear text over plain HTTP.
        var credentials = new CredentialCache
        {
            { baseUri, "Digest", credential },
        };
        // AllowAutoRedirect is false so that a 3xx response reaches the redirect check in
        // GetTextAsync instead of being followed; the handler is disposed when ReadAsync ends,
        // even one that came from the factory.
        using var handler = _handlerFactory?.Invoke() ?? new HttpClientHandler
        {
            Credentials = credentials,
            AllowAutoRedirect = false,
            UseProxy = false,
        };
        using var client = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(15),
        };

        async Task<string> GetTextAsync(string path, int limit)
        {
            // Reading only the headers first lets Content-Length be checked before the body is
            // downloaded.
            using var response = await client.GetAsync(
                path,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // The checks run in order: 401/403, then 404, then 3xx, and EnsureSuccessStatusCode
            // throws for any remaining non-2xx status.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException(
                    "Miner login rejected. Check the Antminer login in Settings.");
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new NotSupportedException(
                    "This firmware does not expose the requested log. Try the miner dashboard; no substitute log was returned.");
            }
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                throw new InvalidDataException(
                    "The miner redirected the request. Open its dashboard and check the login.");
            }

            response.EnsureSuccessStatusCode();
            // ContentLength is null when the header is absent; the comparison is then false, and
            // only the streaming check below enforces the limit.
            if (response.Content.Headers.ContentLength > limit)
            {
                throw new InvalidDataException("Miner response exceeds the safe reading limit (logs: 8 MB).");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) != 0)
            {
                // The check runs before the write, so the buffer never exceeds the limit. Example:
                // with limit 65,536, 60,000 bytes already buffered and a 16,384-byte read, 76,384
                // is over the limit and the read throws.
                if (buffer.Length + read > limit)
                {
                    throw new InvalidDataException("Miner response exceeds the safe reading limit (logs: 8 MB).");
                }
                buffer.Write(chunk, 0, read);
            }
            // throwOnInvalidBytes is true, so a body that is not valid UTF-8 throws instead of
            // being decoded with replacement characters.
            var utf8 = new UTF8Encoding(false, true);
            return utf8.GetString(buffer.ToArray());
        }

        // JsonDocument.Parse throws if the info page is not JSON; info is disposed when ReadAsync
        // ends.
        using var info = JsonDocument.Parse(
            await GetTextAsync("cgi-bin/get_system_info.cgi", 64 * 1024).ConfigureAwait(false));
        // A missing property yields "", so an absent minertype fails the Antminer check below.
        string Value(string name) => info.RootElement.TryGetProperty(name, out var value)
            ? value.ToString()
            : "";

        var model = Value("minertype");
        if (!model.Contains("Antminer", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Live log reading currently supports verified Antminer firmware only.");
        }
        // Falls back to firmware_version when the first field is missing or empty.
        var firmware = Value("system_filesystem_version");
        if (firmware.Length == 0)
        {
            firmware = Value("firmware_version");
        }

        var path = kind == MinerLogKind.Current ? "cgi-bin/log.cgi" : "cgi-bin/hlog.cgi";
        var body = await GetTextAsync(path, MaxBytes).ConfigureAwait(false);
        var trimmed = body.TrimStart();
        // Rejects HTML or JSON bodies by their first non-blank character; for example, "  <html>"
        // trims to a string that starts with '<'.
        if (trimmed.StartsWith('<') || trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            throw new InvalidDataException(
                "The firmware returned a page or structured response instead of a text log. Use its dashboard to export a text log.");
        }
        // A body of only whitespace trims to "" and passes the check above, so this check catches
        // it.
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new InvalidDataException("The miner returned an empty log. Try again after startup.");
        }

        // The body is returned untrimmed, and the IP string is returned as the caller passed it.
        return new MinerLogSnapshot(body, model, firmware, ip, kind);
    }
}
