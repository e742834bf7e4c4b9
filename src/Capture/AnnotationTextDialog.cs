/*
 * Shows a modal, resizable text-entry window centred on its owner and returns the typed text, or
 * null when it is cancelled or closed. The primary button sets DialogResult only when the box
 * holds non-whitespace text, which ends ShowDialog with true; with blank text the window stays
 * open.
 */
using System.Windows;
using System.Windows.Controls;
using SnapTray.UI;

namespace SnapTray.Capture;

internal static class AnnotationTextDialog
{
    public static string? Show(Window owner)
    {
        var dialog = new Window
        {
            Owner = owner,
            Title = L.T("输入文字"),
            FontFamily = UiTypography.Family,
            Width = 440,
            Height = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            MinWidth = 280,
            MinHeight = 180,
            ShowInTaskbar = false,
            Topmost = owner.Topmost,
        };
        var root = new DockPanel { Margin = new Thickness(20) };
        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // The buttons are docked and added before the text box, so the box, as the DockPanel's
        // last child, fills the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var cancel = Theme.Button("取消", () => dialog.Close());
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        // The handler here is empty because the real click logic needs the text box, which is
        // attached after it exists.
        var ok = Theme.Button("添加文字", () => { }, primary: true);
        actions.Children.Add(ok);
        var input = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 20,
            Padding = new Thickness(12),
        };
        root.Children.Add(input);
        ok.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(input.Text))
            {
                dialog.DialogResult = true;
            }
        };
        dialog.Loaded += (_, _) => input.Focus();
        dialog.Content = root;
        // Multi-line text is returned exactly as typed, including line breaks and surrounding
        // whitespace.
        return dialog.ShowDialog() == true ? input.Text : null;
    }
}
