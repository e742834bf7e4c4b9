/*
 * Selects a UI language and loads its translation table from a JSON file next to the executable.
 * Lookups use the Chinese source text as the key.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SnapTray.UI;

/// <summary>Runtime language switcher.</summary>
public static class L
{
    public static string Language { get; private set; } = "zh-CN";
    /// <summary>
    /// Codes and Names are parallel arrays: the same index gives a code and its display label.
    /// </summary>
    public static readonly string[] Codes = ["auto", "en", "zh-CN", "zh-TW", "ja", "es", "fr", "ko", "de", "pt-BR", "id"];
    public static readonly string[] Names = ["自动 / Auto", "English", "简体中文", "繁體中文", "日本語", "Español", "Français", "한국어", "Deutsch", "Português (Brasil)", "Bahasa Indonesia"];
    /// <summary>
    /// Replaced as a whole on each Set call. An empty table makes T return its input unchanged.
    /// </summary>
    private static Dictionary<string, string> catalog = new();

    public static void Set(string code)
    {
        if (code == "auto") code = CultureInfo.CurrentUICulture.Name;
        // For example, "zh-HK" gives zh-TW, "es-MX" gives es through the first matching prefix,
        // "pt-PT" falls back to pt-BR, and "it-IT" gives en.
        Language = code.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? (code.Contains("TW") || code.Contains("HK") || code.Contains("Hant") ? "zh-TW" : "zh-CN")
            : (Codes.FirstOrDefault(c => c != "auto" && code.StartsWith(c, StringComparison.OrdinalIgnoreCase)) ?? (code.StartsWith("pt") ? "pt-BR" : "en"));
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", Language + ".json");
        // A missing file or JSON that deserializes to null leaves an empty catalog rather than
        // failing.
        catalog = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
        // Runs after the catalog swap so refreshed resources see the new language.
        UiTypography.RefreshResources();
    }

    public static string T(string chinese) => catalog.TryGetValue(chinese, out var v) ? v : chinese;
}
