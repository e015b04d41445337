/*
 * Holds the desktop app's saved choices as one JSON file under the local application data folder,
 * with the defaults below applying to any value absent from the file.
 */
using BraroRia.Mobile.Core;
using System.Text.Json;

namespace BraroRia.Linux;

public sealed class DesktopPreferences
{
    public List<RangeSelection> Ranges { get; set; } = new();
    public int Concurrency { get; set; } = 64;
    public int MonitorSeconds { get; set; } = 15;
    public string AcceptedPolicy { get; set; } = "";
    public string AcceptedAt { get; set; } = "";
    public string IntroductionVersion { get; set; } = "";
    public Dictionary<string, long> Seen { get; set; } = new();

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia");
    public static string FilePath => Path.Combine(DirectoryPath, "preferences.json");

    public static DesktopPreferences Load()
    {
        // Any failure, such as a missing or malformed file, or a null result yields a fresh object
        // with defaults.
        try { return JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(FilePath)) ?? new DesktopPreferences(); }
        catch { return new DesktopPreferences(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        // Writing to a temporary file and then moving it over the old one means an interrupted
        // write leaves the previous preferences in place.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, FilePath, true);
    }
}
