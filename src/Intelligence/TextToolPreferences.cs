/*
 * Keeps a single text-tool language setting in text-tools.json under a root folder. Load returns
 * the saved value when it passes Valid, and otherwise falls back to the current UI language name.
 * Save writes to a uniquely named temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;

namespace SnapTray.Intelligence;

internal static class TextToolPreferences
{
    internal static string Load(string root)
    {
        try
        {
            string path = Path.Combine(root, "text-tools.json");
            if (File.Exists(path))
            {
                var saved = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path));
                if (Valid(saved?.Language)) return saved!.Language;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        int current = Array.IndexOf(SnapTray.UI.L.Codes, SnapTray.UI.L.Language);
        // Both index 0 and a language missing from Codes yield "English".
        return current > 0 ? SnapTray.UI.L.Names[current] : "English";
    }

    internal static bool Valid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 100 && !value.Any(char.IsControl);

    internal static void Save(string root, string language)
    {
        if (!Valid(language)) return;
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, "text-tools.json");
        // The random suffix keeps concurrent saves from sharing a temp file. If the move fails,
        // finally deletes the leftover, and the exception still propagates.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new Preferences(language)));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private sealed record Preferences(string Language);
}
