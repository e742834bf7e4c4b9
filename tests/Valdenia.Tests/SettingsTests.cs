/*
 * Tests the settings stores on disk. App settings round trip and reject a file holding JSON null,
 * and the export preference rolls back when saving fails. The text tool language falls back to its
 * default, and unreadable capture preferences produce a warning while the file is left in place.
 */
using SnapTray.Capture;
using SnapTray.Intelligence;
using SnapTray.UI;

namespace Valdenia.Tests;

public class SettingsTests
{
    [Fact]
    public void AppSettingsRoundTripAndRefuseANullFile()
    {
        using var folder = new StoreFolder();
        Assert.Equal("Ctrl+Alt+A", AppSettings.Load(folder.Root).CaptureKey);
        new AppSettings { CaptureKey = "Ctrl+Shift+1", CaptureDelaySeconds = 4, ExportPrefix = "x", OpenFolderAfterExport = true }.Save(folder.Root);
        var loaded = AppSettings.Load(folder.Root);
        // EffectiveDelay reads 0 although 4 seconds were saved, so it is not simply the stored
        // delay.
        Assert.Equal(("Ctrl+Shift+1", 4, 0, "x", true), (loaded.CaptureKey, loaded.CaptureDelaySeconds, loaded.EffectiveDelay, loaded.ExportPrefix, loaded.OpenFolderAfterExport));
        File.WriteAllText(Path.Combine(folder.Root, "settings.json"), "null");
        Assert.Throws<IOException>(() => AppSettings.Load(folder.Root));
    }

    [Fact]
    public void ExportPreferenceRevertsWhenSavingFails()
    {
        var settings = new AppSettings();
        // The save delegate throws, and the flag set just before the save must go back to false.
        Assert.Throws<IOException>(() => settings.SaveExportPreference(true, () => throw new IOException("disk")));
        Assert.False(settings.OpenFolderAfterExport);
    }

    [Fact]
    public void TextToolLanguageRoundTripsAndFallsBack()
    {
        using var folder = new StoreFolder();
        Assert.Equal("简体中文", TextToolPreferences.Load(folder.Root));
        TextToolPreferences.Save(folder.Root, "Français");
        Assert.Equal("Français", TextToolPreferences.Load(folder.Root));
        TextToolPreferences.Save(folder.Root, "bad\nname");
        // A name containing a line break is not saved, so the earlier choice stays.
        Assert.Equal("Français", TextToolPreferences.Load(folder.Root));
        File.WriteAllText(Path.Combine(folder.Root, "text-tools.json"), "{ broken");
        Assert.Equal("简体中文", TextToolPreferences.Load(folder.Root));
    }

    [Fact]
    public void UnreadableCapturePreferencesWarnAndKeepTheFile()
    {
        using var folder = new StoreFolder();
        var path = Path.Combine(folder.Root, "capture-preferences.json");
        File.WriteAllText(path, "{ broken");
        // CapturePreferences keeps its state in static members, so each Configure call replaces
        // the warning and values that the following assertions read.
        CapturePreferences.Configure(folder.Root);
        Assert.NotNull(CapturePreferences.LoadWarning);
        Assert.Equal(3, CapturePreferences.Current.Width);
        Assert.Equal("{ broken", File.ReadAllText(path));
        File.WriteAllText(path, "{\"Version\":2,\"Values\":{}}");
        CapturePreferences.Configure(folder.Root);
        Assert.NotNull(CapturePreferences.LoadWarning);
        // A folder with no preferences file is not an error, so the warning is cleared.
        CapturePreferences.Configure(Path.Combine(folder.Root, "fresh"));
        Assert.Null(CapturePreferences.LoadWarning);
    }
}
