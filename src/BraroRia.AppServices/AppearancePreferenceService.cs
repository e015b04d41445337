namespace BraroRia.AppServices;

/// <summary>
/// Appearance choices and the colour roles they are applied to.
/// </summary>
public enum AppearanceMode { System, Light, Dark }
public enum ColorRole { Background, Foreground, Border }

/// <summary>
/// The saved appearance choice, loaded on first use; Changed fires after every Set.
/// </summary>
public static class AppearanceSettings
{
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "appearance.txt");
    public static event Action? Changed;
    public static AppearanceMode Mode { get; private set; } = Load();
    /// <summary>
    /// One label for each AppearanceMode, in enum order.
    /// </summary>
    public static string[] Labels { get; } = ["Follow system", "Light", "Dark"];

    private static AppearanceMode Load()
    {
        try { return File.Exists(SettingsPath) && Enum.TryParse<AppearanceMode>(File.ReadAllText(SettingsPath).Trim(), out var mode) && Enum.IsDefined(mode) ? mode : AppearanceMode.System; }
        catch { return AppearanceMode.System; }
    }

    /// <summary>
    /// The mode applies even when saving it throws.
    /// </summary>
    public static void Set(AppearanceMode mode, bool save)
    {
        Mode = mode;
        Changed?.Invoke();
        if (!save) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, mode.ToString());
    }
}

public static class ThemeColors
{
    /// <summary>
    /// Light mode keeps every colour. Dark mode inverts the brightness of light backgrounds and
    /// borders and of dark text, keeping alpha; transparent colours and coloured accents of the
    /// other brightness stay as they are.
    /// </summary>
    public static uint Map(uint argb, ColorRole role, bool dark)
    {
        if (!dark || argb >> 24 == 0) return argb;
        uint r = (argb >> 16) & 255, g = (argb >> 8) & 255, b = argb & 255;
        var light = 0.299 * r + 0.587 * g + 0.114 * b >= 128;
        if (light != (role != ColorRole.Foreground)) return argb;
        return (argb & 0xFF000000) | ((255 - r) << 16) | ((255 - g) << 8) | (255 - b);
    }
}
