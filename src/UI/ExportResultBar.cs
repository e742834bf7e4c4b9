using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SnapTray.UI;

/// <summary>
/// The basket footer's report of the last export: what was written, a button that opens its folder,
/// and the saved preference to open that folder after every complete export.
/// </summary>
public sealed class ExportResultBar : Border
{
    private readonly AppSettings settings;
    private readonly Action persist;
    private readonly Action<Exception> error;
    private readonly TextBlock summary = Theme.Text("", 13, true);
    private readonly TextBlock files = Theme.Text("", 12);
    private readonly CheckBox openAfter = new() { Content = L.T("导出后打开文件夹"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
    private string[] paths = [];
    private bool syncing;

    public ExportResultBar(AppSettings settings, Action persist, Action<Exception> error)
    {
        this.settings = settings; this.persist = persist; this.error = error;
        Background = Theme.Glass; BorderBrush = Theme.Line; BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(10);
        Padding = new Thickness(12, 8, 8, 8); Margin = new Thickness(0, 10, 0, 0); Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "ExportResult");
        var layout = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(Theme.Button("打开文件夹", OpenFolder, "OpenExportFolder"));
        AutomationProperties.SetAutomationId(openAfter, "OpenFolderAfterExport");
        actions.Children.Add(openAfter);
        layout.Children.Add(actions);
        var text = new StackPanel();
        files.Foreground = Theme.Muted; files.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(summary); text.Children.Add(files);
        layout.Children.Add(text);
        Child = layout;
        SyncPreference();
        openAfter.Checked += (_, _) => SavePreference(true);
        openAfter.Unchecked += (_, _) => SavePreference(false);
    }

    /// <summary>
    /// A complete export opens its folder when the preference is on; a partial one only lists the
    /// files that were kept.
    /// </summary>
    public void ShowResult(string[] paths, bool complete)
    {
        this.paths = paths;
        summary.Text = (complete ? L.T("导出完成") : L.T("部分导出，已完成的文件已保留")) + " · " + paths.Length;
        files.Text = string.Join("\n", paths.Take(3)) + (paths.Length > 3 ? "\n…" : "");
        Visibility = Visibility.Visible;
        if (complete && settings.OpenFolderAfterExport && paths.Length > 0) OpenFolder();
    }

    public void ClearResult() { paths = []; Visibility = Visibility.Collapsed; }

    /// <summary>Re-reads the box from the settings, for example after the settings window saved.</summary>
    public void SyncPreference() { syncing = true; openAfter.IsChecked = settings.OpenFolderAfterExport; syncing = false; }

    private void SavePreference(bool enabled)
    {
        if (syncing) return;
        try { settings.SaveExportPreference(enabled, persist); }
        catch (Exception ex) { SyncPreference(); error(ex); }
    }

    private void OpenFolder()
    {
        if (paths.Length == 0) return;
        try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(paths[0])!) { UseShellExecute = true }); }
        catch (Exception ex) { error(ex); }
    }
}
