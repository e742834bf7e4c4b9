/*
 * Holds the user settings, stored as indented JSON in settings.json under the data root. Load
 * falls back to defaults when the file is missing, and Save replaces the file through a temporary
 * copy.
 */
using System.IO; using System.Text.Json; using System.Text.Json.Serialization;
namespace SnapTray.UI; public sealed class AppSettings { public bool OpenFolderAfterExport { get; set; } internal void SaveExportPreference(bool enabled,Action persist){var old=OpenFolderAfterExport;OpenFolderAfterExport=enabled;try{persist();}catch{OpenFolderAfterExport=old;throw;}} public string Language { get; set; } = "auto"; public string CaptureKey { get; set; } = "Ctrl+Alt+A"; public string BasketKey { get; set; } = "Ctrl+Alt+B"; public string FullKey { get; set; } = ""; public string WindowKey { get; set; } = ""; public string RepeatKey { get; set; } = ""; public string ScrollKey { get; set; } = ""; public string ColorKey { get; set; } = ""; public string PinKey { get; set; } = ""; public string TogglePinsKey { get; set; } = "";
  public bool IncludePointer { get; set; }
  public int CaptureDelaySeconds { get; set; }
  /// <summary>
  /// Only 3 and 5 are honored, so a stored 4 gives 0 and no delay. JsonIgnore keeps this out of the
  /// file.
  /// </summary>
  [JsonIgnore] public int EffectiveDelay => CaptureDelaySeconds is 3 or 5 ? CaptureDelaySeconds : 0;
  public bool IncludeOwnWindows { get; set; }
  public string ExportDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
  public string ExportPrefix { get; set; } = "Valdenia";
  public bool AutoStart { get; set; }
  /// <summary>
  /// A missing file gives defaults. A file that deserializes to null, such as the JSON literal
  /// null, throws instead.
  /// </summary>
  public static AppSettings Load(string root) { var p = Path.Combine(root, "settings.json"); if (!File.Exists(p)) return new(); return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(p)) ?? throw new IOException("Settings are unreadable: " + p); }
  /// <summary>
  /// Writing to .tmp and then moving it over the target with overwrite replaces settings.json in
  /// one step instead of leaving it half written.
  /// </summary>
  public void Save(string root) { Directory.CreateDirectory(root); var p = Path.Combine(root, "settings.json"); File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(p + ".tmp", p, true); }
}
