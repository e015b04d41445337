/*
 * Keeps one pool recovery profile and one scan snapshot per miner as AES-GCM encrypted files in a
 * single directory, named by the miner's 12-hex-digit hardware key. Both kinds use the same
 * layout, a 12-byte nonce, then a 16-byte tag, then the ciphertext, all under one 32-byte key file
 * that is created on first use. Writes go to a uniquely named temp file that is then moved over
 * the target, so a reader sees either the old file or the new one. Public members share one lock
 * and call each other while holding it, which works because a C# lock can be re-entered by the
 * same thread. Separate ".ignore" marker files pause automatic saving, and an in-memory state map
 * adds live status to ListProfiles.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BraroRia.Core;
using BraroRia.Miners.Antminer;

namespace BraroRia.Miners;

public sealed class PoolRecoveryStore
{
    /// <summary>
    /// Made absolute once, so every file name built from it stays the same if the working directory
    /// changes.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// One monitor for all file work; Replace, EnsureSaved and Load call Save or Load while already
    /// holding it.
    /// </summary>
    private readonly object gate = new();
    public PoolRecoveryStore(string directory) => this.directory = Path.GetFullPath(directory);

    /// <summary>
    /// The result is the file-name stem for every per-miner file, so it must be exactly 12 hex
    /// digits after normalizing, otherwise an ArgumentException is thrown before any path is built.
    /// </summary>
    private static string MacKey(string mac)
    {
        var text = SavedProfileConnection.Normalize(mac);
        if (text.Length != 12 || text.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Invalid hardware address.");
        return text;
    }
    private string ProfilePath(string mac) => Path.Combine(directory, MacKey(mac) + ".amtprofile");

    /// <summary>
    /// Returns a new array on each call so that every caller can zero its copy in a finally block.
    /// </summary>
    private byte[] Key()
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "recovery.key");
        // On first use 32 random bytes are written with CreateNew, and on Unix the file is limited
        // to owner read and write.
        if (!File.Exists(path))
        {
            using var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            create.Write(RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var bytes = File.ReadAllBytes(path);
        // A key file of any other length stops all encryption and decryption instead of being
        // replaced.
        if (bytes.Length != 32) throw new InvalidDataException("The local recovery key is invalid.");
        return bytes;
    }

    /// <summary>
    /// Checks shape only: the MAC must form a valid key, and "pools" must hold exactly
    /// MinerPoolSlots objects, each with url, user and pass as JSON values.
    /// </summary>
    internal static void Validate(PoolRecoveryBackup backup)
    {
        MacKey(backup.Mac);
        var pools = backup.Configuration["pools"] as JsonArray;
        if (pools is null || pools.Count != PoolRecoveryBackup.MinerPoolSlots || pools.Any(p => p is not JsonObject || new[] { "url", "user", "pass" }.Any(k => p[k] is not JsonValue))) throw new InvalidDataException("A complete three-slot pool profile is required.");
    }

    public string Save(PoolRecoveryBackup backup)
    {
        lock (gate)
        {
            Validate(backup);
            var key = Key();
            var path = ProfilePath(backup.Mac);
            // Serialized before the try, but zeroed in its finally along with the key.
            var fileJson = JsonSerializer.SerializeToUtf8Bytes(backup);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var encrypted = new byte[fileJson.Length];
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // 1_048_548 is 1_048_576 minus the 28 header bytes, so a saved file never exceeds
                // the size that Read and LoadScan accept.
                if (fileJson.Length > 1_048_548) throw new InvalidDataException("Recovery profile is too large to save safely.");
                using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, fileJson, encrypted, tag);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    stream.Write([.. nonce, .. tag, .. encrypted]);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // Overwrites any existing profile in one move.
                File.Move(temp, path, true);
                var ignore = Path.Combine(directory, MacKey(backup.Mac) + ".ignore");
                // An explicit save clears the pause marker, so automatic saving resumes for this
                // miner.
                if (File.Exists(ignore)) File.Delete(ignore);
                return path;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(fileJson);
                // Left behind only when encryption, writing or the move failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
    /// <summary>
    /// Optimistic check: the stored profile must still match the SavedAt and Configuration that the
    /// editor started from, otherwise nothing is written. Load throws FileNotFoundException when no
    /// profile exists.
    /// </summary>
    public void Replace(PoolRecoveryBackup expected, PoolRecoveryBackup replacement)
    {
        lock (gate)
        {
            if (MacKey(expected.Mac) != MacKey(replacement.Mac) || expected.Brand != replacement.Brand)
                throw new InvalidOperationException("A profile cannot be moved to another miner.");
            var current = Load(expected.Mac);
            if (current.SavedAt != expected.SavedAt || !JsonNode.DeepEquals(current.Configuration, expected.Configuration))
                throw new InvalidOperationException("The saved profile changed while editing. Reopen it before saving.");
            Save(replacement);
        }
    }
    /// <summary>
    /// Only the ".amtprofile" file is checked here, and a paused miner is never saved
    /// automatically.
    /// </summary>
    public bool TrySaveInitial(PoolRecoveryBackup backup)
    {
        lock (gate)
        {
            if (IsAutomaticPaused(backup.Mac) || File.Exists(ProfilePath(backup.Mac))) return false;
            Save(backup);
            return true;
        }
    }
    /// <summary>
    /// An existing profile is kept as it is, and only its brand is checked. A missing one is saved
    /// and read back, and any difference in the read-back configuration throws. Other read failures
    /// such as a tag mismatch are not caught.
    /// </summary>
    public void EnsureSaved(PoolRecoveryBackup current)
    {
        lock (gate)
        {
            try
            {
                var saved = Load(current.Mac);
                if (saved.Brand != current.Brand) throw new InvalidDataException("Saved profile belongs to another miner brand. Resolve it before factory reset.");
                return;
            }
            catch (FileNotFoundException)
            {
                Save(current);
                if (!JsonNode.DeepEquals(Load(current.Mac).Configuration, current.Configuration)) throw new InvalidDataException("Recovery profile readback failed. Factory reset was not sent.");
            }
        }
    }

    /// <summary>
    /// Size is checked from file metadata before the whole file is read, so files under 29 bytes
    /// (header plus one byte) or over 1 MiB are refused without loading them.
    /// </summary>
    private PoolRecoveryBackup Read(string path, string mac)
    {
        var info = new FileInfo(path);
        if (info.Length < 29 || info.Length > 1_048_576) throw new InvalidDataException("Invalid recovery profile.");
        var bytes = File.ReadAllBytes(path);
        var plain = new byte[bytes.Length - 28];
        var key = Key();
        try
        {
            // Nonce is bytes 0 to 11, tag 12 to 27, ciphertext from 28; a wrong key or any changed
            // byte makes AesGcm throw instead of returning data.
            using (var aes = new AesGcm(key, 16)) aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
            var backup = JsonSerializer.Deserialize<PoolRecoveryBackup>(plain) ?? throw new InvalidDataException("Invalid saved profile.");
            Validate(backup);
            // The MAC inside the decrypted data must match the requested one, so a profile renamed
            // to another miner's file name is rejected.
            if (MacKey(backup.Mac) != MacKey(mac)) throw new InvalidDataException("Recovery hardware address mismatch.");
            return backup;
        }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }
    public PoolRecoveryBackup Load(string mac)
    {
        lock (gate)
        {
            var path = ProfilePath(mac);
            if (File.Exists(path)) return Read(path, mac);
            // Falls back to legacy "<MAC>-*.amtbackup" files. Only the name that sorts last is
            // read, saved as a profile, read back from the new file, and then every legacy file
            // for that MAC is deleted. If that read fails, the exception propagates and no legacy
            // file is removed.
            if (Directory.Exists(directory))
            {
                var legacy = Directory.GetFiles(directory, MacKey(mac) + "-*.amtbackup").OrderByDescending(p => p, StringComparer.Ordinal);
                foreach (var item in legacy)
                {
                    var backup = Read(item, mac);
                    // Save also clears this miner's pause marker.
                    Save(backup);
                    var migrated = Read(ProfilePath(mac), mac);
                    foreach (var remove in Directory.GetFiles(directory, MacKey(mac) + "-*.amtbackup")) File.Delete(remove);
                    return migrated;
                }
            }
            throw new FileNotFoundException("No saved recovery profile for this hardware address. Save a profile before sending the miner for repair.");
        }
    }
    /// <summary>
    /// Only names made of 12 hex digits are loaded. The colon form is rebuilt, e.g. "A1B2C3D4E5F6"
    /// gives "A1:B2:C3:D4:E5:F6". One unreadable profile makes the whole call throw.
    /// </summary>
    public IReadOnlyList<PoolRecoveryBackup> List()
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return [];
            var list = new List<PoolRecoveryBackup>();
            foreach (var path in Directory.GetFiles(directory, "*.amtprofile"))
            {
                var key = Path.GetFileNameWithoutExtension(path);
                if (key.Length == 12 && !key.Any(c => !Uri.IsHexDigit(c)))
                {
                    var mac = string.Join(":", Enumerable.Range(0, 6).Select(i => key.Substring(i * 2, 2)));
                    list.Add(Read(path, mac));
                }
            }
            return list.OrderBy(p => p.Model).ThenBy(p => p.Mac).ToList();
        }
    }
    /// <summary>
    /// Reads no file contents and takes no lock; an invalid MAC still throws.
    /// </summary>
    public bool IsAutomaticPaused(string mac) => File.Exists(Path.Combine(directory, MacKey(mac) + ".ignore"));
    /// <summary>
    /// The MAC is validated before the directory check. The profile, the scan and the legacy
    /// backups are all removed. When pausing, only the marker's existence matters, not its text.
    /// </summary>
    public void Forget(string mac, bool pauseAutomatic = false)
    {
        lock (gate)
        {
            var key = MacKey(mac);
            if (!Directory.Exists(directory)) return;
            var profile = ProfilePath(mac);
            if (File.Exists(profile)) File.Delete(profile);
            var scan = ScanPath(mac);
            if (File.Exists(scan)) File.Delete(scan);
            foreach (var path in Directory.GetFiles(directory, key + "-*.amtbackup")) File.Delete(path);
            if (pauseAutomatic) File.WriteAllText(Path.Combine(directory, key + ".ignore"), "Automatic saving paused by owner");
        }
    }
    /// <summary>
    /// Compares only URL and user for each slot, so a change to a pool password alone still counts
    /// as the same assignment. A missing pools array or a wrong slot count on either side gives
    /// false.
    /// </summary>
    public static bool SameAssignments(JsonObject left, JsonObject right)
    {
        if (left["pools"] is not JsonArray a || right["pools"] is not JsonArray b || a.Count != PoolRecoveryBackup.MinerPoolSlots || b.Count != PoolRecoveryBackup.MinerPoolSlots) return false;
        for (var i = 0; i < PoolRecoveryBackup.MinerPoolSlots; i++)
        {
            if (NormalUrl(a[i]?["url"]?.ToString()) != NormalUrl(b[i]?["url"]?.ToString()) ||
                a[i]?["user"]?.ToString() != b[i]?["user"]?.ToString()) return false;
        }
        return true;
    }

    private static string NormalUrl(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.Length == 0) return "";
        return Uri.TryCreate(text.Contains("://") ? text : "stratum+tcp://" + text, UriKind.Absolute, out var uri)
            ? uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + ":" + uri.Port + uri.PathAndQuery.TrimEnd('/')
            : text;
    }

    /// <summary>
    /// Works on a deep copy and writes nothing; the caller saves the result, e.g. through Replace.
    /// The backup must already hold a valid pools array, and each slot's pass is left as it is.
    /// </summary>
    public static PoolRecoveryBackup EditAssignments(PoolRecoveryBackup backup, IReadOnlyList<(string Url, string Worker)> slots)
    {
        if (slots.Count != PoolRecoveryBackup.MinerPoolSlots) throw new ArgumentException("Enter all three pool slots.");
        var editable = (JsonObject)backup.Configuration.DeepClone();
        for (var i = 0; i < PoolRecoveryBackup.MinerPoolSlots; i++)
        {
            var url = slots[i].Url.Trim();
            var worker = slots[i].Worker.Trim();
            if (url.Length > 2048 || url.Any(char.IsControl)) throw new ArgumentException("Pool address is too long or contains control characters.");
            if (url.Length > 0)
            {
                var normalized = url.Contains("://") ? url : "stratum+tcp://" + url;
                // Only the prefixed form is validated; the stored url stays as trimmed.
                new PoolChangeRequest { Slot = i, Url = normalized, Worker = worker }.Validate();
            }
            else if (worker.Length > 0) new PoolChangeRequest { Slot = i, Worker = worker }.Validate();
            editable["pools"]![i]!["url"] = url;
            editable["pools"]![i]!["user"] = worker;
        }
        // The new SavedAt differs from the one Replace compares, so the unchanged backup must be
        // passed to Replace as the expected value.
        var result = backup with { Configuration = editable, SavedAt = DateTimeOffset.UtcNow };
        Validate(result);
        return result;
    }
    public int ResumeAutomaticSaving()
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return 0;
            // Only markers named by a valid hardware key are deleted, and the count returned
            // covers those only.
            var paused = Directory.GetFiles(directory, "*.ignore")
                .Where(p => Path.GetFileNameWithoutExtension(p).Length == 12 && Path.GetFileNameWithoutExtension(p).All(Uri.IsHexDigit))
                .ToArray();
            foreach (var path in paused) File.Delete(path);
            return paused.Length;
        }
    }
    private string ScanPath(string mac) => Path.Combine(directory, MacKey(mac) + ".amtscan");
    /// <summary>
    /// Empty text, dash placeholders and "Unknown" are treated as no value, so they never overwrite
    /// fields that are already stored.
    /// </summary>
    private static bool Usable(string? text) => !string.IsNullOrWhiteSpace(text) && text is not "—" and not "-" and not "Unknown";
    public void SaveScan(Miner miner)
    {
        // Non-ASIC devices, invalid MACs and the all-zero or all-F addresses are skipped without
        // error.
        if (!miner.IsAsic) return;
        string key;
        try { key = MacKey(miner.Mac); } catch (ArgumentException) { return; }
        if (key is "000000000000" or "FFFFFFFFFFFF") return;
        var offline = miner.Status.Contains("unreachable", StringComparison.OrdinalIgnoreCase) || miner.Status.Contains("offline", StringComparison.OrdinalIgnoreCase);
        // Live state is recorded before the pause check, so even a paused miner still shows as
        // online or offline.
        Record(miner.Mac, offline ? SavedProfileState.Offline : SavedProfileState.Online, $"{miner.Status} · {miner.LastRead.ToLocalTime():g}", miner.Ip, scan: true);
        lock (gate)
        {
            if (IsAutomaticPaused(miner.Mac)) return;
            var now = DateTimeOffset.UtcNow;
            // Pool settings are taken only when at least one pool part and the worker are real
            // values.
            var settings = miner.Pool.Split(" | ").Any(Usable) && Usable(miner.Worker);
            var snapshot = new SavedMinerScan(miner.Mac, miner.DeviceType, miner.Model, miner.Name, miner.Serial,
                miner.Firmware, miner.Ip, now, now, settings ? miner.Pool : "", settings ? miner.Worker : "", settings);
            var path = ScanPath(miner.Mac);
            if (File.Exists(path))
            {
                var current = LoadScan(miner.Mac);
                if (current.Brand != miner.DeviceType) throw new InvalidDataException("Saved miner identity belongs to another brand.");
                snapshot = snapshot with
                {
                    FirstSeen = current.FirstSeen,
                    Model = Usable(miner.Model) ? miner.Model : current.Model,
                    Serial = Usable(miner.Serial) ? miner.Serial : current.Serial,
                    Firmware = Usable(miner.Firmware) ? miner.Firmware : current.Firmware
                };
                // Once stored, pool settings are never replaced by a later scan, even when that
                // scan reports different ones.
                if (current.HasPoolSettings)
                {
                    snapshot = snapshot with { Pools = current.Pools, Worker = current.Worker, HasPoolSettings = true };
                }
                // Unchanged data is rewritten at most every five minutes, because the comparison
                // ignores LastSeen. A write at minute 0 is skipped at minutes 1 to 4 and repeated
                // from minute 5.
                if (snapshot with { LastSeen = current.LastSeen } == current && now - current.LastSeen < TimeSpan.FromMinutes(5)) return;
            }
            WriteScan(path, snapshot);
        }
    }
    /// <summary>
    /// Uses the same layout as Save but has no size limit; callers hold the lock.
    /// </summary>
    private void WriteScan(string path, SavedMinerScan snapshot)
    {
        var key = Key();
        var json = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[json.Length];
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, json, cipher, tag);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write([.. nonce, .. tag, .. cipher]);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(json);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    public SavedMinerScan LoadScan(string mac)
    {
        lock (gate)
        {
            // A missing file surfaces as the FileNotFoundException from File.ReadAllBytes. The
            // length is checked only after the whole file has been read.
            var bytes = File.ReadAllBytes(ScanPath(mac));
            if (bytes.Length < 29 || bytes.Length > 1_048_576) throw new InvalidDataException("Invalid saved scan data.");
            var key = Key();
            var plain = new byte[bytes.Length - 28];
            try
            {
                using (var aes = new AesGcm(key, 16)) aes.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
                var scan = JsonSerializer.Deserialize<SavedMinerScan>(plain) ?? throw new InvalidDataException("Invalid saved scan data.");
                // Unlike Read, the pool structure is not validated here, only the MAC.
                if (MacKey(scan.Mac) != MacKey(mac)) throw new InvalidDataException("Saved scan hardware address mismatch.");
                return scan;
            }
            finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
        }
    }
    public IReadOnlyList<SavedMinerScan> ListScans()
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return [];
            // The file-name stem is passed as the MAC; one unreadable scan makes the whole call
            // throw.
            return Directory.GetFiles(directory, "*.amtscan").Select(path => LoadScan(Path.GetFileNameWithoutExtension(path))).OrderBy(p => p.Model).ThenBy(p => p.Mac).ToList();
        }
    }
    /// <summary>
    /// Keyed by the hardware key, kept in memory only, and used without the gate lock.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, (SavedProfileState State, string Detail, string Ip)> states = new();
    /// <summary>
    /// Records what the last scan, monitoring pass or recovery check found for this MAC; ListProfiles
    /// reports it. Kept for this run only. A scan or monitoring pass (scan) does not replace a state
    /// that the recovery check set; a restore or a later recovery check does.
    /// </summary>
    public void Record(string mac, SavedProfileState state, string detail, string ip = "—", bool scan = false)
    {
        // An invalid MAC is ignored without error.
        try { states.AddOrUpdate(MacKey(mac), (state, detail, ip), (_, old) => scan && old.State is not (SavedProfileState.Online or SavedProfileState.Offline or SavedProfileState.NotSeen) ? old : (state, detail, ip)); } catch (ArgumentException) { }
    }
    /// <summary>
    /// After a completed scan, every saved MAC that the scan did not find is recorded as not seen.
    /// </summary>
    public void RecordUnseen(IEnumerable<Miner> found)
    {
        // Normalize gives the same form that MacKey returns, so the two sets can be compared
        // directly.
        var seen = found.Select(m => SavedProfileConnection.Normalize(m.Mac)).ToHashSet();
        foreach (var profile in ListProfiles().Where(p => !seen.Contains(MacKey(p.Mac))))
            Record(profile.Mac, SavedProfileState.NotSeen, "Not found by the last scan", scan: true);
    }
    public string ReadRedactedPublicIdentity(string path)
    {
        // The file name must be a valid hardware key; it is turned back into colon form to look
        // the miner up.
        var mac = string.Join(":", Enumerable.Range(0, 6).Select(i => MacKey(Path.GetFileNameWithoutExtension(path)).Substring(i * 2, 2)));
        // Throws when no listed entry has this MAC.
        if (path.EndsWith(".amtscan", StringComparison.Ordinal)) return ListProfiles().First(p => MacKey(p.Mac) == MacKey(mac)).Description;
        // Load may migrate legacy backups as a side effect.
        var backup = Load(mac);
        // Pool passwords are never shown.
        return $"{backup.Brand} {backup.Model}\nMAC {backup.Mac}\nSaved IP {backup.PreviousIp}\nSaved {backup.SavedAt.ToLocalTime():g}\n" + string.Join("\n", backup.PoolStatusSummary()) + "\nPool passwords are stored but not shown.";
    }
    /// <summary>
    /// Deletes the profile and scan of the MAC the file belongs to, and pauses automatic saving
    /// for it.
    /// </summary>
    public void Delete(string path) => Forget(Path.GetFileNameWithoutExtension(path), true);
    public IReadOnlyList<SavedProfileEntry> ListProfiles()
    {
        lock (gate)
        {
            // Scan entries are added first, and a stored profile then replaces the entry for the
            // same MAC. The IP still comes from the scan when one exists, and the date comes from
            // the profile's SavedAt.
            var result = ListScans().ToDictionary(p => MacKey(p.Mac), p => new SavedProfileEntry(p.Mac, p.Model, p.LastIp, p.LastSeen, null, p) { SourcePath = ScanPath(p.Mac) });
            foreach (var backup in List())
            {
                result.TryGetValue(MacKey(backup.Mac), out var scan);
                result[MacKey(backup.Mac)] = new SavedProfileEntry(backup.Mac, backup.Model, scan?.PreviousIp ?? backup.PreviousIp, backup.SavedAt, backup, scan?.Scan) { SourcePath = ProfilePath(backup.Mac) };
            }
            // Live state from Record, if any, is overlaid on the stored entries.
            return result.Values.Select(p => states.TryGetValue(MacKey(p.Mac), out var s) ? p with { State = s.State, Detail = s.Detail, CurrentIp = s.Ip } : p)
                .OrderBy(p => p.Model).ThenBy(p => p.Mac).ToList();
        }
    }
}
