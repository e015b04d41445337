using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BraroRia.AppServices;

namespace BraroRia.Installer;

/// <summary>
/// Installs, reads and removes a signed release of the app. A release is a SignedManifest (RSA,
/// PKCS#1, SHA-256 over the base64-decoded payload, a ReleaseManifest) and a zip of the files it
/// lists. The installation record at the root keeps the installed release and the prior ones, so
/// removal deletes only the files a release owned and that still hold their released content.
/// </summary>
public sealed class SetupEngine(SignedManifest release, Func<string, Stream> openFile, RSA key)
{
    public const string AppId = "BraroRia";
    public const string RecordName = "installation.json";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BraroRia";
    static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BraroRia");

    /// <summary>
    /// The root of an existing installation: the one registered for Apps &amp; features, else the
    /// default folder when it holds a record. Never throws.
    /// </summary>
    public static string? ExistingLocation()
    {
        try
        {
            var registered = OperatingSystem.IsWindows() ? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey)?.GetValue("InstallLocation") as string : null;
            return new[] { registered, DefaultRoot }.FirstOrDefault(root => root is not null && File.Exists(Path.Combine(root, RecordName)));
        }
        catch { return null; }
    }

    /// <summary>
    /// A full folder path that is not the root of a drive, normalised without a trailing separator.
    /// The folder need not exist.
    /// </summary>
    public static string ValidateRoot(string path)
    {
        path = path.Trim();
        if (path.Length == 0 || !Path.IsPathFullyQualified(path)) throw new ArgumentException("Choose a full folder path.");
        var full = Path.GetFullPath(path);
        if (Path.TrimEndingDirectorySeparator(full) == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!)) throw new ArgumentException("Choose a full folder path, not the root of a drive");
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// The release verification key embedded in the installer build, when the build has one.
    /// </summary>
    public static RSA PublicKey()
    {
        using var stream = typeof(SetupEngine).Assembly.GetManifestResourceStream("BraroRia.Installer.release-public.pem") ?? throw new InvalidDataException("Missing release verification key.");
        using var reader = new StreamReader(stream);
        var key = RSA.Create(); key.ImportFromPem(reader.ReadToEnd());
        return key;
    }

    /// <summary>
    /// The release carried by the running setup: resources release.json and release.zip.
    /// </summary>
    public static SetupEngine Embedded()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(SetupEngine).Assembly;
        Stream Resource(string name) => assembly.GetManifestResourceStream("BraroRia.Installer." + name) ?? throw new InvalidDataException("This setup carries no release.");
        var manifest = JsonSerializer.Deserialize<SignedManifest>(Resource("release.json")) ?? throw new InvalidDataException("This setup carries no release.");
        var archive = new ZipArchive(Resource("release.zip"));
        return new SetupEngine(manifest, path => archive.GetEntry(path.Replace('\\', '/'))?.Open() ?? throw new InvalidDataException($"The release is missing {path}."), PublicKey());
    }

    /// <summary>
    /// Throws unless the signature verifies with key and the payload is a release of this app.
    /// </summary>
    public static ReleaseManifest Verify(SignedManifest signed, RSA key)
    {
        var payload = Convert.FromBase64String(signed.Payload);
        if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("The release signature could not be verified.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(payload) ?? throw new InvalidDataException("Invalid release manifest.");
        if (manifest.AppId != AppId || manifest.Files is null || manifest.Files.Any(f => f.Size < 0 || f.Sha256.Length != 64)) throw new InvalidDataException("Invalid release manifest.");
        return manifest;
    }

    /// <summary>
    /// The full path of an owned file; a path that leaves root is refused.
    /// </summary>
    static string Inside(string root, string path)
    {
        var full = Path.GetFullPath(Path.Combine(root, path));
        if (Path.IsPathRooted(path) || !full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"The release names a path outside the installation folder: {path}");
        return full;
    }

    static bool Matches(string file, OwnedFile owned)
    {
        if (!File.Exists(file) || new FileInfo(file).Length != owned.Size) return false;
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(owned.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The verified installation at root, or null when there is none or it does not verify.
    /// </summary>
    public static Installation? ReadInstallation(string root, RSA key)
    {
        try
        {
            root = ValidateRoot(root);
            var record = JsonSerializer.Deserialize<Installation>(File.ReadAllBytes(Path.Combine(root, RecordName)));
            if (record is null || record.AppId != AppId || !string.Equals(ValidateRoot(record.Root), root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return null;
            foreach (var release in (record.PriorReleases ?? []).Prepend(record.Release)) Verify(release, key);
            return record;
        }
        catch { return null; }
    }

    /// <summary>
    /// Verifies the release and every file, copies the files into root and writes the installation
    /// record, keeping the releases installed before. Safe to run again after a failure.
    /// </summary>
    public async Task<SetupResult> InstallAsync(string root, SetupChoices choices, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (OperatingSystem.IsWindows() && (!Environment.Is64BitOperatingSystem || !OperatingSystem.IsWindowsVersionAtLeast(10))) throw new PlatformNotSupportedException(InstallationTexts.UnsupportedSystem);
        root = ValidateRoot(root);
        var manifest = Verify(release, key);
        var previous = ReadInstallation(root, key);
        if (previous is null && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new InvalidOperationException(InstallationTexts.UnsafeFolder);
        // Every file is read and checked before anything is written.
        var staging = Directory.CreateTempSubdirectory("braroria-setup-").FullName;
        var notices = new List<string>();
        try
        {
            for (var i = 0; i < manifest.Files.Length; i++)
            {
                var owned = manifest.Files[i];
                Inside(root, owned.Path);
                var staged = Path.Combine(staging, i.ToString());
                await using (var source = openFile(owned.Path)) await using (var target = File.Create(staged)) await source.CopyToAsync(target, ct);
                if (!Matches(staged, owned)) throw new InvalidDataException($"{owned.Path} does not match the signed release.");
                progress?.Report(0.45 * (i + 1) / manifest.Files.Length);
            }
            for (var i = 0; i < manifest.Files.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var target = Inside(root, manifest.Files[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                try { File.Copy(Path.Combine(staging, i.ToString()), target, true); }
                catch (IOException) { throw new IOException(InstallationTexts.CloseApp); }
                progress?.Report(0.45 + 0.55 * (i + 1) / manifest.Files.Length);
            }
        }
        finally { Directory.Delete(staging, true); }
        // A re-run of the same release keeps the list of prior releases as it was.
        var prior = previous is null ? [] : previous.Release == release ? previous.PriorReleases ?? [] : (previous.PriorReleases ?? []).Prepend(previous.Release).ToArray();
        await File.WriteAllBytesAsync(Path.Combine(root, RecordName), JsonSerializer.SerializeToUtf8Bytes(new Installation(AppId, root, "Installed", release, prior)), ct);
        var app = Path.Combine(root, "BraroRia.exe");
        foreach (var (chosen, folder) in new[] { (choices.DesktopShortcut, Environment.SpecialFolder.DesktopDirectory), (choices.StartMenuShortcut, Environment.SpecialFolder.Programs) }.Where(s => s.Item1))
        {
            try { var place = Environment.GetFolderPath(folder); Directory.CreateDirectory(place); File.WriteAllText(Path.Combine(place, "BraroRia.url"), $"[InternetShortcut]\r\nURL={new Uri(app).AbsoluteUri}\r\nIconFile={app}\r\nIconIndex=0\r\n"); }
            catch (Exception ex) { notices.Add("A shortcut could not be created: " + ex.Message); }
        }
        if (choices.Integrate && OperatingSystem.IsWindows())
        {
            try
            {
                using var entry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey);
                entry.SetValue("DisplayName", "BraroRia"); entry.SetValue("DisplayVersion", manifest.Version); entry.SetValue("Publisher", "BraroRia");
                entry.SetValue("InstallLocation", root); entry.SetValue("DisplayIcon", app); entry.SetValue("UninstallString", $"\"{Path.Combine(root, "BraroRia.Setup.exe")}\"");
            }
            catch (Exception ex) { notices.Add("Apps & features could not list the app: " + ex.Message); }
        }
        return new SetupResult(root, [.. notices]);
    }

    /// <summary>
    /// Copies the running uninstaller out of root and starts the copy, which removes root once
    /// this process has exited.
    /// </summary>
    public static void StartRemovalHelper(string root)
    {
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("The uninstaller cannot find itself.");
        var helper = Path.Combine(Path.GetTempPath(), "BraroRia-uninstall-" + Guid.NewGuid().ToString("N") + Path.GetExtension(self));
        File.Copy(self, helper);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper) { ArgumentList = { "--remove-owned", root, Environment.ProcessId.ToString() }, UseShellExecute = false });
    }

    /// <summary>
    /// Deletes the files any recorded release owned whose size and SHA-256 still match, then the
    /// record, the shortcuts and, with removeEmptyFolders, the folders left empty. Modified and
    /// unlisted files and the user's preferences are kept; the kept owned files are returned.
    /// </summary>
    public static string[] Remove(string root, RSA key, bool removeEmptyFolders)
    {
        var installation = ReadInstallation(root, key) ?? throw new InvalidDataException("No valid installation was found.");
        root = ValidateRoot(root);
        var owned = (installation.PriorReleases ?? []).Prepend(installation.Release).SelectMany(r => Verify(r, key).Files).ToList();
        var kept = new List<string>();
        foreach (var group in owned.GroupBy(f => Inside(root, f.Path)))
        {
            if (!File.Exists(group.Key)) continue;
            if (group.Any(f => Matches(group.Key, f))) File.Delete(group.Key);
            else kept.Add(Path.GetRelativePath(root, group.Key));
        }
        File.Delete(Path.Combine(root, RecordName));
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            try { File.Delete(Path.Combine(Environment.GetFolderPath(folder), "BraroRia.url")); } catch { }
        if (OperatingSystem.IsWindows()) try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        if (removeEmptyFolders)
            foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).Append(root).OrderByDescending(d => d.Length).ToList())
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        return [.. kept.Distinct()];
    }
}
