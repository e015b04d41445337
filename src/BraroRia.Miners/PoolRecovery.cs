/*
 * Defines records for recovery candidates and scan progress, plus a one-shot TCP JSON query:
 * MinerTcp sends the serialized payload, to port 4028 by default, then reads until the buffered
 * bytes form a complete JSON value, a zero byte arrives, the stream ends or 1 MiB is reached.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraroRia.Core;

namespace BraroRia.Miners;

/// <summary>A miner paired with the pool recovery backup recorded for it.</summary>
public sealed record PoolRecoveryCandidate(Miner Miner, PoolRecoveryBackup Backup);

/// <summary>Batch progress snapshot for a pool recovery scan.</summary>
public sealed record RecoveryBatchProgress(int Checked, int Total, int Ready, int Failed, int Matching);

/// <summary>Completed scan result with its recovery candidates.</summary>
public sealed record RecoveryBatchResult(IReadOnlyList<PoolRecoveryCandidate> Candidates, int Total, int Ready, int Failed);

public static class MinerTcp
{
    public static async Task<JsonDocument> QueryAsync(string ip, object payload, int timeoutMs, CancellationToken token, int port = 4028)
    {
        // One linked token bounds connect, write and all reads together by timeoutMs, and the
        // caller's token can still cancel earlier.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token); stop.CancelAfter(timeoutMs);
        using var client = new TcpClient(); await client.ConnectAsync(ip, port, stop.Token).ConfigureAwait(false); using var stream = client.GetStream();
        await stream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(payload), stop.Token).ConfigureAwait(false);
        using var buf = new MemoryStream(); var bytes = new byte[8192];
        while (buf.Length < 1_048_576)
        {
            // A zero byte marks the end of the reply, so that byte and anything after it in the
            // chunk are not kept.
            var n = await stream.ReadAsync(bytes, stop.Token).ConfigureAwait(false); if (n == 0) break; var end = Array.IndexOf(bytes, (byte)0, 0, n);
            buf.Write(bytes, 0, end < 0 ? n : end);
            if (TryFrame(buf.GetBuffer().AsSpan(0, (int)buf.Length), out var doc)) return doc!;
            if (end >= 0) break;
        }
        if (buf.Length >= 1_048_576) throw new InvalidDataException("Miner response exceeds 1 MiB."); return JsonDocument.Parse(buf.ToArray());
    }
    public static bool TryFrame(ReadOnlySpan<byte> bytes, out JsonDocument? doc)
    {
        // The reader treats the span as final, so a truncated value throws JsonException, and
        // returning false lets QueryAsync keep reading.
        var r = new Utf8JsonReader(bytes); try { return JsonDocument.TryParseValue(ref r, out doc); } catch (JsonException) { doc = null; return false; }
    }
}
