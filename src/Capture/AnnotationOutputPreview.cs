/*
 * Shows the document's final rendered output in a modal window on top of the editor. The bitmap
 * comes from AnnotationRenderer.Render, and the footer shows its real pixel size. Any failure
 * during rendering or window setup, such as an empty selection or an output over the size limits,
 * is reported in a warning message box instead of being thrown to the caller.
 */
using SnapTray.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SnapTray.Capture;

/// <summary>
/// 标注输出预览：复用 <see cref="AnnotationRenderer"/>，确保预览、复制、保存三者像素一致。
/// </summary>
internal static class AnnotationOutputPreview
{
    public static void Show(Window owner, AnnotationDocument document)
    {
        try
        {
            BitmapSource output = AnnotationRenderer.Render(document);
            var preview = new Window
            {
                Owner = owner,
                Title = L.T("输出预览"),
                Width = 900,
                Height = 680,
                MinWidth = 320,
                MinHeight = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = owner?.Topmost ?? false,
                ShowInTaskbar = false
            };
            var root = new DockPanel { Background = Theme.Surface, Margin = new Thickness(16) };
            preview.Content = root;

            var footer = new StackPanel { Margin = new Thickness(4, 12, 4, 0) };
            // The footer is docked and added before the image border. The border, as the last
            // child, then fills the remaining space.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            footer.Children.Add(new TextBlock
            {
                Text = $"{output.PixelWidth} × {output.PixelHeight} px — {L.T("此预览与复制、保存的像素一致")}",
                Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });
            Button back = Theme.Button("返回编辑", () => { preview.Close(); }, null, true);
            // IsCancel lets Escape close the preview as well.
            back.IsCancel = true;
            back.HorizontalAlignment = HorizontalAlignment.Right;
            back.Margin = new Thickness(0, 8, 0, 0);
            footer.Children.Add(back);

            var checker = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(237, 240, 245)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20)
            };
            // Uniform stretch scales the bitmap to fit the window. The on-screen size can differ
            // from the pixel size printed in the footer.
            checker.Child = new Image { Source = output, Stretch = System.Windows.Media.Stretch.Uniform };
            root.Children.Add(checker);
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"{L.T("无法生成预览")}: {ex.Message}", L.T("输出预览"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
