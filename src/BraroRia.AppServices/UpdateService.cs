/*
 * Checks a signed update feed over HTTPS, keeps the last verified copy on disk, and downloads
 * release files whose size and SHA-256 hash must match the feed. CheckAsync fetches the feed
 * through Get, which follows redirects by hand and re-checks each address with Allowed, then
 * passes the bytes to Verify before caching them and replacing Feed. The constructor reloads and
 * re-verifies that cache, so Feed survives restarts. StatusFor, NewRelease and
 * InstalledReleaseNotes read Feed against a platform key and the installed version string, while
 * Unread, HasUnreadNotices and MarkRead compare announcement ids with a file of seen ids. Changed
 * fires when a check starts and ends and after MarkRead.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BraroRia.AppServices;

public sealed class UpdateService
{
    /// <summary>
    /// Address requested by CheckAsync; Get checks it with Allowed like every redirect target.
    /// </summary>
    private const string FeedUrl = "https://appvendor.example/app/update-feed.json";
    /// <summary>
    /// Shared instance built with the default client factory and storage folder.
    /// </summary>
    public static readonly UpdateService Current = new();
    public UpdateFeed? Feed { get; private set; }
    /// <summary>
    /// Set in CheckAsync's finally block only when Status ends as the success message, so after a
    /// failed or cancelled check StatusFor returns the error text.
    /// </summary>
    public bool LastCheckSucceeded { get; private set; }
    public string Status { get; private set; } = "Updates are checked once daily while the app is in use. You can also check now.";
    /// <summary>
    /// Example: installed "1.2.0" against a feed version "1.10.0" compares numerically, 1.10 is
    /// greater than 1.2, so the new-version message is returned; an equal or older feed version
    /// gives the up-to-date message with the installed version.
    /// </summary>
    public string StatusFor(string platform, string current)
    {
        if (!LastCheckSucceeded) return Status;
        // A missing platform key or a null entry for it gives the not-available message rather
        // than the up-to-date one.
        if (Feed is null || !Feed.Releases.TryGetValue(platform, out var release) || release is null) return "Update information is not available for this platform. Try again later.";
        if (!Version.TryParse(current, out var installed) || !Version.TryParse(release.Version, out var latest)) return "Could not compare application versions. Try again later.";
        return latest > installed ? string.Format(AppLocalizer.T("New version available: {0}"), release.Version) : string.Format(AppLocalizer.T("Your application is up to date. You are running the latest available update (version {0})."), current);
    }
    private readonly string directory;
    private readonly Func<HttpClient> createClient;
    /// <summary>
    /// One permit: a second CheckAsync while one runs returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim busy = new(1, 1);
    /// <summary>
    /// Starts at MinValue so the ten-minute throttle never blocks the first check.
    /// </summary>
    private DateTimeOffset lastAttempt = DateTimeOffset.MinValue;
    private string CachePath => Path.Combine(directory, "feed.json");
    private string SeenPath => Path.Combine(directory, "seen.txt");
    public event Action? Changed;
    /// <summary>
    /// True when any announcement id is absent from the seen file; the file is re-read for each
    /// announcement checked, and a missing or unreadable file counts as nothing seen.
    /// </summary>
    public bool Unread => Feed?.Announcements.Any(a => !Seen().Contains(a.Id)) == true;
    /// <summary>
    /// Drops announcements whose title holds a dotted version number as a whole word, such as
    /// "Release 2.4" or "2.4.1 fixes", leaving general notices.
    /// </summary>
    public IEnumerable<Announcement> GeneralAnnouncements => Feed?.Announcements.Where(a => !System.Text.RegularExpressions.Regex.IsMatch(a.Title, @"\b\d+\.\d+(?:\.\d+)?\b")) ?? [];
    public bool HasUnreadNotices => GeneralAnnouncements.Any(a => !Seen().Contains(a.Id));
    public string InstalledReleaseNotes(string platform, string current)
    {
        var published = Feed?.Releases.TryGetValue(platform, out var release) == true ? release : null;
        // Feed notes are used only when the feed's version equals the installed one as a Version;
        // "1.2" and "1.2.0" differ because the missing build part counts as -1, so that pair,
        // blank notes or no feed fall back to ReleaseHighlights.For.
        if (published is not null && Version.TryParse(published.Version, out var latest) && Version.TryParse(current, out var installed) && latest == installed && !string.IsNullOrWhiteSpace(published.DisplayNotes)) return published.DisplayNotes;
        return ReleaseHighlights.For(platform, current);
    }
    /// <summary>
    /// Default client factory and the per-user LocalApplicationData updates folder.
    /// </summary>
    public UpdateService() : this(Client, null) { }
    public UpdateService(Func<HttpClient> clientFactory, string? storageDirectory)
    {
        createClient = clientFactory;
        directory = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "updates");
        // The cached feed is verified again on load; a missing, oversized, badly signed or invalid
        // cache leaves Feed null.
        try { Feed = Verify(File.ReadAllBytes(CachePath)); } catch { }
    }
    /// <summary>
    /// Any read failure, including a missing file, yields an empty set.
    /// </summary>
    private HashSet<string> Seen() { try { return File.ReadAllLines(SeenPath).ToHashSet(); } catch { return []; } }
    /// <summary>
    /// Records every current announcement id, replacing earlier ones; file errors are ignored yet
    /// Changed still fires, while with no feed nothing happens.
    /// </summary>
    public void MarkRead() { if (Feed is null) return; try { Directory.CreateDirectory(directory); File.WriteAllLines(SeenPath, Feed.Announcements.Select(a => a.Id)); } catch (IOException) { } catch (UnauthorizedAccessException) { } Changed?.Invoke(); }
    /// <summary>
    /// Accepts only https on port 443 with no user info and one of the two listed hosts; Get
    /// applies it to every hop and Verify to every release URL.
    /// </summary>
    public static bool Allowed(Uri uri) => uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host is "appvendor.example" or "www.appvendor.example";
    /// <summary>
    /// Redirects are turned off so Get sees each 3xx and can check its target; the ten-minute
    /// timeout allows long downloads, while CheckAsync adds its own twenty-second limit.
    /// </summary>
    private static HttpClient Client() { var c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }); c.Timeout = TimeSpan.FromMinutes(10); return c; }
    private static async Task<HttpResponseMessage> Get(HttpClient client, Uri uri, CancellationToken token)
    {
        // At most four requests: up to three redirects are followed, and a fourth 3xx throws.
        for (var i = 0; i < 4; i++)
        {
            if (!Allowed(uri)) throw new InvalidDataException("Update address is not trusted.");
            var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                var next = response.Headers.Location;
                response.Dispose();
                if (next is null) throw new InvalidDataException("Invalid update redirect.");
                // A relative Location is resolved against the current address, and the next pass
                // re-checks it with Allowed before requesting.
                uri = new(uri, next);
                continue;
            }
            response.EnsureSuccessStatusCode();
            return response;
        }
        throw new InvalidDataException("Too many update redirects.");
    }
    /// <summary>
    /// Verifies with the key embedded in the build; without one, every feed is refused.
    /// </summary>
    public static UpdateFeed Verify(byte[] bytes)
    {
        using var rsa = RSA.Create(); using var keyStream = typeof(UpdateService).Assembly.GetManifestResourceStream("BraroRia.AppServices.update-public.pem") ?? throw new InvalidDataException("Missing update verification key."); using var keyReader = new StreamReader(keyStream); rsa.ImportFromPem(keyReader.ReadToEnd());
        return Verify(bytes, rsa);
    }
    public static UpdateFeed Verify(byte[] bytes, RSA rsa)
    {
        // 256 KiB cap, the same limit CheckAsync applies while downloading.
        if (bytes.Length > 262144) throw new InvalidDataException("Update feed is too large.");
        var signed = JsonSerializer.Deserialize<SignedFeed>(bytes) ?? throw new InvalidDataException("Invalid update feed.");
        // The signature covers the decoded payload bytes, not the outer JSON, so the payload is
        // parsed only after RSA PKCS#1 v1.5 with SHA-256 accepts it.
        var payload = Convert.FromBase64String(signed.Payload);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The update signature could not be verified.");
        var feed = JsonSerializer.Deserialize<UpdateFeed>(payload) ?? throw new InvalidDataException("Invalid update payload.");
        // Only schema 1 is read, and a PublishedAt more than a day ahead of the clock is refused.
        if (feed.SchemaVersion != 1 || feed.PublishedAt > DateTimeOffset.UtcNow.AddDays(1)) throw new InvalidDataException("Unsupported update feed.");
        foreach (var release in feed.Releases.Values)
        {
            // One bad release rejects the whole feed: the version must parse, the URL must be
            // absolute and pass Allowed, Sha256 must be 64 hex digits and Size between 1 and
            // 2,000,000,000 bytes.
            if (!Version.TryParse(release.Version, out _) || !Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) || !Allowed(uri) || !System.Text.RegularExpressions.Regex.IsMatch(release.Sha256, "^[A-Fa-f0-9]{64}$") || release.Size is <= 0 or > 2000000000) throw new InvalidDataException("Invalid release information.");
        }
        return feed;
    }
    public async Task CheckAsync(bool force = false, CancellationToken token = default)
    {
        if (!await busy.WaitAsync(0, token)) return;
        try
        {
            // Unless forced, skips when the last attempt was under ten minutes ago or a loaded
            // feed's cache file was written under a day ago; a cache written five hours ago with
            // Feed set means no request.
            if (!force && (DateTimeOffset.UtcNow - lastAttempt < TimeSpan.FromMinutes(10) || (Feed is not null && File.Exists(CachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) < TimeSpan.FromDays(1)))) return;
            // lastAttempt is stamped before the request, so a failing check also holds off
            // unforced retries for ten minutes.
            lastAttempt = DateTimeOffset.UtcNow; LastCheckSucceeded = false; Status = "Checking for updates..."; Changed?.Invoke();
            // The twenty-second limit covers the request and the body read; when it expires, the
            // cancellation is reported as a timeout below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var client = createClient();
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Get(client, new Uri(FeedUrl), timeout.Token);
            // Early refusal when the declared length is too big; the loop below enforces the same
            // cap when the header is absent or wrong.
            if (response.Content.Headers.ContentLength > 262144) throw new InvalidDataException("Update feed is too large.");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var memory = new MemoryStream();
            var buffer = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                if (memory.Length + read > 262144) throw new InvalidDataException("Update feed is too large.");
                memory.Write(buffer, 0, read);
            }
            var bytes = memory.ToArray();
            var feed = Verify(bytes);
            // A feed published before the one already held is refused, so Feed never moves back to
            // an older publication.
            if (Feed is not null && feed.PublishedAt < Feed.PublishedAt) throw new InvalidDataException("An older update feed was rejected.");
            // Written to a .tmp file and moved over the cache so the cache is replaced whole.
            Directory.CreateDirectory(directory); await File.WriteAllBytesAsync(CachePath + ".tmp", bytes, token); File.Move(CachePath + ".tmp", CachePath, true);
            Feed = feed; Status = "Update check completed.";
        }
        catch (OperationCanceledException) { Status = "The update check timed out or was cancelled. Try again later."; }
        catch (Exception) { Status = "Could not check for updates. Check your connection and try again later. Your miners are unaffected."; }
        finally { LastCheckSucceeded = Status == "Update check completed."; busy.Release(); Changed?.Invoke(); }
    }
    public ReleaseInfo? NewRelease(string platform, string current)
    {
        // Null when there is no feed or no entry for the platform; otherwise the release only if
        // its version is greater than current.
        if (Feed?.Releases.TryGetValue(platform, out var release) != true) return null;
        return Version.Parse(release.Version) > Version.Parse(current) ? release : null;
    }
    public async Task<string> DownloadAsync(ReleaseInfo release, IProgress<double>? progress = null, CancellationToken token = default)
    {
        var uri = new Uri(release.Url);
        if (!Allowed(uri)) throw new InvalidDataException("Update address is not trusted.");
        Directory.CreateDirectory(directory);
        // The last path segment becomes the file name; an empty segment, as in a URL ending in
        // "/", is refused.
        var fileName = Path.GetFileName(uri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Invalid update filename.");
        // The .partial file holds the bytes until size and hash check out; target is only written
        // by the final move.
        var target = Path.Combine(directory, fileName); var temporary = target + ".partial";
        try
        {
            using var client = createClient(); using var response = await Get(client, uri, token);
            // A declared Content-Length must equal the feed's Size; without the header the running
            // count below is the only size check.
            if (response.Content.Headers.ContentLength is long expected && expected != release.Size) throw new InvalidDataException("The download size does not match the release.");
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var destination = File.Create(temporary))
            {
                var buffer = new byte[65536]; long total = 0; int read;
                // Progress is a fraction of Size; for example, 500 of 2000 bytes reports 0.25, and
                // a complete download reports 1.0.
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                { total += read; if (total > release.Size) throw new InvalidDataException("The download is larger than expected."); await destination.WriteAsync(buffer.AsMemory(0, read), token); progress?.Report((double)total / release.Size); }
                if (total != release.Size) throw new InvalidDataException("The download is incomplete.");
            }
            // Convert.ToHexString gives upper-case hex while the feed may use either case, hence
            // the case-insensitive comparison.
            await using (var verify = File.OpenRead(temporary)) if (!Convert.ToHexString(await SHA256.HashDataAsync(verify, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download could not be verified. It was not opened.");
            // Replaces any earlier file of the same name.
            File.Move(temporary, target, true);
            return target;
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, deletes the partial file and
            // rethrows the original exception; a failed delete is ignored.
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }
}
