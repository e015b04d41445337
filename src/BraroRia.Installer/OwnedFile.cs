/*
 * Records one file a release owns, with its path, byte size and SHA-256 hash.
 */
namespace BraroRia.Installer;

public sealed record OwnedFile(string Path, long Size, string Sha256);
