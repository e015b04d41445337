/*
 * Fixed installer messages: close the running app and retry, pick a suitable folder, the supported
 * system, and a note that saved preferences are kept.
 */
namespace BraroRia.AppServices;

public static class InstallationTexts
{
    public const string CloseApp = "Close BraroRia, then choose Retry to continue installing.";
    public const string UnsafeFolder = "Choose an empty folder or an existing BraroRia installation.";
    public const string UnsupportedSystem = "This package requires 64-bit Windows 10 or later.";
    public const string KeepPreferences = "Your saved preferences and local profile are kept.";
}
