/*
 * Polls a fixed screen region on a timer, adds frames to a ScrollStitcher while the user scrolls,
 * and shows the growing stitched image as a preview. A frame is added on the first tick, and after
 * that only when its fingerprint matches the previous tick's, so the view must hold still for at
 * least one interval. The flags busy, completing and closed coordinate the async Tick with the
 * Finish button and with window closing. Finish waits for any running tick, stores the stitched
 * image in Result and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SnapTray.Native;
namespace SnapTray.UI;
public sealed class ScrollWindow : Window
{
    private readonly ScrollStitcher stitcher = new();
    private readonly Int32Rect region;
    /// <summary>
    /// A frame is stitched only when two captures 450 ms apart give the same fingerprint.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private readonly TextBlock status;
    private readonly Image preview;
    private readonly Button finish;
    /// <summary>
    /// Fingerprint of the previous tick's capture. It is updated on every tick, whether or not the
    /// frame was added.
    /// </summary>
    private ulong last;
    private bool first = true;
    /// <summary>
    /// Set while a tick is running, because the timer keeps firing during the awaits in Tick.
    /// </summary>
    private bool busy;
    private bool closed;
    private bool completing;
    public BitmapSource? Result { get; private set; }
    public ScrollWindow(Int32Rect region)
    {
        this.region = region;
        Title = L.T("滚动长截图");
        Width = 380; Height = 560; MinWidth = 320; MinHeight = 440; Topmost = true;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(Theme.Text("缓慢滚动选中的区域", 21, true));
        var hint = Theme.Text("画面停稳后自动采集。无法匹配时停止滚动，保留当前结果。", 14, false);
        hint.Foreground = Theme.Muted;
        header.Children.Add(hint);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        status = Theme.Text("等待画面稳定…", 14, false);
        status.Foreground = Theme.Muted;
        System.Windows.Automation.AutomationProperties.SetAutomationId(status, "ScrollStatus");
        footer.Children.Add(status);
        preview = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(preview, "ScrollPreview");
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // If busy is set, this handler polls every 20 ms until the running tick ends, so Result is
        // not read while Add is still running. With zero frames it restarts the timer, and the
        // button stays disabled until a tick's finally block enables it.
        finish = Theme.Button("完成", async () =>
        {
            if (completing) return;
            completing = true; timer.Stop(); finish.IsEnabled = false;
            while (busy && !closed) await System.Threading.Tasks.Task.Delay(20);
            if (closed) return;
            if (stitcher.Frames == 0) { completing = false; timer.Start(); return; }
            Result = stitcher.Result(); DialogResult = true;
        }, "ScrollDone", true);
        finish.IsDefault = true; finish.IsEnabled = false;
        var cancel = Theme.Button("取消", () => Close(), "ScrollCancel", false);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        actions.Children.Add(finish);
        footer.Children.Add(actions);
        var previewHost = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(226, 230, 237)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), ClipToBounds = true };
        previewHost.Child = preview;
        root.Children.Add(previewHost);
        Content = root;
        // Keeps this window out of screen captures so it never appears in the stitched region.
        // This is skipped when SNAPTRAY_UI_TEST is "1".
        SourceInitialized += (_, _) => { if (System.Environment.GetEnvironmentVariable("SNAPTRAY_UI_TEST") != "1") DesktopCapture.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, PinWindow.WdaExcludeFromCapture); };
        // Places the window 20 px from the top-right of the work area, with Left clamped at 0 when
        // the work area is narrower than the window.
        Loaded += (_, _) => { Left = Math.Max(0, SystemParameters.WorkArea.Right - Width - 20); Top = 20; timer.Start(); };
        Closed += (_, _) => { closed = true; timer.Stop(); };
        timer.Tick += Tick;
    }
    private async void Tick(object? sender, EventArgs e)
    {
        if (busy || closed || completing) return;
        busy = true;
        try
        {
            var frame = DesktopCapture.Region(region, false, false);
            var hash = await System.Threading.Tasks.Task.Run(() => ScrollStitcher.Fingerprint(frame));
            // The window may close during an await, so each await is followed by this check.
            if (closed) return;
            if (first || hash == last)
            {
                first = false;
                // Add and Result both run off the UI thread. Only the finished bitmap comes back
                // for the preview.
                var accepted = await System.Threading.Tasks.Task.Run(() => { var (ok, code) = stitcher.Add(frame); return (ok, code, Image: ok ? stitcher.Result() : null); });
                if (closed) return;
                if (accepted.ok)
                {
                    preview.Source = accepted.Image;
                    status.Text = $"{L.T("已采集")} {stitcher.Frames} · {accepted.Image!.PixelHeight} px";
                }
                else if (accepted.code is "overlap" or "limit" or "size")
                {
                    status.Text = L.T("无法可靠拼接。请完成当前结果，或取消后重新选择区域。");
                    timer.Stop();
                }
            }
            last = hash;
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = ex.Message;
            timer.Stop();
        }
        finally
        {
            busy = false;
            // Finish is enabled only once at least one frame is stitched. It is left untouched
            // while completing, so the handler's disabled state holds.
            if (!closed && !completing) finish.IsEnabled = stitcher.Frames > 0;
        }
    }
}
