namespace BraroRia.AppServices;

/// <summary>
/// Appearance choices and the colour roles they are applied to.
/// </summary>
public enum AppearanceMode { System, Light, Dark }
public enum ColorRole { Background, Foreground, Border }
