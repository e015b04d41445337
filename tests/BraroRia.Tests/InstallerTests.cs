/*
 * Covers the setup engine, which installs a signed release manifest into a folder, records the
 * installation, and removes it again. Release signs a manifest with the test's RSA key and gives
 * SetupEngine a stream opener over in-memory files. That lets each test control both the signed
 * metadata and the bytes that arrive. Tests then read the installation record back with the same
 * key and check files on disk, refusals, prior-release history and removal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraroRia.Installer;

namespace BraroRia.Tests;

public class InstallerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own key and its own
    /// temporary root.
    /// </summary>
    readonly RSA key = RSA.Create(2048);
    readonly string root = Path.Combine(Directory.CreateTempSubdirectory().FullName, "BraroRia");

    /// <summary>
    /// An owned-file entry holds the relative path, the byte length and the uppercase hex SHA-256
    /// of the content.
    /// </summary>
    static OwnedFile Owned(string path, byte[] data) => new(path, data.Length, Convert.ToHexString(SHA256.HashData(data)));

    /// <summary>A release signed with the test's own key, and the engine that installs it.</summary>
    SetupEngine Release(string version, Dictionary<string, byte[]> files, Func<byte[], byte[]>? tamper = null, ReleaseManifest? manifest = null)
    {
        // A manifest passed in replaces the one built from files, so a test can sign hashes for
        // content that differs from what the opener returns.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest ?? new ReleaseManifest("BraroRia", version, [.. files.Select(f => Owned(f.Key, f.Value))]));
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The tamper function alters the payload after signing, so the signature no longer matches
        // it.
        return new SetupEngine(new SignedManifest(Convert.ToBase64String((tamper ?? (p => p))(payload)), Convert.ToBase64String(signature)), path => new MemoryStream(files[path]), key);
    }

    /// <summary>
    /// Both executables carry the version in their content, so a reinstall or update shows when the
    /// file is read back.
    /// </summary>
    static Dictionary<string, byte[]> Files(string version) => new()
    {
        ["BraroRia.exe"] = Encoding.UTF8.GetBytes("app " + version),
        ["BraroRia.Setup.exe"] = Encoding.UTF8.GetBytes("setup " + version),
        ["Manual/user-manual.json"] = Encoding.UTF8.GetBytes("{}")
    };

    [Fact]
    public async Task AGoodReleaseInstallsItsFilesAndRecord()
    {
        var reports = new List<double>();
        // Progress values are collected to check that the last one is 1.0 and that at least one
        // lies strictly between 0 and 0.45.
        var result = await Release("1.2.1", Files("1.2.1")).InstallAsync(root, new SetupChoices(false, false, false), new InlineProgress(reports.Add));
        Assert.Equal(root, result.Root);
        Assert.Equal("app 1.2.1", File.ReadAllText(Path.Combine(root, "BraroRia.exe")));
        Assert.True(File.Exists(Path.Combine(root, "Manual", "user-manual.json")));
        // ReadInstallation accepts the root with a trailing separator, and the recorded Release
        // must verify again with the same key.
        var installation = SetupEngine.ReadInstallation(root + Path.DirectorySeparatorChar, key);
        Assert.Equal("1.2.1", SetupEngine.Verify(installation!.Release, key).Version);
        Assert.Equal(1.0, reports[^1]);
        Assert.Contains(reports, r => r is > 0 and < 0.45);
        // A different key cannot read the record, so null comes back instead of an exception.
        Assert.Null(SetupEngine.ReadInstallation(root, RSA.Create(2048)));
    }

    [Fact]
    public async Task ATamperedManifestOrFileIsRefusedBeforeAnythingIsWritten()
    {
        // Replacing the version after signing makes the manifest fail verification.
        var tampered = Release("1.2.1", Files("1.2.1"), p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("1.2.1", "9.9.9")));
        await Assert.ThrowsAsync<InvalidDataException>(() => tampered.InstallAsync(root, new SetupChoices(false, false)));
        var files = Files("1.2.1");
        var manifest = new ReleaseManifest("BraroRia", "1.2.1", [.. files.Select(f => Owned(f.Key, f.Value))]);
        // This manifest is correctly signed but lists the hash of the original exe while the
        // opener serves changed bytes, so the refusal names that file.
        files["BraroRia.exe"] = Encoding.UTF8.GetBytes("app 1.2.X");
        var swapped = await Assert.ThrowsAsync<InvalidDataException>(() => Release("1.2.1", files, manifest: manifest).InstallAsync(root, new SetupChoices(false, false)));
        Assert.Contains("BraroRia.exe", swapped.Message);
        // Neither failure may leave entries in the root: the folder is either absent or empty.
        Assert.False(Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any());
    }

    [Fact]
    public async Task PathsOutsideTheRootAndForeignFoldersAreRefused()
    {
        // A path containing ".." is refused, and nothing appears beside the root.
        var escape = new Dictionary<string, byte[]> { ["../outside.txt"] = [1] };
        await Assert.ThrowsAsync<InvalidDataException>(() => Release("1.2.1", escape).InstallAsync(root, new SetupChoices(false, false)));
        Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));
        // A file the engine did not install makes the folder count as unsafe, and installation
        // stops with exactly that message.
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "someone-else.txt"), "x");
        var unsafeFolder = await Assert.ThrowsAsync<InvalidOperationException>(() => Release("1.2.1", Files("1.2.1")).InstallAsync(root, new SetupChoices(false, false)));
        Assert.Equal(AppServices.InstallationTexts.UnsafeFolder, unsafeFolder.Message);
    }

    [Fact]
    public async Task ARetryAndAnUpdateKeepThePriorReleases()
    {
        // Installing the same release twice records no prior release. Moving to 1.3.0 twice keeps
        // exactly one prior entry, 1.2.1, so repeating the current version does not add itself to
        // the history.
        var first = Release("1.2.1", Files("1.2.1"));
        await first.InstallAsync(root, new SetupChoices(false, false, false));
        await first.InstallAsync(root, new SetupChoices(false, false, false));
        Assert.Empty(SetupEngine.ReadInstallation(root, key)!.PriorReleases!);
        var update = Release("1.3.0", Files("1.3.0"));
        await update.InstallAsync(root, new SetupChoices(false, false, false));
        await update.InstallAsync(root, new SetupChoices(false, false, false));
        var installation = SetupEngine.ReadInstallation(root, key)!;
        Assert.Equal(["1.2.1"], installation.PriorReleases!.Select(r => SetupEngine.Verify(r, key).Version));
        Assert.Equal("app 1.3.0", File.ReadAllText(Path.Combine(root, "BraroRia.exe")));
    }

    [Fact]
    public async Task RemovalDeletesOwnedFilesAndKeepsModifiedAndUnlistedOnes()
    {
        // Legacy/old.dll belongs only to 1.2.1, and after the update and the removal its folder
        // must be gone.
        var old = Files("1.2.1"); old["Legacy/old.dll"] = [7, 7];
        await Release("1.2.1", old).InstallAsync(root, new SetupChoices(false, false, false));
        await Release("1.3.0", Files("1.3.0")).InstallAsync(root, new SetupChoices(false, false, false));
        // The edited manual no longer matches its recorded hash and notes.txt is unlisted, so both
        // must survive removal.
        File.WriteAllText(Path.Combine(root, "Manual", "user-manual.json"), "{\"edited\":true}");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        // Remove returns the relative paths it kept because they were modified.
        var kept = SetupEngine.Remove(root, key, true);
        Assert.Equal([Path.Combine("Manual", "user-manual.json")], kept);
        // Only notes.txt and the Manual folder holding the edited file remain. Ordering then
        // reversing makes the comparison independent of enumeration order.
        Assert.Equal(["notes.txt", "Manual"], Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Order().Reverse());
        Assert.False(Directory.Exists(Path.Combine(root, "Legacy")));
        Assert.Null(SetupEngine.ReadInstallation(root, key));
        // After removal the record is gone, so a second Remove throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SetupEngine.Remove(root, key, true));
    }

    [Fact]
    public void RootsMustBeFullFoldersOtherThanADriveRoot()
    {
        // Relative, empty and drive-root paths are refused, and a full path comes back with its
        // trailing separator trimmed.
        Assert.Throws<ArgumentException>(() => SetupEngine.ValidateRoot("relative/folder"));
        Assert.Throws<ArgumentException>(() => SetupEngine.ValidateRoot(""));
        var driveRoot = Assert.Throws<ArgumentException>(() => SetupEngine.ValidateRoot(Path.GetPathRoot(root)!));
        Assert.Equal("Choose a full folder path, not the root of a drive", driveRoot.Message);
        Assert.Equal(root, SetupEngine.ValidateRoot(root + Path.DirectorySeparatorChar));
        Assert.Equal(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), SetupEngine.ValidateRoot(AppContext.BaseDirectory));
    }

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, so every value is already in the
    /// list when InstallAsync returns.
    /// </summary>
    sealed class InlineProgress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }
}
