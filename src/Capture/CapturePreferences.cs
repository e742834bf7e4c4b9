/*
 * Loads, validates and saves annotation settings (colour, stroke width, font size, aspect choice)
 * as versioned JSON under a data folder. Configure sets the file path and loads it; before that,
 * Save only updates Current in memory. A failed load keeps the defaults, sets LoadWarning and
 * makes every later Save throw, so the unreadable file is left in place. Every state change
 * happens under one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using SnapTray.UI;

namespace SnapTray.Capture;

public sealed record CapturePreferenceValues(
    string Color = "#FFEE4141",
    int Width = 3,
    int FontSize = 24,
    int AspectRatioIndex = 0)
{
    /// <summary>
    /// Index 0 and any unknown index give 0, which CaptureGeometry treats as no ratio because it
    /// only applies ratios above zero. The value is derived from the index, so it is not
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public double AspectRatio => AspectRatioIndex switch { 1 => 1, 2 => 4.0 / 3, 3 => 16.0 / 9, 4 => 9.0 / 16, _ => 0 };
}

public static class CapturePreferences
{
    private static readonly object Gate = new();
    private static string? _path;
    private static bool _loadBlocked;
    public static CapturePreferenceValues Current { get; private set; } = new();
    public static string? LoadWarning { get; private set; }

    /// <summary>
    /// The file wraps the values with a version number, and loading accepts only version 1.
    /// </summary>
    private sealed record StoredPreferences(int Version, CapturePreferenceValues Values);

    public static void Configure(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        lock (Gate)
        {
            _path = Path.Combine(Path.GetFullPath(dataRoot), "capture-preferences.json");
            // State is reset on every Configure so values or a block from an earlier path don't
            // carry over.
            Current = new();
            LoadWarning = null;
            _loadBlocked = false;
            if (!File.Exists(_path))
            {
                return;
            }
            try
            {
                // The 64 KiB cap is checked before reading, so an oversized file is rejected
                // without loading it.
                if (new FileInfo(_path).Length > 64 * 1024)
                {
                    throw new InvalidDataException("Preference file exceeds its size limit.");
                }
                var stored = JsonSerializer.Deserialize<StoredPreferences>(File.ReadAllText(_path));
                if (stored is null || stored.Version != 1 || stored.Values is null)
                {
                    throw new InvalidDataException("Unsupported preferences.");
                }
                Current = Validate(stored.Values);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                // ArgumentException and ArgumentOutOfRangeException from Validate are caught too,
                // so an out-of-range stored value blocks saving just as a corrupt file does.
                _loadBlocked = true;
                LoadWarning = L.T("无法读取标注偏好，原文件已保留；本次使用默认值，暂不覆盖该文件。");
            }
        }
    }

    public static CapturePreferenceValues Validate(CapturePreferenceValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only "#RRGGBB" or "#AARRGGBB" with hex digits pass.
        if (values.Color is null || values.Color.Length is not (7 or 9) || values.Color[0] != '#' || values.Color.AsSpan(1).ToArray().Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException("Invalid annotation color.");
        }
        if (!new[] { 1, 2, 3, 5, 8, 12, 20 }.Contains(values.Width)) throw new ArgumentOutOfRangeException(nameof(values.Width));
        if (!new[] { 12, 16, 20, 24, 32, 48, 64, 96 }.Contains(values.FontSize)) throw new ArgumentOutOfRangeException(nameof(values.FontSize));
        if (values.AspectRatioIndex is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(values.AspectRatioIndex));
        var color = (Color)ColorConverter.ConvertFromString(values.Color)!;
        // The colour is normalised to uppercase 8-digit ARGB. For example, "#f00000" parses with
        // alpha FF and is stored as "#FFF00000".
        return values with { Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}" };
    }

    public static void Save(CapturePreferenceValues values)
    {
        values = Validate(values);
        lock (Gate)
        {
            // Current changes before the block check, so the new values apply in memory even when
            // the save then throws.
            Current = values;
            if (_loadBlocked)
            {
                throw new InvalidOperationException(LoadWarning);
            }
            if (_path is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Bytes go to a uniquely named temp file, are flushed to disk, then moved over the
            // target, so the file is replaced whole. The finally block removes the temp file
            // whenever the move did not happen.
            var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new StoredPreferences(1, values), new JsonSerializerOptions { WriteIndented = true });
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    file.Write(bytes);
                    file.Flush(true);
                }
                File.Move(temp, _path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
