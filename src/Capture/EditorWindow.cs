using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SnapTray.UI;

namespace SnapTray.Capture;

/// <summary>
/// Edits a stored image with the same surface and toolbar as a capture, the whole image selected.
/// Finishing sets Result and Action and closes with true; cancelling closes with false.
/// </summary>
public sealed class EditorWindow : Window
{
    private readonly AnnotationSurface surface;
    private readonly AnnotationToolbar toolbar;
    public BitmapSource? Result { get; private set; }
    public CaptureAction Action { get; private set; }

    public EditorWindow(BitmapSource image, Func<Window, bool> ensureAppearance)
    {
        Title = "Valdenia · " + L.T("编辑"); Width = 1180; Height = 800; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        surface = new AnnotationSurface(new AnnotationDocument(image, true), false) { RequestText = () => AnnotationTextDialog.Show(this) };
        toolbar = new AnnotationToolbar(surface, false, () => ensureAppearance(this)) { Margin = new Thickness(8) };
        toolbar.FinishRequested += Finish;
        toolbar.CancelRequested += () => DialogResult = false;
        surface.ConfirmRequested += (_, _) => Finish(CaptureAction.Copy);
        var root = new DockPanel { Background = Theme.Canvas };
        DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar); root.Children.Add(surface);
        Content = root;
        Loaded += (_, _) => surface.Focus();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { if (!toolbar.TryClosePopup()) DialogResult = false; e.Handled = true; }
            else if (Keyboard.FocusedElement is not TextBoxBase && !toolbar.HasOpenPopup) e.Handled = surface.HandleKey(e);
        };
    }

    private void Finish(CaptureAction action)
    {
        try { Result = AnnotationRenderer.Render(surface.Document); Action = action; DialogResult = true; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { toolbar.SetStatus(ex.Message); }
    }
}
