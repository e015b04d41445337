/*
 * Records one scan as JSON lines in latest-scan.jsonl, first copying any earlier file over
 * previous-scan.jsonl. The constructor writes a "start" record holding the settings, the address
 * count, the first and last addresses, and the mode. Write serializes each further record under a
 * lock and enforces a per-line size limit, a total byte limit and a record-count limit. File
 * errors switch logging off instead of propagating, so a scan continues without diagnostics.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace BraroRia;

/// <summary>
/// Writes one scan's diagnostic records to disk and keeps a copy of the previous log.
/// </summary>
public sealed class ScanDiagnostics : IDisposable
{
    /// <summary>
    /// Serializes Write and Dispose, so concurrent callers never interleave lines or use a writer
    /// while it is being disposed.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Overrides the diagnostics directory when set.</summary>
    public static string? DirectoryOverride { get; set; }

    public string FilePath { get; }
    private StreamWriter? writer;
    private int records, bytesWritten;

    /// <summary>
    /// If creating the directory or file fails with an IO or access error, writer stays null and
    /// every later Write does nothing.
    /// </summary>
    public ScanDiagnostics(object settings, IReadOnlyList<string> addresses, string mode)
    {
        try
        {
            var directory = DirectoryOverride ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BraroRia", "Diagnostics");
            Directory.CreateDirectory(directory);
            FilePath = Path.Combine(directory, "latest-scan.jsonl");
            if (File.Exists(FilePath))
                File.Copy(FilePath, Path.Combine(directory, "previous-scan.jsonl"), true);
            // Passing false truncates the file, so each scan starts a fresh log after the previous
            // one has been copied aside.
            writer = new StreamWriter(FilePath, false, Encoding.UTF8);
            Write(new
            {
                type = "start",
                version = typeof(ScanDiagnostics).Assembly.GetName().Version?.ToString(),
                time = DateTimeOffset.Now,
                settings,
                addressCount = addresses.Count,
                first = addresses.FirstOrDefault(),
                last = addresses.LastOrDefault(),
                mode
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Write(object record)
    {
        lock (gate)
        {
            // The count rises on every call, including skipped ones, so after 25,000 calls all
            // later records are dropped.
            if (writer is null || records++ >= 25000)
                return;
            try
            {
                var line = JsonSerializer.Serialize(record);
                var lineBytes = Encoding.UTF8.GetByteCount(line) + 1;
                // A single line over 8 KiB is skipped. A line that would push the running total
                // past 10 MiB is also skipped, and smaller lines may still fit afterwards.
                if (lineBytes > 8 * 1024 || bytesWritten + lineBytes > 10 * 1024 * 1024)
                    return;
                writer.WriteLine(line);
                bytesWritten += lineBytes;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // After a write failure the writer is disposed and set to null, so logging stays
                // off for the rest of the scan.
                try { writer.Dispose(); } catch (IOException) { }
                writer = null;
            }
        }
    }

    /// <summary>
    /// Calling Dispose again is harmless because the writer is set to null under the lock.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            try { writer?.Dispose(); } catch (IOException) { }
            writer = null;
        }
    }
}
