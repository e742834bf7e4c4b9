using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.UI;

namespace SnapTray.Capture;

/// <summary>
/// The frozen desktop shown borderless and topmost exactly over the screen rectangle it came from,
/// with the annotation surface in capture mode and the floating toolbar beside the selection.
/// </summary>
public sealed class CaptureWindow : Window
{
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out NativeRect value, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetCloaked(IntPtr window, int attribute, out int value, int size);
    private delegate bool EnumProc(IntPtr window, IntPtr data);
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }

    private readonly AnnotationSurface surface;
    private readonly AnnotationToolbar? toolbar;
    private readonly Canvas layer = new();
    private readonly Int32Rect bounds;
    private readonly List<Rect> windows = [];
    private Vector moved;
    public CaptureResult? Result { get; private set; }

    public CaptureWindow(BitmapSource image, Int32Rect bounds, bool colorOnly, bool windowMode, HashSet<nint>? ownWindows, Func<Window, bool> ensureAppearance)
    {
        this.bounds = bounds;
        Title = "Valdenia · " + L.T("区域截图"); WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual; Background = Brushes.Black; Left = bounds.X; Top = bounds.Y; Width = bounds.Width; Height = bounds.Height;
        surface = new AnnotationSurface(new AnnotationDocument(image, false), true) { PhysicalBounds = bounds, ColorOnly = colorOnly, RequestText = () => AnnotationTextDialog.Show(this) };
        var root = new Grid();
        root.Children.Add(surface); root.Children.Add(layer);
        Content = root;
        if (windowMode) { CollectWindows(ownWindows); surface.SnapAt = point => windows.Where(r => r.Contains(point)).Select(r => (Rect?)r).FirstOrDefault(); }
        if (colorOnly)
            surface.ColorPicked += color =>
            {
                try { Clipboard.SetText($"#{color.R:X2}{color.G:X2}{color.B:X2}"); } catch (Exception ex) { Theme.Error(this, ex); }
                DialogResult = false;
            };
        else
        {
            toolbar = new AnnotationToolbar(surface, true, () => ensureAppearance(this)) { Visibility = Visibility.Collapsed };
            layer.Children.Add(toolbar);
            toolbar.FinishRequested += Finish;
            toolbar.CancelRequested += () => DialogResult = false;
            toolbar.MoveRequested += delta => { moved += delta; PlaceToolbar(); };
            toolbar.SizeChanged += (_, _) => PlaceToolbar();
            surface.SelectionChanged += (_, _) => PlaceToolbar();
            surface.ConfirmRequested += (_, _) => Finish(CaptureAction.Copy);
        }
        SourceInitialized += (_, _) => Place();
        Loaded += (_, _) => { Place(); Activate(); surface.Focus(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { if (toolbar?.TryClosePopup() != true) DialogResult = false; e.Handled = true; }
            else if (Keyboard.FocusedElement is not TextBoxBase && toolbar?.HasOpenPopup != true) e.Handled = surface.HandleKey(e);
        };
    }

    /// <summary>
    /// Screen pixels are set directly, so the window covers the frame exactly whatever each
    /// monitor's scaling is.
    /// </summary>
    private void Place() => SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010);

    /// <summary>
    /// Below the selection's right edge when there is room, else above it, else inside its bottom;
    /// a drag of the grip shifts it from there.
    /// </summary>
    private void PlaceToolbar()
    {
        if (toolbar is null) return;
        var selection = surface.SelectionClient;
        toolbar.Visibility = selection.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (selection.IsEmpty) return;
        toolbar.MaxWidth = Math.Max(200, ActualWidth - 16);
        double width = toolbar.ActualWidth, height = toolbar.ActualHeight;
        double y = selection.Bottom + 8;
        if (y + height > ActualHeight) y = selection.Top - height - 8;
        if (y < 0) y = Math.Max(0, selection.Bottom - height - 8);
        Canvas.SetLeft(toolbar, Math.Clamp(selection.Right - width + moved.X, 0, Math.Max(0, ActualWidth - width)));
        Canvas.SetTop(toolbar, Math.Clamp(y + moved.Y, 0, Math.Max(0, ActualHeight - height)));
    }

    private void Finish(CaptureAction action)
    {
        try
        {
            Result = new CaptureResult(AnnotationRenderer.Render(surface.Document), action, CaptureGeometry.ToScreen(surface.Document.Selection, bounds));
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { toolbar?.SetStatus(ex.Message); }
    }

    /// <summary>
    /// The visible, uncloaked top-level windows, top-most first, in image coordinates. This
    /// process's windows are skipped unless they were on screen for this capture.
    /// </summary>
    private void CollectWindows(HashSet<nint>? ownWindows)
    {
        var self = (uint)Environment.ProcessId;
        var image = new Rect(0, 0, bounds.Width, bounds.Height);
        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window) || IsIconic(window)) return true;
            if (DwmGetCloaked(window, 14, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(window, out var process);
            if (process == self && ownWindows?.Contains(window) != true) return true;
            if (DwmGetWindowAttribute(window, 9, out var r, Marshal.SizeOf<NativeRect>()) != 0) return true;
            var rect = new Rect(r.Left - bounds.X, r.Top - bounds.Y, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));
            rect.Intersect(image);
            if (!rect.IsEmpty && rect.Width >= 1 && rect.Height >= 1) windows.Add(rect);
            return true;
        }, IntPtr.Zero);
    }
}
