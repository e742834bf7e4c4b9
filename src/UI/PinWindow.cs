/*
 * Shows a captured bitmap in a borderless, topmost, resizable window and, once its native handle
 * exists, asks Windows to exclude it from screen capture, recording whether that worked in
 * excluded. The user drags, zooms, fades and closes the pin with mouse and keyboard, and the
 * context menu copies the image, turns on click-through or hides it. A caller that needs the pin
 * inside a frame capture calls AllowFrameCapture, captures, then calls RestoreFrameProtection.
 * Reveal undoes click-through and hiding, reapplying the exclusion first when it was in effect.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.Native;

namespace SnapTray.UI;

/// <summary>
///     Floating screenshot that is excluded from screen capture. Frame capture
///     may lift the exclusion briefly; it is restored afterwards.
/// </summary>
public sealed class PinWindow : Window
{
    private const uint WdaNone = 0x0;
    internal const uint WdaExcludeFromCapture = 0x11;
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;

    /// <summary>
    /// Set only from the result of the first affinity call, so false means the pin was never
    /// excluded and frame capture needs no lift or restore.
    /// </summary>
    private bool excluded;

    public PinWindow(BitmapSource source)
    {
        Title = L.T("贴图"); Topmost = true; WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip; Background = Brushes.Transparent;
        AllowsTransparency = true; ShowInTaskbar = false;
        // The extra 12 pixels cover the 4 pixel image margin plus the 2 pixel border on each side,
        // (4 + 2) × 2; a 1920×300 image opens at 700×312, and Stretch.Uniform letterboxes it.
        Width = Math.Min(700, source.PixelWidth + 12);
        Height = Math.Min(700, source.PixelHeight + 12);
        MinWidth = 60; MinHeight = 60;
        Image image = new() { Source = source, Stretch = Stretch.Uniform,
            Margin = new Thickness(4) };
        Border border = new() { Child = image, BorderBrush = Theme.Blue,
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(4),
            Background = Brushes.White };
        Content = border;
        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws InvalidOperationException when the left button is already up, and
            // that exception is ignored.
            if (e.ClickCount == 2) Close();
            else try { DragMove(); }
                catch (InvalidOperationException) { }  // released after drop
        };
        MouseWheel += (_, e) =>
        {
            // Ctrl+wheel = opacity, plain wheel = zoom
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                Opacity = Math.Clamp(Opacity + (e.Delta > 0 ? 0.1 : -0.1), 0.15, 1);
            else
            {
                // Each wheel notch scales by 1.1 either way, so 500 becomes 550 or about 454.5.
                // Width and height are clamped separately, so the aspect ratio can drift at 60 or
                // 4000.
                double factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
                Width = Math.Clamp(Width * factor, 60, 4000);
                Height = Math.Clamp(Height * factor, 60, 4000);
            }
        };
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        ContextMenu menu = new();
        Item("复制图片", () => NativeClipboard.WriteImage(source));
        // Click-through stops the window from getting mouse input, so this menu cannot switch it
        // back; Reveal clears it.
        Item("点击穿透（从托盘恢复）", () => SetThrough(true));
        Item("隐藏贴图", Hide);
        Item("关闭贴图", Close);
        ContextMenu = menu;
        // The affinity call needs an HWND, which exists only from SourceInitialized. A failed call
        // leaves excluded false, so the pin stays capturable and AllowFrameCapture reports it as
        // never excluded.
        SourceInitialized += (_, _) => excluded = DesktopCapture
            .SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle,
                WdaExcludeFromCapture);
        ToolTip = L.T("拖动移动 · 滚轮缩放 · Ctrl+滚轮透明度 · 双击关闭");

        void Item(string text, Action a)
        {
            MenuItem item = new() { Header = L.T(text) };
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }
    }

    /// <summary>Lifts the capture exclusion; returns false when the pin was
    /// never excluded.</summary>
    public bool AllowFrameCapture()
    {
        // Returns false without touching the affinity, which tells the caller to skip
        // RestoreFrameProtection. If lifting fails it throws and the exclusion stays in place.
        if (!excluded) return false;
        if (!DesktopCapture.SetWindowDisplayAffinity(
            new WindowInteropHelper(this).Handle,
            WdaNone))
            throw new InvalidOperationException(L.T("无法截取贴图，请重试。"));
        return true;
    }

    /// <summary>Failure to restore the exclusion hides the pin.</summary>
    public void RestoreFrameProtection()
    {
        // Does not check excluded itself; Reveal does. On failure the window is hidden before
        // throwing, so a pin without exclusion is not left on screen.
        if (!DesktopCapture.SetWindowDisplayAffinity(
            new WindowInteropHelper(this).Handle,
            WdaExcludeFromCapture))
        {
            Hide();
            throw new InvalidOperationException(L.T("无法恢复贴图保护，已隐藏贴图。"));
        }
    }

    public void SetThrough(bool enabled)
    {
        IntPtr handle = new WindowInteropHelper(this).Handle;
        // Reads the extended style, sets or clears only the transparent bit, and writes it back,
        // keeping all other style bits.
        long style = DesktopCapture.GetWindowLongPtr(handle,
            GwlExStyle).ToInt64();
        style = enabled ? style | WsExTransparent
            : style & ~WsExTransparent;
        DesktopCapture.SetWindowLongPtr(handle,
            GwlExStyle, new IntPtr(style));
    }

    public void Reveal()
    {
        // If restoring throws, Show is never reached and the pin stays hidden.
        if (excluded) RestoreFrameProtection();
        SetThrough(false);
        Show();
        Activate();
    }
}
