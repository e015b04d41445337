/*
 * Reads, edits and writes Antminer pool settings through the miner's CGI endpoints over HTTP with
 * digest login, and also reboots, checks identity and factory-resets. PoolConfigurationService
 * reads the live configuration and copies it, changing only the chosen slot's fields, to build a
 * PoolChangePlan for review. ApplyAsync then re-reads the configuration and refuses to write if
 * anything changed since review. Otherwise it posts only the pools array and reads the
 * configuration back up to five times to verify the write. Once applying starts, outcomes come
 * back as a PoolWriteResult rather than as exceptions. Each transport call builds and disposes its
 * own HttpClient.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BraroRia.Core;
using BraroRia.Miners.IceRiver;

namespace BraroRia.Miners.Antminer;

/// <summary>Transport used by the protocol service. Only pools are writable.</summary>
public interface IPoolConfigurationTransport
{
    Task<JsonObject> ReadAsync(string ip, CancellationToken token);
    Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token);
    /// <summary>
    /// The default accepts every plan. An implementation may throw to reject it: ReviewAsync lets
    /// that exception reach the caller, while ApplyAsync turns it into a "Not applied" result.
    /// </summary>
    void ValidatePlan(string ip, JsonObject desired) { }
}

/// <summary>
/// ApplyAsync takes this to mean nothing reached the miner, so the result reports Submitted as
/// false and skips readback.
/// </summary>
/// <summary>The Antminer maintenance calls: reboot, identity check and factory reset.</summary>
public interface IAntminerConfigurationTransport
{
    Task RebootAsync(string ip, CancellationToken token);
    Task VerifyIdentityAsync(string ip, string expectedMac, CancellationToken token);
    Task<IceRiverResetResult> FactoryResetAsync(string ip, string expectedMac, CancellationToken token);
}

/// <summary>
/// Of all submission failures, this is the only one that ApplyAsync reports as unsent; any other
/// exception from SubmitPoolsAsync may mean the save landed, so readback still runs.
/// </summary>
public sealed class PoolSubmissionNotSentException(string message) : InvalidOperationException(message);

/// <summary>
/// Credentials are looked up for each IP. When handlerFactory is given, its handler is used as is
/// and the digest CredentialCache built in Client is not attached.
/// </summary>
public sealed class AntminerConfigurationClient(Func<string, NetworkCredential?> credentials,
    Func<HttpMessageHandler>? handlerFactory = null) : IAntminerConfigurationTransport, IPoolConfigurationTransport
{
    HttpClient Client(string ip)
    {
        // The return value is unused.
        IpRange.Parse(ip);
        var credential = credentials(ip) ?? throw new UnauthorizedAccessException("Set this Antminer login in Settings first.");
        var cache = new CredentialCache();
        // Registering the credentials at the root URI makes them apply to every cgi-bin path on
        // that host.
        cache.Add(new Uri($"http://{ip}/"), "Digest", credential);
        var handler = handlerFactory?.Invoke() ?? new HttpClientHandler { Credentials = cache, UseProxy = false, AllowAutoRedirect = false };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<JsonObject> ReadAsync(string ip, CancellationToken token)
    {
        using var client = Client(ip);
        using var response = await client.GetAsync($"http://{ip}/cgi-bin/get_miner_conf.cgi", token).ConfigureAwait(false);
        // A 401 is mapped before EnsureSuccessStatusCode so the message points the user to
        // Settings.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Miner login rejected. Update Settings.");
        response.EnsureSuccessStatusCode();
        const int MaxResponse = 1024 * 1024;
        // ContentLength can be absent, so the text length is checked again after reading; that
        // second check counts characters, not bytes.
        if (response.Content.Headers.ContentLength > MaxResponse) throw new InvalidDataException("Configuration response is too large.");
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (text.Length > MaxResponse) throw new InvalidDataException("Configuration response is too large.");
        if (JsonNode.Parse(text) is not JsonObject value) throw new InvalidDataException("Unsupported configuration response.");
        // A pools array is required because CreatePlan and ApplyAsync index into it.
        if (value["pools"] is not JsonArray) throw new InvalidDataException("This firmware did not return a supported pools configuration.");
        return value;
    }

    public async Task SubmitPoolsAsync(string ip, JsonArray pools, CancellationToken token)
    {
        using var client = Client(ip);
        // Only the pools array is posted, wrapped as {"pools":[...]}, so other configuration
        // fields are never sent.
        using var content = new StringContent(SerializePools(pools), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync($"http://{ip}/cgi-bin/set_miner_conf.cgi", content, token).ConfigureAwait(false);
        // A 401 is not mapped here, so a rejected login surfaces as an HttpRequestException;
        // ApplyAsync records it as the save error and still tries readback.
        response.EnsureSuccessStatusCode();
    }

    public async Task RebootAsync(string ip, CancellationToken token)
    {
        using var client = Client(ip);
        using var response = await client.GetAsync($"http://{ip}/cgi-bin/reboot.cgi", token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Miner login rejected. Update the Antminer profile in Settings.");
        response.EnsureSuccessStatusCode();
    }

    public async Task VerifyIdentityAsync(string ip, string expectedMac, CancellationToken token)
    {
        using var client = Client(ip);
        using var info = await client.GetAsync($"http://{ip}/cgi-bin/get_system_info.cgi", token).ConfigureAwait(false);
        if (info.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Miner login rejected. Update Settings.");
        info.EnsureSuccessStatusCode();
        const int MaxInfoResponse = 1024 * 1024;
        if (info.Content.Headers.ContentLength > MaxInfoResponse) throw new InvalidDataException("Identity response is too large.");
        var text = await info.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (text.Length > MaxInfoResponse) throw new InvalidDataException("Identity response is too large.");
        var value = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("Unsupported identity response.");
        var type = value["minertype"]?.ToString() ?? value["miner_type"]?.ToString() ?? "";
        var mac = value["macaddr"]?.ToString() ?? value["mac"]?.ToString() ?? "";
        // Dashes are turned into colons and case is ignored, so "AA-BB-CC-DD-EE-FF" matches
        // "aa:bb:cc:dd:ee:ff". The type only has to contain "Antminer".
        if (!type.Contains("Antminer", StringComparison.OrdinalIgnoreCase) || !mac.Replace('-', ':').Equals(expectedMac.Replace('-', ':'), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Miner identity or hardware address no longer matches. Re-scan before continuing.");
    }

    public async Task<IceRiverResetResult> FactoryResetAsync(string ip, string expectedMac, CancellationToken token)
    {
        // The identity check runs first so that the reset only goes to the hardware the caller
        // expects at this IP.
        await VerifyIdentityAsync(ip, expectedMac, token).ConfigureAwait(false);
        using var client = Client(ip);
        token.ThrowIfCancellationRequested();
        using var response = await client.GetAsync($"http://{ip}/cgi-bin/reset_conf.cgi", token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Miner login rejected. Update Settings.");
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // There is no ContentLength check here; only the text length is capped, at 64 KiB.
        if (text.Length > 64 * 1024) throw new InvalidDataException("Unsupported reset response; completion is not confirmed.");
        // Two reply forms are accepted: the bare text "Success", or JSON with stats "success" and
        // code "M000". Any other non-JSON text makes JsonNode.Parse throw.
        if (text.Trim().Equals("Success", StringComparison.OrdinalIgnoreCase)) return new(true, false);
        var value = JsonNode.Parse(text) as JsonObject;
        if (value?["stats"]?.ToString() != "success" || value?["code"]?.ToString() != "M000") throw new InvalidDataException("Factory reset response did not confirm acceptance. Check the miner before retrying.");
        return new(true, false);
    }

    public static string SerializePools(JsonArray pools) =>
        new JsonObject { ["pools"] = pools.DeepClone() }
            .ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}

/// <summary>User intent for one pool slot. Null means the field is intentionally unchanged.</summary>
public sealed class PoolChangeRequest
{
    /// <summary>
    /// Zero-based, from 0 to 2; messages show it plus one.
    /// </summary>
    public int Slot { get; init; }
    public string? Url { get; init; }
    public string? Worker { get; init; }
    /// <summary>
    /// Any non-null value is accepted, including an empty string.
    /// </summary>
    public string? Password { get; init; }

    public void Validate()
    {
        if (Slot is < 0 or > 2) throw new ArgumentException("Select pool 1, 2 or 3.");
        if (Url is null && Worker is null && Password is null) throw new ArgumentException("Choose at least one field to change.");
        if (Url is not null && (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.Scheme is not ("stratum+tcp" or "stratum+ssl" or "stratum+tls")))
            throw new ArgumentException("Enter a complete stratum+tcp://, stratum+ssl:// or stratum+tls:// pool URL.");
        if (Worker is not null && (string.IsNullOrWhiteSpace(Worker) || Worker.Length > 256 || Worker.Any(char.IsWhiteSpace)))
            throw new ArgumentException("Worker names must contain 1–256 characters without spaces.");
    }

    public override string ToString() => $"Pool {Slot + 1} change";
}

/// <summary>Immutable review artefact: only reviewed plans may be applied.</summary>
public sealed class PoolChangePlan
{
    public required string Ip { get; init; }
    public required int Slot { get; init; }
    public required JsonObject Original { get; init; }
    public required JsonObject Desired { get; init; }
    /// <summary>
    /// The ! indexers assume a plan built by CreatePlan, where the slot is known to exist.
    /// </summary>
    public string OldUrl => Original["pools"]![Slot]!["url"]?.ToString() ?? "";
    public string NewUrl => Desired["pools"]![Slot]!["url"]?.ToString() ?? "";
    public string OldWorker => Original["pools"]![Slot]!["user"]?.ToString() ?? "";
    public string NewWorker => Desired["pools"]![Slot]!["user"]?.ToString() ?? "";
    public override string ToString() => $"{Ip}: pool {Slot + 1}";
}

/// <summary>
/// Submitted means a write was sent or may have been. Verified means readback matched, which is
/// also true for "Already matches" with Submitted false.
/// </summary>
public sealed record PoolWriteResult(string Ip, bool Submitted, bool Verified, string Status);

public sealed class PoolConfigurationService(IPoolConfigurationTransport transport)
{
    public static PoolChangePlan CreatePlan(string ip, JsonObject original, PoolChangeRequest request)
    {
        request.Validate();
        // The slot has to exist and be an object on this firmware; pools missing from the array
        // are never created.
        if (original["pools"] is not JsonArray pools || request.Slot >= pools.Count || pools[request.Slot] is not JsonObject)
            throw new ArgumentException("Selected pool slot is unavailable on this firmware.");
        // The whole pools array is posted, so a masked password such as "****" on any slot would
        // be written back as the real password.
        if (pools.OfType<JsonObject>().Any(p => Regex.IsMatch(p["pass"]?.ToString() ?? "", "^\\*{3,}$")))
            throw new ArgumentException("This firmware hides pool passwords. Changes cannot safely preserve the other pool credentials.");
        // Preserve every existing field and value. Never synthesise or normalise
        // settings that the miner did not already report.
        var desired = (JsonObject)original.DeepClone();
        var target = (JsonObject)desired["pools"]![request.Slot]!;
        if (request.Url is not null) target["url"] = request.Url;
        if (request.Worker is not null) target["user"] = request.Worker;
        if (request.Password is not null) target["pass"] = request.Password;
        // Original is cloned so that later changes to the caller's object cannot move the baseline
        // ApplyAsync compares against.
        return new PoolChangePlan { Ip = ip, Slot = request.Slot, Original = (JsonObject)original.DeepClone(), Desired = desired };
    }

    public async Task<PoolChangePlan> ReviewAsync(string ip, PoolChangeRequest request, CancellationToken token)
    {
        // The plan is always built from a fresh read, never from cached data.
        var plan = CreatePlan(ip,
            await transport.ReadAsync(ip, token).ConfigureAwait(false), request);
        transport.ValidatePlan(ip, plan.Desired);
        return plan;
    }

    public async Task<PoolWriteResult> ApplyAsync(PoolChangePlan plan, CancellationToken token)
    {
        var submitted = false;
        var mismatch = "Settings did not match the reviewed configuration.";
        string? submissionError = null;
        string? readError = null;
        // The outer handlers catch any OperationCanceledException, which includes an HttpClient
        // timeout, and report it as a cancellation.
        try
        {
            token.ThrowIfCancellationRequested();
            transport.ValidatePlan(plan.Ip, plan.Desired);
            var current = await transport.ReadAsync(plan.Ip, token).ConfigureAwait(false);
            // The whole configuration is compared, not just the pools, so any change on the miner
            // since review forces a new review.
            if (!JsonNode.DeepEquals(current, plan.Original))
                return new(plan.Ip, false, false, "Not applied: configuration changed since review. Review again.");
            // Identical pools mean nothing is written; this is reported as verified without
            // submitting.
            if (JsonNode.DeepEquals(current["pools"], plan.Desired["pools"]))
                return new(plan.Ip, false, true, "Already matches — no write needed");
            // This is set before the call, so a cancellation or failure during the post is
            // reported as possibly submitted.
            submitted = true;
            try { await transport.SubmitPoolsAsync(plan.Ip, (JsonArray)plan.Desired["pools"]!, token).ConfigureAwait(false); }
            catch (PoolSubmissionNotSentException ex) { return new(plan.Ip, false, false, "Not applied — save was not sent: " + ex.Message); }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                submissionError = ex.Message;
            }
            // Five reads are made, with waits of 1, 2, 3 and 3 seconds before the second to fifth,
            // so waiting adds up to 9 seconds.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt, 3)), token).ConfigureAwait(false);
                try
                {
                    var actual = await transport.ReadAsync(plan.Ip, token).ConfigureAwait(false);
                    // Fields other than pools must still equal Original, and pools must equal
                    // Desired exactly.
                    if (plan.Original.Where(p => p.Key != "pools").All(p => JsonNode.DeepEquals(p.Value, actual[p.Key])) &&
                        JsonNode.DeepEquals(actual["pools"], plan.Desired["pools"]))
                        return new(plan.Ip, true, true, "Verified: exact pool and worker settings read back successfully");
                    // Only the first slot whose URL differs is recorded per read; the message from
                    // the latest read wins.
                    if (actual["pools"] is JsonArray apools && plan.Desired["pools"] is JsonArray dpools)
                        for (int i = 0; i < Math.Min(apools.Count, dpools.Count); i++)
                            if (!JsonNode.DeepEquals(apools[i]?["url"], dpools[i]?["url"]))
                            { mismatch = $"Pool {i + 1} URL differs from the requested address."; break; }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    readError = ex.Message;
                }
            }
            // The reason is chosen in order: save error first, then the last readback error, then
            // the URL mismatch or the default message.
            var reason = submissionError is not null ? "Save response: " + submissionError : readError is not null ? "Readback: " + readError : mismatch;
            return new(plan.Ip, true, false, "Submitted — NOT verified: " + reason + " Check the miner before retrying.");
        }
        catch (OperationCanceledException) { return new(plan.Ip, submitted, false, submitted ? "Stopped after submission — verification unavailable" : "Cancelled before submission"); }
        catch (Exception ex) { return new(plan.Ip, submitted, false, submitted ? "Submitted — verification unavailable" : "Not applied: " + ex.Message); }
    }

    /// <summary>
    /// The sum is computed as a long so that start + index cannot overflow. With prefix "rig",
    /// start 1, index 4 and padding 3, the result is "rig005". When sequence is false, the prefix
    /// alone is returned.
    /// </summary>
    public static string WorkerName(string prefix, int index, int start, int padding, bool sequence)
    {
        if (start < 0 || padding is < 0 or > 10 || (long)start + index > int.MaxValue)
            throw new ArgumentException("Use a non-negative starting number and padding from 0 to 10.");
        var value = sequence ? prefix + ((long)start + index).ToString("D" + padding, CultureInfo.InvariantCulture) : prefix;
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace) || value.Length > 256)
            throw new ArgumentException("Enter a worker name or prefix without spaces.");
        return value;
    }
}
