/*
 * Owns the tray icon, the global hotkeys, the pinned-image windows and the capture workflow for
 * the app's lifetime. Tray menu items and hotkeys both lead into Capture. Capture hides the app's
 * own windows, can wait a delay, freezes a desktop frame and lets the user select in a
 * CaptureWindow (full, desktop and repeat skip this step). It then stores the image and runs the
 * chosen action through HandleAction. The capturing and exiting flags keep a capture and a
 * shutdown from overlapping. lastRegion and lastDisplayLayout let a later repeat reuse the last
 * region only while the monitor layout is unchanged.
 */
using System.IO;
using SnapTray.Core;
using SnapTray.Capture;
using System.Windows.Interop;
using System.Drawing;
using System.Windows;
using SnapTray.UI;
using System.Windows.Media.Imaging;
using SnapTray.Native;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using SnapTray.Licensing;

namespace SnapTray;
public sealed class AppController : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon tray;
    private readonly Icon trayIcon;
    private Hotkeys? hotkeys;
    private bool capturing, exiting, disposed;
    private readonly bool noHotkeys;
    private Int32Rect? lastRegion;
    private string? lastDisplayLayout;
    /// <summary>
    /// Receives the copy-snapshot file paths and the loaded image. The public constructor passes
    /// NativeClipboard.WriteFiles; the internal one lets a caller supply another writer.
    /// </summary>
    private readonly Action<string[], BitmapSource> copyFiles;
    public string DataRoot { get; }
    public CaptureStore Store { get; }
    public AppSettings Settings { get; }
    internal LicenseManager License { get; private set; }
    public BasketWindow Basket { get; }
    public AppController(string dataRoot, bool noHotkeys)
        : this(dataRoot, noHotkeys, NativeClipboard.WriteFiles) { }
    internal AppController(string dataRoot, bool noHotkeys, Action<string[], BitmapSource> copyFiles)
    {
        this.copyFiles = copyFiles;
        this.noHotkeys = noHotkeys;
        DataRoot = dataRoot;
        // The data folder is created before settings load, and the language is set before any L.T
        // call below builds menu labels. Basket is built last, after the other properties are
        // assigned. RefreshAsync is started without being awaited.
        Directory.CreateDirectory(dataRoot); Settings = AppSettings.Load(dataRoot); L.Set(Settings.Language); CapturePreferences.Configure(dataRoot); Store = new CaptureStore(Path.Combine(dataRoot, "collection")); License = new LicenseManager(dataRoot); Basket = new BasketWindow(this); License.RefreshAsync(false); System.Windows.Application.Current.MainWindow = Basket;
        var iconInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Valdenia;component/Assets/Valdenia.ico"))!;
        // The icon is cloned so the tray keeps a copy after the stream and the loaded icon are
        // disposed at the end of the constructor; Dispose frees the clone.
        using var iconStream = iconInfo.Stream; using var loadedIcon = new Icon(iconStream); trayIcon = (Icon)loadedIcon.Clone();
        tray = new System.Windows.Forms.NotifyIcon { Text = "Valdenia", Icon = trayIcon, Visible = true };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Menu clicks arrive through WinForms, so each action is run on the WPF dispatcher with
        // Invoke.
        void item(string label, Action action) => menu.Items.Add(L.T(label), null, (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(action));
        item("区域截图", () => Capture("region"));
        item("窗口截图", () => Capture("window"));
        item("当前屏幕", () => Capture("full"));
        item("再次截取上次区域", () => Capture("repeat"));
        item("滚动长截图", () => Capture("scroll"));
        item("取色", () => Capture("color"));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        item("打开截图箱", Show);
        item("显示或隐藏贴图", TogglePins);
        item("恢复全部贴图操作", () => { foreach (var p in pins) p.Reveal(); });
        item("退出", Exit);
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(Show);
        // Hotkey registration needs the basket's native handle, which exists only once
        // SourceInitialized fires. Until then hotkeys stays null and ApplyHotkeys returns early.
        Basket.SourceInitialized += (_, _) => { hotkeys = new Hotkeys(new WindowInteropHelper(Basket).Handle); ApplyHotkeys(); };
    }
    public void Show() { Basket.Show(); Basket.WindowState = WindowState.Normal; Basket.Activate(); Basket.Refresh(null); }
    public void ApplyHotkeys()
    {
        if (hotkeys is null || noHotkeys) return;
        // Each entry maps a localized action name to its configured key string and the action to
        // run. The pin-latest entry pins the newest item whose DeletedUtc is unset, and does
        // nothing when there is none.
        var failed = hotkeys.Apply(new Dictionary<string, (string Key, Action Action)>
        {
            [L.T("区域截图")] = (Settings.CaptureKey, () => Capture("region")),
            [L.T("打开截图箱")] = (Settings.BasketKey, Show),
            [L.T("当前屏幕")] = (Settings.FullKey, () => Capture("full")),
            [L.T("窗口截图")] = (Settings.WindowKey, () => Capture("window")),
            [L.T("再次截取上次区域")] = (Settings.RepeatKey, () => Capture("repeat")),
            [L.T("滚动长截图")] = (Settings.ScrollKey, () => Capture("scroll")),
            [L.T("取色")] = (Settings.ColorKey, () => Capture("color")),
            [L.T("贴出最近截图")] = (Settings.PinKey, () => { var last = Store.Items.LastOrDefault(i => !i.DeletedUtc.HasValue); if (last is not null) Pin(Store.Load(last)); }),
            [L.T("显示或隐藏贴图")] = (Settings.TogglePinsKey, TogglePins),
        });
        if (failed.Count > 0)
        {
            // The failures returned by Apply are listed one per line beneath the heading text.
            var text = L.T("以下快捷键被占用或无效，请在设置中修改：") + "\n" + string.Join("\n", failed);
            Basket.Notify(text); Notify(text);
        }
    }
    /// <summary>
    /// The basket gets the full text, but the balloon text is cut to its first 220 characters.
    /// </summary>
    public void Notify(string text) { Basket.Notify(text); tray.BalloonTipTitle = "Valdenia"; tray.BalloonTipText = text.Length > 220 ? text[..220] : text; tray.ShowBalloonTip(1800); }
    /// <summary>
    /// Fire-and-forget entry point for menu and hotkey callbacks, which cannot await; code that
    /// needs to wait for completion uses CaptureAsync.
    /// </summary>
    public async void Capture(string mode) => await CaptureAsync(mode);
    internal async Task CaptureAsync(string mode)
    {
        // Ignored while another capture runs or during exit. stillCapture is true for the modes
        // that yield a still image directly, so scroll and color are left out. Delay, pointer and
        // own-window inclusion apply only to stillCapture modes.
        if (capturing || exiting) return; bool stillCapture = mode is "region" or "window" or "full" or "desktop" or "repeat";
        bool includeOwn = Settings.IncludeOwnWindows && stillCapture;
        if (mode == "repeat" && lastRegion is null) { Notify(L.T("请先完成一次区域或窗口截图。")); return; }
        // Any visible window other than the basket and the pins blocks the capture, unless own
        // windows are to be included.
        if (!includeOwn && System.Windows.Application.Current.Windows.Cast<Window>().Any(w => w.IsVisible && w != Basket && w is not PinWindow)) { Notify(L.T("请先关闭当前工具窗口，再截图。")); return; }
        capturing = true; var hidden = new List<Window>();
        CaptureResult? result = null; bool stored = false;
        // The finally block always clears capturing and re-shows hidden pins that are still open.
        // It re-shows the basket only when the basket was hidden and nothing was stored.
        try
        {
            if (!includeOwn) { foreach (var w in System.Windows.Application.Current.Windows.Cast<Window>().Where(w => w.IsVisible).ToArray()) { hidden.Add(w); w.Hide(); } }
            // A 3- or 5-second delay returns without capturing if Escape is pressed. With no
            // delay, a 140 ms pause follows the hiding before the screen is read.
            if (stillCapture && Settings.EffectiveDelay > 0) { if (!await WaitForCapture(Settings.EffectiveDelay)) return; } else await Task.Delay(140);
            // Windows can appear during the wait. A new tool window aborts the capture, while a
            // basket or pins that are visible again are hidden once more before Flush.
            var visible = System.Windows.Application.Current.Windows.Cast<Window>().Where(w => w.IsVisible).ToArray();
            if (!includeOwn && visible.Length > 0)
            {
                if (visible.Any(w => w != Basket && w is not PinWindow)) { Notify(L.T("请先关闭当前工具窗口，再截图。")); return; }
                foreach (var w in visible) { if (!hidden.Contains(w)) hidden.Add(w); w.Hide(); }
                DesktopCapture.Flush();
            }
            var ownWindows = includeOwn ? visible.Select(w => new WindowInteropHelper(w).Handle).ToHashSet() : null;
            // Sorting by device name keeps the string stable, for example
            // "DISPLAY1:0,0,1920,1080|DISPLAY2:1920,0,1280,1024". Any change in the set of
            // screens, a position or a size makes repeat drop lastRegion.
            var layout = string.Join("|", System.Windows.Forms.Screen.AllScreens.OrderBy(s => s.DeviceName).Select(s => $"{s.DeviceName}:{s.Bounds.X},{s.Bounds.Y},{s.Bounds.Width},{s.Bounds.Height}"));
            if (mode == "repeat" && layout != lastDisplayLayout) { lastRegion = null; Notify(L.T("显示器布局已改变，请重新框选区域。")); return; }
            // The pointer is drawn only for stillCapture modes with IncludePointer set. Repeat
            // passes the stored rectangle so that only it is grabbed.
            var frame = FreezeDesktop(mode, includeOwn, visible, stillCapture && Settings.IncludePointer, mode == "repeat" ? lastRegion : null);
            // These modes skip the selection UI and default to the Copy action.
            if (mode == "full" || mode == "desktop" || mode == "repeat") result = new CaptureResult(frame.Image, CaptureAction.Copy, frame.Bounds);
            else
            {
                // The two flags select color-picking and window-picking, and own window handles
                // are passed when included. The appearance feature gate is handed over as a
                // callback.
                var shot = new CaptureWindow(frame.Image, frame.Bounds, mode == "color", mode == "window", ownWindows, w => EnsureFeature("appearance", w));
                if (Environment.GetEnvironmentVariable("SNAPTRAY_UI_TEST") == "1") shot.ShowInTaskbar = true;
                if (shot.ShowDialog() == true) result = shot.Result;
            }
            // Scroll mode, or a Scroll action chosen in the selection window, opens ScrollWindow
            // on the selected screen region. Its image replaces the result with a Copy action, and
            // cancelling leaves result null so nothing is stored.
            if (result is not null && (mode == "scroll" || result.Action == CaptureAction.Scroll)) { var scroll = new ScrollWindow(result.ScreenRegion); result = scroll.ShowDialog() == true && scroll.Result is not null ? new CaptureResult(scroll.Result, CaptureAction.Copy, result.ScreenRegion) : null; }
            if (result is not null)
            {
                // Store.Add runs off the UI thread. The title is the localized word plus the local
                // time formatted as MM-dd HH.mm.ss.
                var item = await Task.Run(() => Store.Add(result.Image, L.T("截图") + " " + DateTime.Now.ToString("MM-dd HH.mm.ss")));
                stored = true;
                // Only region and window captures update the repeat target; a repeat keeps the
                // existing one.
                if (mode is "region" or "window") {
                    lastRegion = result.ScreenRegion;
                    lastDisplayLayout = layout;
                }
                HandleAction(item, result.Action); Basket.Refresh(item.Id);
            }
        }
        catch (Exception ex) { Notify(ex.Message); } finally { capturing = false; foreach (var w in hidden) if (w is PinWindow p && pins.Contains(p)) p.Show(); if (!stored && hidden.Contains(Basket)) Show(); }
    }
    /// <summary>
    /// Polls Escape every 35 ms until the given seconds pass, for example about 86 polls for 3
    /// seconds. It returns false if Escape is down during the wait or at its end.
    /// </summary>
    private async Task<bool> WaitForCapture(int seconds)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (DesktopCapture.EscapeDown()) return false;
            await Task.Delay(35);
        }
        return !DesktopCapture.EscapeDown();
    }
    /// <summary>
    /// Pins whose AllowFrameCapture returns true are collected so that finally restores their
    /// protection whether the capture succeeds or fails. Restore is tried on every pin, and the
    /// last restore error is rethrown, replacing any capture exception.
    /// </summary>
    private static DesktopFrame FreezeDesktop(string mode, bool includeOwn, Window[] visible, bool includePointer, Int32Rect? region)
    {
        var capturable = new List<PinWindow>();
        try
        {
            if (includeOwn) foreach (var w in visible.OfType<PinWindow>()) if (w.AllowFrameCapture()) capturable.Add(w);
            if (capturable.Count > 0) DesktopCapture.Flush();
            // With a region, the frame is that rectangle and its bounds. Otherwise Get is asked
            // for the full screen when mode is full.
            return region is { } r ? new DesktopFrame(DesktopCapture.Region(r, includePointer, includeOwn), r) : DesktopCapture.Get(mode == "full", includePointer, includeOwn);
        }
        finally
        {
            Exception? restore = null;
            foreach (var pin in capturable) try { pin.RestoreFrameProtection(); } catch (Exception ex) { restore = ex; }
            if (restore is not null) throw restore;
        }
    }
    /// <summary>
    /// The item is already stored when this runs, so a failure is reported as an unfinished
    /// follow-up step while the image stays in the collection.
    /// </summary>
    public void HandleAction(CaptureItem item, CaptureAction action)
    {
        try
        {
            // Snapshot files are created for this one item and handed to copyFiles together with
            // the loaded image.
            if (action == CaptureAction.Copy) { var files = Store.CreateCopySnapshot([item]); copyFiles(files, Store.Load(item)); Notify(L.T("已暂存并复制")); }
            else if (action == CaptureAction.Pin) { Pin(Store.Load(item)); Notify(L.T("已暂存并贴图")); }
            else if (action == CaptureAction.Ocr) OpenTextTools(item, "ocr");
            else if (action == CaptureAction.SaveAs)
            {
                // FilterIndex is 1-based, so index 2 is the JPEG entry and selects JPEG saving
                // below.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg", FileName = ImageFiles.SafeName(item.Title) + ".png", InitialDirectory = Settings.ExportDirectory };
                if (dlg.ShowDialog() == true)
                {
                    // An existing file is never overwritten; the exception lands in the catch
                    // below and is shown as a notice.
                    if (File.Exists(dlg.FileName)) throw new IOException(L.T("文件已存在，请选择新文件名。"));
                    else ImageFiles.Save(Store.Load(item), dlg.FileName, dlg.FilterIndex == 2);
                }
                // This notice also appears when the dialog is cancelled.
                Notify(L.T("已暂存"));
            }
            else Notify(L.T("已暂存"));
        }
        catch (Exception ex) { Notify(L.T("图片已暂存，后续操作未完成：") + ex.Message); }
    }
    internal void ShowPro(Window owner) { new ProWindow(License) { Owner = owner }.ShowDialog(); }
    /// <summary>
    /// Starts a license refresh without waiting, then checks access. If access is denied, it shows
    /// the upgrade window modally and checks again.
    /// </summary>
    internal bool EnsurePro(Window owner) { License.RefreshAsync(false); if (License.CheckAccess()) return true; ShowPro(owner); return License.CheckAccess(); }
    internal bool EnsureFeature(string feature, Window owner)
    {
        var contract = ProductContract.Current;
        // A feature passes if the contract allows it for windows with false. Otherwise it passes
        // only if the contract allows it with true and EnsurePro also succeeds.
        return contract.Allows(feature, false, "windows") || (contract.Allows(feature, true, "windows") && EnsurePro(owner));
    }
    public void OpenTextTools(CaptureItem item, string mode, System.Windows.Window? owner = null)
    {
        // Opens the text tools modally. After closing, a non-null SearchText that differs from the
        // stored text is saved and the basket is refreshed; a save error becomes a notice.
        var window = new SnapTray.Intelligence.TextToolsWindow(Store.Load(item), DataRoot, mode, item.RecognizedText, w => EnsureFeature("table", w), w => EnsureFeature("ocrProof", w)); if (owner is not null) window.Owner = owner; window.ShowDialog(); var text = window.SearchText; if (text is not null && text != item.RecognizedText) { try { Store.SaveRecognizedText(item, text); Basket.Refresh(item.Id); } catch (Exception ex) { Notify(ex.Message); } }
    }
    /// <summary>
    /// Open pins only; each pin removes itself on Closed, so toggling and exit touch live windows
    /// alone.
    /// </summary>
    private readonly List<PinWindow> pins = new();
    public void Pin(BitmapSource image) { var pin = new PinWindow(image); pins.Add(pin); pin.Closed += (_, _) => pins.Remove(pin); pin.Show(); }
    /// <summary>
    /// If any pin is visible, all pins are hidden; otherwise all are revealed.
    /// </summary>
    public void TogglePins() { if (pins.Any(p => p.IsVisible)) foreach (var p in pins) p.Hide(); else foreach (var p in pins) p.Reveal(); }
    public void Exit()
    {
        if (exiting) return;
        // Exit is refused during a capture, while the basket is busy, or while any tool window is
        // open.
        if (capturing || Basket.IsBusy || System.Windows.Application.Current.Windows.Cast<Window>().Any(w => w.IsVisible && w != Basket && w is not PinWindow)) { Notify(L.T("正在处理图片，请完成或取消后再退出。")); return; }
        // The array copy is needed because closing a pin fires Closed, which removes it from the
        // list being iterated.
        exiting = true; Basket.Exiting = true; foreach (var pin in pins.ToArray()) pin.Close(); Dispose(); System.Windows.Application.Current.Shutdown();
    }
    /// <summary>
    /// Runs once; later calls return early. Hotkeys may still be null if the basket never got a
    /// handle.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; hotkeys?.Dispose(); tray.Visible = false; tray.Dispose(); trayIcon.Dispose(); }
}
