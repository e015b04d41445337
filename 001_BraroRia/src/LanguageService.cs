using System.IO;
using System.Linq;
using System.Windows;

namespace BraroRia;

public sealed record LanguageOption(string Code, string Display);

public static class LanguageService
{
    private static readonly Dictionary<string, Dictionary<string, string>> Packs = Load();

    public static IReadOnlyCollection<string> TranslatedCodes => Packs.Keys;

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        // Despite the .tsv name, fields are separated by '|' and the first line holds the keys.
        // Any failure here throws from the static initializer on first use of this class.
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Localization", "labels.tsv"));
        var keys = lines[0].Split('|');
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (var line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var values = line.Split('|');
            // One malformed row rejects the whole file.
            if (values.Length != keys.Length) throw new InvalidDataException($"Language pack {values[0]} has {values.Length} values; expected {keys.Length}.");
            // Skip(2) drops the first two header columns. Column 0 of each row is the language
            // code, and later rows with the same code replace earlier ones.
            result[values[0].Trim()] = keys.Skip(2).Select((k, i) => (k, values[i + 2])).ToDictionary(p => p.k, p => p.Item2);
        }
        // zh-Hans is a copy of the zh row, so the file must contain a zh row or loading throws.
        result["zh-Hans"] = new(result["zh"]);
        var traditional = "礦機列表|語言|IP 查找器|重新整理|開始監控|停止監控|已發現礦機|已檢查 IP|掃描進度|網路掃描|新增 IP / 範圍|儲存範圍|掃描全部|停止掃描|搜尋礦機|欄位|開啟控制面板|匯出 CSV|起始 IP|結束 IP|進度 / 目前 IP|刪除|狀態|IP 位址|礦機名稱|型號|礦工|算力|溫度 °C|運行時間|序號|MAC 位址|韌體|礦池|開啟|全部資料|開始監聽|停止監聽|使用所選 IP".Split('|');
        // The count must match the label columns exactly, or every key after a gap would shift.
        if (traditional.Length != keys.Length - 2) throw new InvalidDataException("Traditional Chinese label count mismatch.");
        // The built-in Traditional Chinese labels map to the header keys by position.
        result["zh-Hant"] = keys.Skip(2).Select((key, i) => (key, traditional[i])).ToDictionary(p => p.key, p => p.Item2);
        return result;
    }

    public static IEnumerable<LanguageOption> Options =>
    [
        new("en", "United States (US) — English"),
        new("ar", "United Arab Emirates (UAE) — العربية"),
        new("hi", "India — हिन्दी"),
        new("fr", "France — Français"),
        new("de", "Germany — Deutsch"),
        new("es", "Spain — Español"),
        new("pt", "Portugal — Português"),
        new("ru", "Russia — Русский"),
        new("tr", "Turkey — Türkçe"),
        new("fa", "Iran — فارسی"),
        new("ur", "Pakistan — اردو"),
        new("bn", "Bangladesh — বাংলা"),
        new("id", "Indonesia — Bahasa Indonesia"),
        new("vi", "Vietnam — Tiếng Việt"),
        new("th", "Thailand — ไทย"),
        new("ja", "Japan — 日本語"),
        new("ko", "South Korea — 한국어"),
        new("zh-Hans", "China — 简体中文"),
        new("zh-Hant", "Taiwan — 繁體中文"),
    ];

    /// <summary>
    /// Falls back to the two-letter language, e.g. "fr-CA" matches the "fr" pack. An unknown code
    /// throws CultureNotFoundException.
    /// </summary>
    public static bool HasPack(string code) =>
        Packs.ContainsKey(code) || Packs.ContainsKey(System.Globalization.CultureInfo.GetCultureInfo(code).TwoLetterISOLanguageName);

    /// <summary>
    /// A missing resource shows the key itself.
    /// </summary>
    public static string Text(string key) => Application.Current.Resources[key]?.ToString() ?? key;

    public static string Code { get; private set; } = "en";

    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "language.txt");

    public static void Apply(string code, bool save = true)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
        Code = code;
        AppServices.AppLocalizer.SetLanguage(code, save);
        if (!Packs.TryGetValue(code, out var values) && !Packs.TryGetValue(culture.TwoLetterISOLanguageName, out values))
            values = Packs["en"];
        foreach (var (key, value) in Packs["en"]) Application.Current.Resources[key] = value;
        for (int i = 1; i <= 3; i++) Application.Current.Resources[$"Pool{i}"] = $"Pool {i}";
        // Formatting uses the invariant culture in every language, so numbers keep a '.' decimal
        // point. Only UI resources follow the chosen culture.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        if (save)
        {
            // A failed save is ignored, and the language still applies for this session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, code); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns a listed code or "en": "zh" gives "zh-Hans", "de-AT" gives "de", and an unknown tag
    /// gives "en".
    /// </summary>
    public static string NormalizeCode(string code)
    {
        if (code == "zh") return "zh-Hans";
        if (Options.Any(o => o.Code == code)) return code;
        try
        {
            var basic = System.Globalization.CultureInfo.GetCultureInfo(code).TwoLetterISOLanguageName;
            return Options.Any(o => o.Code == basic) ? basic : "en";
        }
        catch (System.Globalization.CultureNotFoundException) { return "en"; }
    }

    public static string SavedCode()
    {
        try
        {
            // A missing, unreadable or unknown saved value falls back to "en".
            return File.Exists(SettingsPath) ? NormalizeCode(File.ReadAllText(SettingsPath).Trim()) : "en";
        }
        catch { return "en"; }
    }
}
