/*
 * Holds the user's shortcut and integration choices, and the resulting root with its notices.
 */
namespace BraroRia.Installer;

public sealed record SetupChoices(bool DesktopShortcut, bool StartMenuShortcut, bool Integrate = true);

public sealed record SetupResult(string Root, string[] Notices);
