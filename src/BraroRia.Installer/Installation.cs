/*
 * Defines the installation record: app id, root folder, state, the signed release manifest and
 * optional earlier signed releases.
 */
namespace BraroRia.Installer;

public sealed record Installation(
    string AppId, string Root, string State, SignedManifest Release,
    SignedManifest[]? PriorReleases = null);
