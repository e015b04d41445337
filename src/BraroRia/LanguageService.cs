/*
 * Wraps the shared localizer so WPF code can switch languages and read translated text. Apply sets
 * the localizer's language and copies the chosen pack's strings into application resources. It
 * then sets the thread cultures. Text reads those resources back, and falls back to the key
 * itself.
 */
using System.IO;
using System.Linq;
using System.Windows;

namespace BraroRia.Localization;

public sealed record LanguageOption(string Code, string Display);

public static class LanguageService
{
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Packs = AppServices.AppLocalizer.Packs;

    public static IReadOnlyCollection<string> TranslatedCodes => Packs.Keys.ToList();

    public static IEnumerable<LanguageOption> Options => AppServices.AppLocalizer.Languages.Select(l => new LanguageOption(l.Code, l.Name));

    /// <summary>
    /// Accepts either the exact code or its two-letter language. For example, "pt-BR" matches a
    /// "pt" pack. GetCultureInfo throws for a name it does not recognise.
    /// </summary>
    public static bool HasPack(string code) =>
        Packs.ContainsKey(code) || Packs.ContainsKey(System.Globalization.CultureInfo.GetCultureInfo(code).TwoLetterISOLanguageName);

    public static string Text(string key) => Application.Current.Resources[key]?.ToString() ?? key;

    public static string Code => AppServices.AppLocalizer.Code;

    public static void Apply(string code, bool save = true)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
        AppServices.AppLocalizer.SetLanguage(code, save);
        // The pack is looked up by the exact code first, then by the two-letter language, and
        // finally the "en" pack is used.
        if (!Packs.TryGetValue(code, out var values) && !Packs.TryGetValue(culture.TwoLetterISOLanguageName, out values))
            values = Packs["en"];
        foreach (var (key, value) in values) Application.Current.Resources[key] = value;
        // Pool1 to Pool3 are written after the pack, so these fixed labels replace any pack
        // entries with those keys.
        for (int i = 1; i <= 3; i++) Application.Current.Resources[$"Pool{i}"] = $"Pool {i}";
        // Formatting of numbers and dates stays invariant, while only the UI culture follows the
        // chosen language.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
    }

    public static string NormalizeCode(string code) => AppServices.AppLocalizer.NormalizeCode(code);
    public static string SavedCode() => AppServices.AppLocalizer.SavedCode();
}
