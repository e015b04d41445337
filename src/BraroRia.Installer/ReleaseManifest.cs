/*
 * Defines a release manifest of app id, version and owned files, plus a payload paired with its
 * signature.
 */
namespace BraroRia.Installer;

public sealed record ReleaseManifest(string AppId, string Version, OwnedFile[] Files);

public sealed record SignedManifest(string Payload, string Signature);
