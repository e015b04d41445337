/*
 * Loads the pipe-separated label catalogue once into per-language packs, adds both Chinese packs,
 * and holds the current language code, which is restored from a per-user file. T finds an English
 * text's label and returns that label's text in the current pack, or the input when there is none.
 * Explanation applies T to each line.
 */
using System.Text.RegularExpressions;

namespace BraroRia.AppServices;

public sealed record AppLanguage(string Code, string Name);

/// <summary>
/// The one language catalogue of both programs: Localization/labels.tsv beside the program, keyed
/// by label, with the English row giving the text that T translates. The chosen language is saved
/// in the user's profile and loaded on first use.
/// </summary>
public static class AppLocalizer
{
    /// <summary>
    /// This is loaded in the type initializer. A missing file, a row of the wrong length or a
    /// missing zh row throws, and then no member of the class can be used.
    /// </summary>
    public static IReadOnlyDictionary<string, Dictionary<string, string>> Packs { get; } = Load();

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Localization", "labels.tsv"));
        // The header names the labels, but its first two columns are not labels. That is why both
        // the keys and each row's values are read from index 2.
        var keys = lines[0].Split('|');
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (var line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var values = line.Split('|');
            if (values.Length != keys.Length) throw new InvalidDataException($"Language pack {values[0]} has {values.Length} values; expected {keys.Length}.");
            result[values[0].Trim()] = keys.Skip(2).Select((k, i) => (k, values[i + 2])).ToDictionary(p => p.k, p => p.Item2);
        }
        // zh-Hans gets its own copy of the zh row, so changing one dictionary leaves the other as
        // it was. Without a zh row this throws KeyNotFoundException.
        result["zh-Hans"] = new(result["zh"]);
        var traditional = "礦機列表|語言|IP 查找器|重新整理|開始監控|停止監控|已發現礦機|已檢查 IP|掃描進度|網路掃描|新增 IP / 範圍|儲存範圍|掃描全部|停止掃描|搜尋礦機|欄位|開啟控制面板|匯出 CSV|起始 IP|結束 IP|進度 / 目前 IP|刪除|狀態|IP 位址|礦機名稱|型號|礦工|算力|溫度 °C|運行時間|序號|MAC 位址|韌體|礦池|開啟|全部資料|開始監聽|停止監聽|使用所選 IP".Split('|');
        // The inline list pairs with the header labels by position. It needs one entry per label
        // column, in the header's order.
        if (traditional.Length != keys.Length - 2) throw new InvalidDataException("Traditional Chinese label count mismatch.");
        result["zh-Hant"] = keys.Skip(2).Select((key, i) => (key, traditional[i])).ToDictionary(p => p.key, p => p.Item2);
        return result;
    }

    public static AppLanguage[] Languages { get; } =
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

    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "language.txt");

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below Languages and
    /// SettingsPath. Declared above them, SavedCode would see them null and would fall back to
    /// "en".
    /// </summary>
    public static string Code { get; private set; } = SavedCode();
    public static bool IsRtl => Code is "ar" or "fa" or "ur";

    /// <summary>
    /// A listed code passes unchanged. Any other code goes through its culture's two-letter name,
    /// e.g. "EN" gives "en" and "de-AT" gives "de". An unknown culture or an unlisted language
    /// gives "en".
    /// </summary>
    public static string NormalizeCode(string code)
    {
        if (code == "zh") return "zh-Hans";
        if (Languages.Any(o => o.Code == code)) return code;
        try
        {
            var basic = System.Globalization.CultureInfo.GetCultureInfo(code).TwoLetterISOLanguageName;
            return Languages.Any(o => o.Code == basic) ? basic : "en";
        }
        catch (System.Globalization.CultureNotFoundException) { return "en"; }
    }

    public static string SavedCode()
    {
        try
        {
            return File.Exists(SettingsPath) ? NormalizeCode(File.ReadAllText(SettingsPath).Trim()) : "en";
        }
        catch { return "en"; }
    }

    public static void SetLanguage(string code, bool save)
    {
        Code = NormalizeCode(code);
        if (!save) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, Code); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The chosen language's text for an English label, or the text itself where the catalogue has
    /// none. Null gives "".
    /// </summary>
    public static string T(string? text)
    {
        if (text is null) return "";
        var english = Packs["en"];
        // The lookup scans the English values on every call, and the first label with equal text
        // wins. A null Key from the default pair means the text is not in the catalogue.
        var key = english.FirstOrDefault(p => p.Value == text).Key;
        // An empty translation, or a current code with no pack, falls back to the input text.
        return key is not null && Packs.TryGetValue(Code, out var pack) && pack.TryGetValue(key, out var value) && value.Length > 0 ? value : text;
    }

    /// <summary>
    /// Translates an explanation line by line; "Line N:" evidence lines stay verbatim.
    /// </summary>
    public static string Explanation(string text) =>
        string.Join("\n", text.Split('\n').Select(line => Regex.IsMatch(line, @"^\s*Line \d+:") ? line : T(line)));
}
