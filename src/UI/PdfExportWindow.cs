/*
 * Shows a WPF window where the user picks the PDF layout, page orientation, long-image splitting
 * and export quality for a fixed list of captures, and previews the resulting pages one at a time.
 * Every option change rebuilds the page plan with PdfLayout.Create, refills the page selector and
 * navigation, then starts an asynchronous render of the current page. Renders run on a background
 * thread behind a single static semaphore slot, and a generation counter with a cancellation token
 * makes older renders give way to the newest. Save becomes usable only after the current page has
 * rendered, and the caller reads the chosen Options once DialogResult is true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.Core;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SnapTray.UI;

public sealed class PdfExportWindow : Window
{
    private readonly CaptureStore store;
    /// <summary>
    /// Filled in the constructor from a new collection built from the caller's list, so later
    /// changes to that list do not shift ImageIndex values in the plan.
    /// </summary>
    private readonly IReadOnlyList<CaptureItem> items;
    private readonly Image preview = new() { Stretch = Stretch.Uniform, Margin = new Thickness(16) };
    private readonly TextBlock summary = Theme.Text("", 14, true);
    private readonly TextBlock status = Theme.Text("", 13);
    private readonly TextBlock qualityHint = Theme.Text("", 12);
    private readonly ComboBox layout;
    private readonly ComboBox quality;
    private readonly ComboBox orientation;
    private readonly ComboBox pageNumber;
    private readonly CheckBox split;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button save;
    /// <summary>
    /// Token source of the render in flight; each new render replaces it, and a render clears it in
    /// its finally block only if it is still the current one.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// changing is raised while the code itself sets the page selector, so its SelectionChanged
    /// handler does not call SelectPage again; closed stops all further planning and rendering once
    /// the window has closed.
    /// </summary>
    private bool changing, closed;
    /// <summary>
    /// Incremented by every plan rebuild and every render start; a render compares its saved value
    /// on completion, and a mismatch means newer work exists and its result is dropped.
    /// </summary>
    private int generation;
    public PdfOptions Options { get; private set; } = new(
        PdfLayoutMode.Automatic,
        PdfQuality.Lossless,
        PdfOrientation.Automatic,
        false);
    internal IReadOnlyList<PdfPage> Pages { get; private set; } =
        [];
    internal int CurrentPage { get; private set; }
    /// <summary>
    /// Tied to the Save button, which is enabled only after a successful render of the current page
    /// and disabled by any new render or error.
    /// </summary>
    internal bool PreviewReady => this.save.IsEnabled;
    /// <summary>
    /// The latest render task, kept so callers can await the preview that is currently being
    /// produced.
    /// </summary>
    internal Task PreviewTask { get; private set; } = Task.CompletedTask;

    public PdfExportWindow(CaptureStore store, IReadOnlyList<CaptureItem> items)
    {
        this.store = store;
        this.items = [.. items];
        Title = L.T("PDF 排版与导出");
        Width = 1060;
        Height = 790;
        MinWidth = 720;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) };
        var heading = Theme.Text("PDF 排版与导出", 25, true);
        heading.Margin = new Thickness(0, 0, 0, 14);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        status.Foreground = Theme.Muted;
        AutomationProperties.SetAutomationId(this.status, "PdfStatus");
        footer.Children.Add(status);
        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var cancel = Theme.Button("取消", Close, "CancelPdf");
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        // Save sets DialogResult only when a preview is ready, so the dialog never reports success
        // while a render is pending or has failed.
        this.save = Theme.Button("保存 PDF…", () =>
        {
            if (PreviewReady)
            {
                DialogResult = true;
            }
        }, "SavePdf", true);
        save.IsEnabled = false;
        actions.Children.Add(save);
        footer.Children.Add(actions);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(255) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var settings = new StackPanel();
        layout = Choice(settings, "排版方式", "PdfLayout",
            ["自动排版", "每页 1 张", "每页 2 张", "每页 4 张", "页面适配图片"]);
        orientation = Choice(settings, "A4 页面方向", "PdfOrientation",
            ["自动方向", "纵向", "横向"]);
        split = new CheckBox
        {
            Content = Theme.Text("长图分成多页", 13),
            Margin = new Thickness(0, 0, 0, 16)
        };
        AutomationProperties.SetAutomationId(split, "PdfSplitLong");
        AutomationProperties.SetName(split, L.T("长图分成多页"));
        settings.Children.Add(split);
        quality = Choice(settings, "导出画质", "PdfQuality",
            ["原始清晰度（无损）", "高清压缩", "小文件"]);
        qualityHint.Foreground = Theme.Muted;
        settings.Children.Add(qualityHint);
        var warning = Theme.Text("自动排版按尺寸组合图片。请在预览中检查文字大小；可返回截图箱调整图片顺序。", 12);
        warning.Foreground = Theme.Muted;
        warning.Margin = new Thickness(0, 16, 0, 0);
        settings.Children.Add(warning);
        grid.Children.Add(Card(new ScrollViewer
        {
            Content = settings,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }));
        var previewPanel = new DockPanel();
        summary.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(summary, Dock.Top);
        previewPanel.Children.Add(summary);
        AutomationProperties.SetAutomationId(this.summary, "PdfPageSummary");
        var navigation = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };
        DockPanel.SetDock(navigation, Dock.Bottom);
        previewPanel.Children.Add(navigation);
        previous = Theme.Button("上一页", () => SelectPage(CurrentPage - 1), "PdfPrevious");
        navigation.Children.Add(previous);
        pageNumber = new ComboBox
        {
            MinWidth = 68,
            MaxWidth = 90,
            Margin = new Thickness(6, 0, 10, 8),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(pageNumber, "PdfPageNumber");
        AutomationProperties.SetName(pageNumber, L.T("预览页码"));
        navigation.Children.Add(pageNumber);
        next = Theme.Button("下一页", () => SelectPage(CurrentPage + 1), "PdfNext");
        navigation.Children.Add(next);
        AutomationProperties.SetAutomationId(this.preview, "PdfPagePreview");
        var previewArea = new Border
        {
            Child = this.preview,
            Background = new SolidColorBrush(Color.FromRgb(226, 232, 239)),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        };
        AutomationProperties.SetAutomationId(previewArea, "PdfPreviewArea");
        previewPanel.Children.Add(previewArea);
        var previewCard = Card(previewPanel);
        Grid.SetColumn(previewCard, 2);
        grid.Children.Add(previewCard);
        root.Children.Add(grid);
        Content = root;
        // Handlers are attached only after every control exists; Choice already set each combo's
        // SelectedIndex to 0, so that initial selection does not trigger ChangeOptions.
        layout.SelectionChanged += (_, _) => ChangeOptions();
        quality.SelectionChanged += (_, _) => ChangeOptions();
        orientation.SelectionChanged += (_, _) => ChangeOptions();
        split.Checked += (_, _) => ChangeOptions();
        split.Unchecked += (_, _) => ChangeOptions();
        pageNumber.SelectionChanged += (_, _) =>
        {
            if (!changing)
            {
                SelectPage(pageNumber.SelectedIndex);
            }
        };
        // The first plan is built synchronously, but the first render waits for Loaded so it
        // starts only once the window is on screen.
        TryUpdatePlan();
        Loaded += (_, _) => RequestPreview();
        Closed += (_, _) =>
        {
            closed = true;
            pending?.Cancel();
            preview.Source = null;
        };
    }

    /// <summary>
    /// Any option control change comes here, and a preview is requested only if the new plan was
    /// built without an exception.
    /// </summary>
    private void ChangeOptions()
    {
        if (changing || closed)
        {
            return;
        }

        if (TryUpdatePlan())
        {
            RequestPreview();
        }
    }

    /// <summary>
    /// Cancels the running render and bumps generation before planning, so an older render cannot
    /// overwrite the new plan. On failure the pages and selector are emptied, navigation is
    /// disabled and the message is shown, and false tells the caller not to request a preview.
    /// </summary>
    private bool TryUpdatePlan()
    {
        pending?.Cancel();
        generation++;
        try
        {
            UpdatePlan();
            return true;
        }
        catch (Exception exception)
        {
            Pages = [];
            CurrentPage = 0;
            changing = true;
            try
            {
                pageNumber.ItemsSource = null;
                pageNumber.SelectedIndex = -1;
            }
            finally
            {
                changing = false;
            }

            UpdateNavigation();
            ShowPreviewError(exception.Message);
            return false;
        }
    }

    private void UpdatePlan()
    {
        // The selected index is cast straight to the enum, so each choice list must stay in the
        // same order as its enum values.
        var mode = (PdfLayoutMode)layout.SelectedIndex;
        // Orientation is disabled for ImageSize. Split applies only to Automatic and OnePerPage,
        // and the option is true only when the box is both enabled and checked, so a tick left
        // over from another mode is ignored.
        orientation.IsEnabled = mode != PdfLayoutMode.ImageSize;
        split.IsEnabled = mode is PdfLayoutMode.Automatic or PdfLayoutMode.OnePerPage;
        Options = new PdfOptions(
            mode,
            (PdfQuality)quality.SelectedIndex,
            (PdfOrientation)orientation.SelectedIndex,
            split.IsEnabled && split.IsChecked == true);
        qualityHint.Text = L.T(Options.Quality switch
        {
            PdfQuality.Lossless => "保留完整像素和透明度，不降低分辨率。文件可能较大。",
            PdfQuality.High => "适度降低分辨率并使用高质量 JPEG，兼顾清晰度和大小。透明区域变为白色。",
            _ => "进一步降低分辨率和 JPEG 质量，适合发送。透明区域变为白色。"
        });
        // Only each capture's width and height reach the layout, in item order; placements refer
        // back to captures through ImageIndex.
        Pages = PdfLayout.Create(items.Select(item =>
            new PdfSource(item.Width, item.Height)).ToArray(), Options);
        changing = true;
        try
        {
            // The selector lists page numbers 1 to Count while its indexes stay zero-based,
            // matching CurrentPage; a rebuilt plan always returns to the first page.
            pageNumber.ItemsSource = Enumerable.Range(1, Pages.Count).ToArray();
            CurrentPage = 0;
            pageNumber.SelectedIndex = 0;
        }
        finally
        {
            changing = false;
        }

        UpdateNavigation();
    }

    /// <summary>
    /// For example, with 3 pages and CurrentPage 2, Previous is enabled, Next is disabled and the
    /// summary reads page 3 of 3; with no pages it shows 0 of 0.
    /// </summary>
    private void UpdateNavigation()
    {
        previous.IsEnabled = CurrentPage > 0;
        next.IsEnabled = CurrentPage + 1 < Pages.Count;
        summary.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            L.T("第 {0} / {1} 页 · 共 {2} 张图片"),
            Pages.Count == 0 ? 0 : CurrentPage + 1,
            Pages.Count,
            items.Count);
    }

    /// <summary>
    /// Out-of-range indexes and the page already shown are ignored, so Previous on the first page
    /// and Next on the last do nothing.
    /// </summary>
    internal void SelectPage(int index)
    {
        if (closed || index < 0 || index >= Pages.Count || index == CurrentPage)
        {
            return;
        }

        CurrentPage = index;
        changing = true;
        try
        {
            pageNumber.SelectedIndex = index;
        }
        finally
        {
            changing = false;
        }

        UpdateNavigation();
        RequestPreview();
    }

    /// <summary>
    /// Stores the task rather than awaiting it, so UI handlers return at once and callers can still
    /// wait through PreviewTask.
    /// </summary>
    private void RequestPreview() => PreviewTask = RefreshPreviewAsync();

    internal async Task RefreshPreviewAsync()
    {
        if (closed || Pages.Count == 0)
        {
            return;
        }

        pending?.Cancel();
        var cancellation = new CancellationTokenSource();
        pending = cancellation;
        var version = ++generation;
        // The page is read on the UI thread before Task.Run, so the background work does not touch
        // Pages or CurrentPage, which a later plan may replace.
        var page = Pages[CurrentPage];
        var token = cancellation.Token;
        // The old image is cleared and Save disabled until this render finishes, so a stale page
        // is never shown as ready.
        this.save.IsEnabled = false;
        preview.Source = null;
        status.Foreground = Theme.Muted;
        status.Text = L.T("正在生成预览…");
        try
        {
            var rendered = await Task.Run(async () =>
            {
                // The wait on the shared gate also observes the token, so a superseded render can
                // stop while queued behind another one.
                await PreviewGate.WaitAsync(token);
                try
                {
                    return RenderPage(
                        this.store,
                        this.items,
                        page,
                        token);
                }
                finally
                {
                    PreviewGate.Release();
                }
            }, token);
            // The await resumes on the UI thread. A closed window or a newer plan or render
            // (version mismatch) means this bitmap belongs to outdated state and is discarded.
            if (closed || version != generation)
            {
                return;
            }

            preview.Source = rendered;
            save.IsEnabled = true;
            status.Text = L.T("预览用于核对排版；无损导出保留完整像素。");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!closed && version == generation)
            {
                ShowPreviewError(exception.Message);
            }
        }
        finally
        {
            // A newer render may already have stored its own source in pending, which must stay in
            // place so it can still be cancelled.
            if (ReferenceEquals(pending, cancellation))
            {
                pending = null;
            }
            cancellation.Dispose();
        }
    }

    internal void ShowPreviewError(string message)
    {
        this.save.IsEnabled = false;
        preview.Source = null;
        status.Text = L.T("无法生成预览：") + " " + message;
        status.Foreground = System.Windows.Media.Brushes.Firebrick;
    }

    /// <summary>
    /// Scales the page to fit 1200 by 1600 pixels, keeping its aspect ratio. For a 595 by 842 page,
    /// min(1200/595, 1600/842) gives about 1.900, so the bitmap is 1131 by 1600. Placements are
    /// scaled by the same factor, and every image is prepared, with a cancellation check before
    /// each one, before the single draw onto white.
    /// </summary>
    internal static BitmapSource RenderPage(CaptureStore store, IReadOnlyList<CaptureItem> items,
        PdfPage page, CancellationToken token)
    {
        const double maxHeight = 1600;
        var previewScale = Math.Min(1200 / page.Width,
            maxHeight / page.Height);
        var width = Math.Max(1, (int)Math.Ceiling(page.Width * previewScale));
        var height = Math.Max(1, (int)Math.Ceiling(page.Height * previewScale));
        var thumbnails = new List<(BitmapSource Image, Rect Destination)>();
        foreach (var placement in page.Images)
        {
            token.ThrowIfCancellationRequested();
            var image = PreviewImage(store, items[placement.ImageIndex], placement, previewScale);
            var destination = new Rect(
                placement.X * previewScale,
                placement.Y * previewScale,
                placement.Width * previewScale,
                placement.Height * previewScale);
            thumbnails.Add((image, destination));
        }

        token.ThrowIfCancellationRequested();
        return ImageFiles.Draw(width, height, Colors.White, drawing =>
        {
            foreach (var thumbnail in thumbnails)
            {
                drawing.DrawImage(thumbnail.Image, thumbnail.Destination);
            }
        });
    }

    /// <summary>
    /// Loads the capture and, for a placement that covers only a horizontal band of it, as when a
    /// long image is split, crops the rows SourceY to SourceY plus SourceHeight at full width. It
    /// then redraws the result onto a white bitmap sized to the scaled placement, rounded up and at
    /// least 1 pixel.
    /// </summary>
    private static BitmapSource PreviewImage(CaptureStore store, CaptureItem item,
        PdfPlacement placement, double scale)
    {
        var source = store.Load(item, false);
        // A placement starting at row 0 and spanning the full pixel height uses the whole image,
        // so no crop is made.
        if (placement.SourceY != 0 || placement.SourceHeight != source.PixelHeight)
        {
            source = ImageFiles.Crop(source, new Int32Rect(
                0, placement.SourceY, source.PixelWidth, placement.SourceHeight));
        }

        var width = Math.Max(1, (int)Math.Ceiling(placement.Width * scale));
        var height = Math.Max(1, (int)Math.Ceiling(placement.Height * scale));
        return ImageFiles.Draw(width, height, Colors.White, drawing =>
            drawing.DrawImage(source, new Rect(0, 0, width, height)));
    }

    /// <summary>
    /// Adds a bold label above a combo whose items are translated through L.T and shown with a
    /// wrapping text template, so long choices wrap inside the 255-wide settings column. The first
    /// item is preselected, and the label doubles as the accessible name.
    /// </summary>
    private static ComboBox Choice(System.Windows.Controls.Panel panel, string label, string id,
        string[] choices)
    {
        var title = Theme.Text(label, 13, true);
        title.Margin = new Thickness(0, 0, 0, 6);
        panel.Children.Add(title);
        var template = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        template.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding());
        template.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var combo = new ComboBox
        {
            ItemsSource = choices.Select(L.T).ToArray(),
            SelectedIndex = 0,
            Margin = new Thickness(0, 0, 0, 16),
            ItemTemplate = new DataTemplate { VisualTree = template }
        };
        AutomationProperties.SetAutomationId(combo, id);
        AutomationProperties.SetName(combo, L.T(label));
        panel.Children.Add(combo);
        return combo;
    }

    private static Border Card(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(16),
        Background = System.Windows.Media.Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(226, 230, 237)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12)
    };

    /// <summary>
    /// Static, so a single slot is shared by every instance of this window and only one preview
    /// renders at a time across them.
    /// </summary>
    private static readonly SemaphoreSlim PreviewGate = new(1, 1);
}
