/*
 * Builds the floating toolbar for annotating a capture: tool buttons, undo and redo, a menu of
 * extra actions, the finish actions, a property row, an optional image decoration panel and a
 * status line. Button and property handlers write straight to the AnnotationSurface and its
 * Document. The document's Changed event and the surface's SelectionChanged event call Refresh,
 * which pulls tool, selection, busy and decoration state back into the controls. Finishing,
 * cancelling and dragging are not handled here; they are raised as events for the host. Ink
 * colour, width, font size and aspect ratio are saved to CapturePreferences each time one of them
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Markup;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace SnapTray.Capture;

/// <summary>
/// A Border whose single child is a vertically scrolling ScrollViewer, so the toolbar can be
/// clipped in height and still reach every row. Horizontal scrolling is disabled, so the wrap
/// panels inside wrap rather than scroll.
/// </summary>
internal sealed class AnnotationToolbar : Border
{
    private static readonly Brush ToolbarBackground = SnapTray.UI.Theme.DarkGlass;
    /// <summary>
    /// Shared static brushes are frozen by GlassBrush, so one instance can back every toolbar that
    /// is created.
    /// </summary>
    private static readonly Brush ControlBackground = GlassBrush("#FF485357", "#FF303B40", "#FF364448");
    private static readonly Brush SelectedBackground = GlassBrush("#FF278D90", "#FF17666D", "#FF226F75");
    private static readonly Brush Rim = GlassBrush("#FFBBC9CD", "#FF687B80", "#FF839493");
    private static readonly Brush Edge = SnapTray.UI.Theme.Brush("#FF56676E");
    private static readonly Brush Quiet = SnapTray.UI.Theme.Brush("#FFBECBCD");
    private static readonly Brush Light = SnapTray.UI.Theme.Brush("#FFF4FAFA");
    private static readonly Brush SelectedEdge = SnapTray.UI.Theme.Brush("#FF45C3C3");
    /// <summary>
    /// The styles are parsed once when the type is first used and then reused. A malformed template
    /// string would throw at that point, not when a control is built.
    /// </summary>
    private static readonly Style ButtonStyle = DarkButtonStyle();
    private static readonly Style ComboStyle = DarkComboStyle();
    private static readonly Style MenuStyle = DarkMenuStyle();

    /// <summary>
    /// Lays out exactly two children: index 0 is the tool properties and index 1 is the finish
    /// buttons. Both must be added before the first layout pass.
    /// </summary>
    private sealed class ToolbarPropertiesPanel : Panel
    {
        /// <summary>
        /// Spacing between the two children, used horizontally when they sit side by side and
        /// vertically when they are stacked.
        /// </summary>
        private const double Gap = 8d;
        protected override Size MeasureOverride(Size availableSize)
        {
            var tools = Children[0];
            var properties = Children[1];
            // Measuring with unbounded width gives each child's natural single-line width. The
            // inline test uses these widths, not widths already squeezed to fit.
            var unbounded = new Size(double.PositiveInfinity, availableSize.Height);
            tools.Measure(unbounded);
            properties.Measure(unbounded);
            // With widths 300 and 200, the inline width is 300 + 8 + 200 = 508. This fits an
            // available 600, but at 400 the children fall through to the stacked branch.
            var inline = tools.DesiredSize.Width + Gap + properties.DesiredSize.Width;
            if (inline <= availableSize.Width)
                return new Size(inline, Math.Max(tools.DesiredSize.Height, properties.DesiredSize.Height));
            // The second Measure with the real width lets wrapping children such as the property
            // WrapPanel reflow, and the stacked height becomes toolsHeight + 8 + propertiesHeight.
            tools.Measure(availableSize);
            properties.Measure(availableSize);
            return new Size(Math.Max(tools.DesiredSize.Width, properties.DesiredSize.Width), tools.DesiredSize.Height + Gap + properties.DesiredSize.Height);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            var tools = Children[0];
            var properties = Children[1];
            // The children are stacked when the combined width overflows, the same test as in
            // MeasureOverride. DesiredSize here comes from whichever Measure pass ran last.
            var stacked = tools.DesiredSize.Width + Gap + properties.DesiredSize.Width > finalSize.Width;
            // Side by side, both children take the full final height. When stacked, the tools
            // child keeps only its own desired height.
            var toolsHeight = stacked ? tools.DesiredSize.Height : finalSize.Height;
            tools.Arrange(new Rect(0, 0, tools.DesiredSize.Width, toolsHeight));
            // The properties child is right-aligned. Math.Max clamps its left edge at 0 when it is
            // wider than the panel, so it never starts at a negative x.
            properties.Arrange(new Rect(Math.Max(0, finalSize.Width - properties.DesiredSize.Width), stacked ? toolsHeight + Gap : 0,
                properties.DesiredSize.Width, stacked ? properties.DesiredSize.Height : finalSize.Height));
            return finalSize;
        }
    }

    private readonly AnnotationSurface _surface;
    /// <summary>
    /// Maps each tool to its button. Refresh looks up the active tool here with the indexer, which
    /// throws KeyNotFoundException for a tool that has no button.
    /// </summary>
    private readonly Dictionary<AnnotationTool, Button> _toolButtons = [];
    private readonly Button _undo, _redo, _decorationButton;
    private readonly Border _decorationPanel;
    private readonly FrameworkElement _colorGroup, _widthGroup, _fontGroup, _ratioGroup;
    private readonly ComboBox _padding, _corner, _background;
    private readonly CheckBox _shadow;
    private readonly Border _colorSample;
    private readonly TextBox _hex;
    private readonly Popup _palette;
    /// <summary>
    /// Every button that finishes the capture. Refresh enables or disables them all together from
    /// the busy flag and the selection size.
    /// </summary>
    private readonly List<Control> _finishActions = [];
    private readonly TextBlock _status = new(), _toolName = new();
    /// <summary>
    /// _busy is set by SetBusy and blocks finishing and undo/redo. _refreshing is true only while
    /// Refresh is writing decoration values into the controls, so their change handlers do not
    /// write those values back to the document.
    /// </summary>
    private bool _busy, _refreshing;
    /// <summary>
    /// An optional gate for the decoration panel. Without it, or when it returns false, the panel
    /// never opens and decoration edits are ignored.
    /// </summary>
    private readonly Func<bool> _ensureAppearance;
    /// <summary>
    /// Becomes true once the gate has granted access, and then stays true for the toolbar's
    /// lifetime, so the gate is asked at most once after a success.
    /// </summary>
    private bool _appearanceSession;
    /// <summary>
    /// The selected index in the aspect ratio list: 0 is free and 1 to 4 are the fixed ratios. It
    /// is saved by Remember.
    /// </summary>
    private int _aspectRatioIndex;
    /// <summary>
    /// The host does the actual finishing, cancelling and window moving. MoveRequested carries a
    /// mouse delta in window coordinates.
    /// </summary>
    public event Action<CaptureAction>? FinishRequested;
    public event Action? CancelRequested;
    public event Action<Vector>? MoveRequested;

    /// <summary>
    /// capture adds the drag grip and the long screenshot action. ensureAppearance is the gate for
    /// the decoration panel.
    /// </summary>
    public AnnotationToolbar(AnnotationSurface surface, bool capture, Func<bool>? ensureAppearance = null)
    {
        _ensureAppearance = ensureAppearance;
        _surface = surface;
        // Only the ratio index is read from preferences here. Ink colour, width and font size are
        // read from the surface.
        _aspectRatioIndex = CapturePreferences.Current.AspectRatioIndex;
        Background = ToolbarBackground;
        BorderBrush = Rim;
        BorderThickness = new(1);
        CornerRadius = new(11);
        Padding = new(6, 5, 6, 5);
        Cursor = Cursors.Arrow;
        TextElement.SetFontFamily(this, SnapTray.UI.UiTypography.Family);
        TextElement.SetFontSize(this, 12);
        TextElement.SetForeground(this, Light); SnapsToDevicePixels = true; UseLayoutRounding = true;
        // Implicit styles in the toolbar's resources reach buttons and combo boxes created
        // anywhere inside it, including ones not built through IconButton or NumberChoice.
        Resources[typeof(Button)] = ButtonStyle; Resources[typeof(ComboBox)] = ComboStyle;
        var outer = new StackPanel();
        Child = new ScrollViewer
        {
            Content = outer,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        // The first row of button groups. As a WrapPanel it moves groups to new lines when the
        // toolbar is narrow.
        var primary = new WrapPanel();
        outer.Children.Add(primary);
        if (capture)
        {
            // The grip's click action is empty. Dragging is done by the mouse handlers below.
            var grip = IconButton("拖动工具栏", "grip", () => { }, "capture.move");
            grip.Width = 18; grip.MinWidth = 18; grip.Padding = new(0, 5, 0, 5); grip.Cursor = Cursors.SizeAll;
            var previous = new Point();
            // Taking the first position and capturing the mouse lets later MouseMove events arrive
            // even after the pointer leaves the small grip. Marking the event handled also keeps
            // the Button from treating the press as a click.
            grip.PreviewMouseLeftButtonDown += (_, e) =>
            {
                previous = e.GetPosition(Window.GetWindow(this));
                grip.CaptureMouse();
                e.Handled = true;
            };
            // Each move sends the delta since the last event and then resets the base. Moving from
            // (100, 40) to (106, 37) sends (6, -3). If the host moves the window by that amount,
            // the next position is measured in the moved window.
            grip.MouseMove += (_, e) =>
            {
                if (!grip.IsMouseCaptured) return;
                var current = e.GetPosition(Window.GetWindow(this));
                MoveRequested?.Invoke(current - previous);
                previous = current;
                e.Handled = true;
            };
            // Releasing capture ends the drag. Later MouseMove events return early because
            // IsMouseCaptured is false.
            grip.PreviewMouseLeftButtonUp += (_, e) => { grip.ReleaseMouseCapture(); e.Handled = true; };
            primary.Children.Add(grip);
        }
        // Each inner array becomes one separated group of tool buttons, and each tool gets its own
        // button keyed in _toolButtons.
        foreach (var row in new[]
        {
            new[] { (AnnotationTool.Select, "选择 / 移动", "select"), (AnnotationTool.Crop, "裁剪", "crop") },
            new[] { (AnnotationTool.Rectangle, "矩形", "rectangle"), (AnnotationTool.Ellipse, "椭圆", "ellipse"), (AnnotationTool.Line, "直线", "line"), (AnnotationTool.Arrow, "箭头", "arrow") },
            new[] { (AnnotationTool.Pen, "画笔", "pen"), (AnnotationTool.Highlighter, "荧光笔", "highlighter"), (AnnotationTool.Text, "文字", "text"), (AnnotationTool.Number, "序号", "number") },
            new[] { (AnnotationTool.Mosaic, "马赛克", "mosaic"), (AnnotationTool.Cover, "实色遮盖", "cover") }
        })
        {
            var group = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var (tool, label, icon) in row)
            {
                // Focus goes back to the surface so keyboard shortcuts reach it right after a tool
                // is picked. Refresh then highlights the new tool and shows its properties.
                var button = IconButton(label, icon, () => { _surface.Tool = tool; _surface.Focus(); Refresh(); }, "capture.tool." + tool);
                _toolButtons[tool] = button; group.Children.Add(button);
            }
            primary.Children.Add(Group(group));
        }

        var edit = new StackPanel { Orientation = Orientation.Horizontal };
        primary.Children.Add(Group(edit));
        // Undo and redo need no explicit Refresh here. The document's Changed event triggers it,
        // and that updates their enabled state.
        _undo = IconButton("撤销", "undo", () => { _surface.Document.Undo(); _surface.Focus(); }, "capture.undo", "Ctrl+Z"); edit.Children.Add(_undo);
        _redo = IconButton("重做", "redo", () => { _surface.Document.Redo(); _surface.Focus(); }, "capture.redo", "Ctrl+Y"); edit.Children.Add(_redo);
        // Opens or closes the decoration panel through ToggleDecoration, which first asks the
        // gate.
        _decorationButton = IconButton("图片外观 · Pro", "sliders", ToggleDecoration, "capture.decoration");
        edit.Children.Add(_decorationButton);

        // The click action is empty here. AttachMenu adds the handler that opens the menu below
        // the button.
        var more = IconButton("更多操作", "chevron-down", () => { }, "capture.more");
        var menu = Menu();
        // The preview window is given the owning window and the current document.
        menu.Items.Add(MenuAction("预览输出", "preview", () => AnnotationOutputPreview.Show(Window.GetWindow(this), _surface.Document), "capture.preview"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("删除标注", "trash", () => { _surface.DeleteSelection(); _surface.Focus(); }, "capture.delete", "Delete"));
        menu.Items.Add(MenuAction("还原本次编辑", "reset", () => { _surface.Document.Reset(); _surface.Focus(); }, "capture.reset"));
        menu.Items.Add(new Separator());
        // The shortcut help is shown in the status line, not in a dialog.
        menu.Items.Add(MenuAction("快捷键说明", "info", () => SetStatus(SnapTray.UI.L.T("方向键微调 · Shift 加速 · Ctrl+方向键调整大小 · Enter 完成 · Esc 取消")), "capture.shortcuts"));
        AttachMenu(more, menu);

        var finish = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(3, 0, 0, 0) };
        // The copy button is added to _finishActions first, so it is enabled and disabled together
        // with the other finish actions.
        var copy = ActionButton("完成并复制", "check", () => RequestFinish(CaptureAction.Copy), "capture.finish.Copy");
        copy.Background = SnapTray.UI.Theme.Primary;
        copy.BorderBrush = SelectedEdge;
        copy.FontWeight = FontWeights.Medium;
        copy.ToolTip = SnapTray.UI.L.T("完成并复制") + " · Enter";
        _finishActions.Add(copy);
        finish.Children.Add(more);
        // Cancel is not gated on busy state or selection; it always raises CancelRequested.
        finish.Children.Add(IconButton("取消", "close", () => CancelRequested?.Invoke(), "capture.cancel", "Esc"));
        finish.Children.Add(copy);

        var actions = new WrapPanel();
        primary.Children.Add(actions);
        // The long screenshot action is added only when capture is true. Each action button goes
        // through RequestFinish with its own CaptureAction.
        foreach (var (action, label, icon) in new[] { (CaptureAction.SaveOnly, "仅暂存", "image"), (CaptureAction.SaveAs, "另存为", "export"), (CaptureAction.Pin, "贴图", "pin"), (CaptureAction.Ocr, "文字提取", "ocr"), (CaptureAction.Scroll, "长截图", "capture") })
            if (capture || action != CaptureAction.Scroll)
            {
            var button = IconButton(label, icon, () => RequestFinish(action), "capture.finish." + action);
            actions.Children.Add(button); _finishActions.Add(button);
        }
        // The order of the next two Add calls matters: ToolbarPropertiesPanel treats child 0 as
        // the properties and child 1 as the finish buttons.
        var properties = new ToolbarPropertiesPanel { Margin = new(3, 2, 3, 0) };
        outer.Children.Add(properties);
        var primaryProperties = new WrapPanel();
        properties.Children.Add(primaryProperties);
        properties.Children.Add(finish);
        _toolName.Foreground = Quiet; _toolName.FontFamily = SnapTray.UI.UiTypography.Family; _toolName.FontSize = 12; _toolName.VerticalAlignment = VerticalAlignment.Center; _toolName.Margin = new(1, 2, 9, 2);
        primaryProperties.Children.Add(_toolName);
        // The sample starts from the surface's ink colour. SetColor keeps it, the hex box and the
        // surface in step from then on.
        _colorSample = new() { Width = 16, Height = 16, CornerRadius = new(8), BorderBrush = Quiet, BorderThickness = new(1), Background = new SolidColorBrush(_surface.InkColor) };
        var color = IconButton("颜色", "palette", () => { }, "capture.properties.color");
        color.Content = _colorSample; color.Width = 28; color.Height = 26; color.MinHeight = 26; color.Padding = new(4);
        _colorGroup = Property("颜色", color);
        primaryProperties.Children.Add(_colorGroup);
        // The hex box starts from the saved preference text, not from the surface colour.
        _hex = new()
        {
            Text = CapturePreferences.Current.Color,
            Width = 132,
            MinHeight = 32,
            Padding = new(8, 4, 8, 4),
            FontFamily = SnapTray.UI.UiTypography.Family,
            FontSize = 12,
            Foreground = Light,
            Background = ControlBackground,
            BorderBrush = Edge,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = SnapTray.UI.L.T("输入 HEX 颜色并按 Enter")
        };
        AutomationProperties.SetAutomationId(_hex, "capture.properties.hex");
        AutomationProperties.SetName(_hex, SnapTray.UI.L.T("输入 HEX 颜色并按 Enter"));
        var picker = new StackPanel { Margin = new(10) };
        var swatches = new WrapPanel { Width = 232 };
        picker.Children.Add(swatches);
        // Each swatch passes the full Color to SetColor. The six-digit RGB hex is used only for
        // the automation id and the label, so Colors.Red gives "#FF0000" and the id
        // "capture.color.FF0000".
        foreach (var value in new[] { Colors.Red, Colors.Orange, Colors.Yellow, Colors.LimeGreen, Colors.DeepSkyBlue, Colors.BlueViolet, Colors.White, Colors.Black })
        {
            var hex = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
            var swatch = IconButton("颜色", "palette", () => SetColor(value), "capture.color." + hex[1..]);
            swatch.Width = 27; swatch.MinWidth = 27; swatch.Height = 28; swatch.MinHeight = 28; swatch.Margin = new(1); swatch.Padding = new(3);
            swatch.Content = new Border { Width = 17, Height = 17, CornerRadius = new(9), Background = new SolidColorBrush(value), BorderBrush = Quiet, BorderThickness = new(1) };
            swatch.Background = ControlBackground;
            swatch.ToolTip = SnapTray.UI.L.T("颜色") + " " + hex;
            AutomationProperties.SetName(swatch, SnapTray.UI.L.T("颜色") + " " + hex);
            swatches.Children.Add(swatch);
        }
        var hexRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 7, 0, 0) };
        hexRow.Children.Add(_hex);
        // Applies whatever is typed, the same as pressing Enter in the box.
        hexRow.Children.Add(IconButton("应用颜色", "check", ApplyHex, "capture.color.apply"));
        picker.Children.Add(hexRow);
        _palette = new()
        {
            PlacementTarget = color,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = ToolbarBackground,
                BorderBrush = Rim,
                BorderThickness = new(1),
                CornerRadius = new(10),
                Child = picker
            }
        };
        // StaysOpen false closes the palette on an outside click. While it is open the color button
        // takes no clicks, so a click on it only closes the palette instead of reopening it.
        // Opening it moves focus to the hex box so a value can be typed straight away.
        _palette.Opened += (_, _) => color.IsHitTestVisible = false;
        _palette.Closed += (_, _) => color.IsHitTestVisible = true;
        // Clicking toggles the palette and moves focus into the hex box when it opens.
        color.Click += (_, _) => { _palette.IsOpen = !_palette.IsOpen; if (_palette.IsOpen) _hex.Focus(); };
        // Enter applies the typed colour and Escape closes the palette. Marking both handled keeps
        // the keys from reaching handlers further out, such as a window-level Enter or Esc.
        _hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyHex(); e.Handled = true; } else if (e.Key == Key.Escape) { _palette.IsOpen = false; color.Focus(); e.Handled = true; } };
        // PreviewKeyDown on the popup catches Escape while focus is on a swatch or the apply
        // button. Focus goes back to the colour button.
        _palette.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { _palette.IsOpen = false; color.Focus(); e.Handled = true; } };
        // The popup has its own window, so it is closed when the toolbar unloads.
        Unloaded += (_, _) => _palette.IsOpen = false;
        // The current width is truncated with a cast, so 2.5 becomes 2. The selection handler is
        // attached after the initial selection is set, so building the box does not write back to
        // the surface.
        _widthGroup = Property("线宽", NumberChoice([1, 2, 3, 5, 8, 12, 20], (int)_surface.InkWidth,
            v => { _surface.InkWidth = v; _surface.ApplyStyleToSelected(); Remember(); }, "capture.properties.width"));
        primaryProperties.Children.Add(_widthGroup);
        _fontGroup = Property("字号", NumberChoice([12, 16, 20, 24, 32, 48, 64, 96], (int)_surface.FontSize,
            v => { _surface.FontSize = v; _surface.ApplyStyleToSelected(); Remember(); }, "capture.properties.font"));
        primaryProperties.Children.Add(_fontGroup);
        // Only the shown selection comes from the saved index. The handler is attached afterwards,
        // so the surface's AspectRatio is not set here.
        var ratio = Choice(new[] { SnapTray.UI.L.T("自由"), "1:1", "4:3", "16:9", "9:16" }, _aspectRatioIndex, "capture.properties.aspect");
        ratio.SelectionChanged += (_, _) =>
        {
            _aspectRatioIndex = ratio.SelectedIndex;
            // The index gives a width-to-height ratio: 2 gives 4/3 ≈ 1.333, 4 gives 9/16 = 0.5625,
            // and 0 or any other index gives 0 for a free ratio. The order must match the labels
            // above.
            _surface.AspectRatio = ratio.SelectedIndex switch { 1 => 1, 2 => 4.0 / 3, 3 => 16.0 / 9, 4 => 9.0 / 16, _ => 0 };
            Remember();
        };
        _ratioGroup = Property("比例", ratio);
        primaryProperties.Children.Add(_ratioGroup);
        var appearance = new WrapPanel();
        // Each decoration control builds a modified copy of the current decoration with `with` and
        // passes it to ChangeDecoration. That call ignores it during Refresh or before access is
        // granted.
        _padding = NumberChoice([0, 8, 16, 24, 40, 64], 0, v => ChangeDecoration(_surface.Document.Decoration with { Padding = v }), "capture.decoration.padding");
        appearance.Children.Add(Property("外边距", _padding));
        _corner = NumberChoice([0, 8, 16, 24, 40], 0, v => ChangeDecoration(_surface.Document.Decoration with { CornerRadius = v }), "capture.decoration.corner");
        appearance.Children.Add(Property("圆角", _corner));
        _shadow = new()
        {
            Content = SnapTray.UI.L.T("阴影"),
            FontFamily = SnapTray.UI.UiTypography.Family,
            FontSize = 12,
            Foreground = Light,
            Margin = new(8, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(_shadow, "capture.decoration.shadow");
        AutomationProperties.SetName(_shadow, SnapTray.UI.L.T("阴影"));
        // Checked and Unchecked both fire when Refresh sets IsChecked, and _refreshing keeps those
        // calls from reaching the document.
        _shadow.Checked += (_, _) => ChangeDecoration(_surface.Document.Decoration with { Shadow = true });
        _shadow.Unchecked += (_, _) => ChangeDecoration(_surface.Document.Decoration with { Shadow = false });
        appearance.Children.Add(_shadow);
        _background = Choice([SnapTray.UI.L.T("白色"), SnapTray.UI.L.T("黑色"), SnapTray.UI.L.T("透明"), SnapTray.UI.L.T("浅蓝")], 0, "capture.decoration.background");
        _background.SelectionChanged += (_, _) =>
        {
            // The index order must match the labels: white, black, transparent, light blue. The
            // copy made by `with` leaves the document's decoration unchanged until SetDecoration.
            ChangeDecoration(_surface.Document.Decoration with { Background = _background.SelectedIndex switch { 1 => "#000000", 2 => "#00000000", 3 => "#E7EEFF", _ => "#FFFFFF" } });
        };
        appearance.Children.Add(Property("背景", _background));
        _decorationPanel = new()
        {
            Child = appearance,
            BorderBrush = Edge,
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(4, 8, 4, 2),
            Margin = new(0, 7, 0, 0),
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(_decorationPanel, "capture.decoration.panel");
        outer.Children.Add(_decorationPanel);
        _status.Foreground = Quiet; _status.FontFamily = SnapTray.UI.UiTypography.Family; _status.TextWrapping = TextWrapping.Wrap; _status.FontSize = 12; _status.Margin = new(4, 4, 4, 1); _status.Visibility = Visibility.Collapsed;
        // A polite live setting lets screen readers announce status text without interrupting.
        AutomationProperties.SetAutomationId(_status, "capture.status"); AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        outer.Children.Add(_status);
        // A warning from loading preferences is shown at once. It then takes precedence over every
        // later status from the surface, so it stays visible.
        if (CapturePreferences.LoadWarning != null) SetStatus(CapturePreferences.LoadWarning);
        _surface.StatusChanged += text => SetStatus(CapturePreferences.LoadWarning ?? text);
        // These two subscriptions keep the toolbar in step with undo, redo, reset, decoration
        // edits and selection changes made anywhere, not just from this toolbar.
        _surface.Document.Changed += (_, _) => Refresh();
        _surface.SelectionChanged += (_, _) => Refresh();
        // The first Refresh sets highlights, visibility and enabled states before the toolbar is
        // shown.
        Refresh();
    }
    /// <summary>
    /// A top-to-bottom gradient with three stops at 0, 0.55 and 1. ConvertFromString throws on text
    /// it cannot parse.
    /// </summary>
    private static Brush GlassBrush(string top, string middle, string bottom)
    {
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
        brush.GradientStops.Add(new((Color)ColorConverter.ConvertFromString(top), 0));
        brush.GradientStops.Add(new((Color)ColorConverter.ConvertFromString(middle), .55));
        brush.GradientStops.Add(new((Color)ColorConverter.ConvertFromString(bottom), 1));
        // Freezing makes the brush read-only, so it can be shared as a static across all toolbar
        // instances.
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Wraps a button group with a one-pixel right border that acts as a separator between groups.
    /// </summary>
    private static Border Group(UIElement child) => new()
    {
        Child = child,
        BorderBrush = Edge,
        BorderThickness = new(0, 0, 1, 0),
        Padding = new(0, 0, 3, 0),
        Margin = new(0, 0, 2, 0)
    };

    /// <summary>
    /// Pairs a translated label with its control. It also uses the label as the control's
    /// automation name, so screen readers announce the combo boxes by what they set.
    /// </summary>
    private static FrameworkElement Property(string label, Control control)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 9, 0) };
        panel.Children.Add(new TextBlock { Text = SnapTray.UI.L.T(label), FontFamily = SnapTray.UI.UiTypography.Family, Foreground = Quiet, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 3, 7, 3), FontSize = 12 });
        panel.Children.Add(control);
        AutomationProperties.SetName(control, SnapTray.UI.L.T(label));
        return panel;
    }
    /// <summary>
    /// The items are boxed ints, so the handler only passes on an int selection. SelectedItem must
    /// be one of the listed values for a value to show as selected.
    /// </summary>
    private static ComboBox NumberChoice(int[] values, int selected, Action<int> changed, string id)
    {
        var box = new ComboBox { ItemsSource = values, SelectedItem = selected, MinWidth = 56, MinHeight = 26, Margin = new(0, 1, 0, 1), FontFamily = SnapTray.UI.UiTypography.Family, Foreground = Light, Background = ControlBackground, BorderBrush = Edge };
        AutomationProperties.SetAutomationId(box, id);
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is int v) changed(v); };
        return box;
    }
    /// <summary>
    /// Unlike NumberChoice, this attaches no handler; callers subscribe to SelectionChanged
    /// themselves.
    /// </summary>
    private static ComboBox Choice(string[] values, int selected, string id)
    {
        var box = new ComboBox
        {
            ItemsSource = values,
            SelectedIndex = selected,
            MinWidth = 72,
            MinHeight = 26,
            MaxWidth = 200,
            Margin = new(0, 1, 0, 1),
            FontFamily = SnapTray.UI.UiTypography.Family,
            Foreground = Light,
            Background = ControlBackground,
            BorderBrush = Edge
        };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }
    /// <summary>
    /// The tooltip shows the translated label plus the shortcut after a dot when one is given. The
    /// automation name gets the label only, and Refresh later reads that name back to show the
    /// active tool.
    /// </summary>
    private static Button IconButton(string label, string icon, Action click, string id, string? shortcut = null)
    {
        var b = new Button
        {
            Content = SnapTray.UI.Icons.Make(icon, 16),
            Width = 28,
            Height = 28,
            MinWidth = 28,
            MinHeight = 28,
            Padding = new(5),
            Margin = new(.5),
            FontFamily = SnapTray.UI.UiTypography.Family,
            FontSize = 12,
            FontWeight = FontWeights.Normal,
            Style = ButtonStyle,
            Foreground = Light,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new(1)
        };
        b.ToolTip = SnapTray.UI.L.T(label) + (shortcut == null ? "" : " · " + shortcut);
        AutomationProperties.SetName(b, SnapTray.UI.L.T(label));
        AutomationProperties.SetAutomationId(b, id);
        ToolTipService.SetInitialShowDelay(b, 450);
        b.Click += (_, _) => click();
        return b;
    }
    /// <summary>
    /// Width NaN means automatic width, so the button grows to fit its icon and text instead of the
    /// fixed 28 pixels.
    /// </summary>
    private static Button ActionButton(string label, string icon, Action click, string id)
    {
        var b = IconButton(label, icon, click, id);
        b.Width = double.NaN;
        b.Padding = new(8, 3, 8, 3);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(SnapTray.UI.Icons.Make(icon, 16));
        panel.Children.Add(new TextBlock { Text = SnapTray.UI.L.T(label), FontFamily = SnapTray.UI.UiTypography.Family, Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        b.Content = panel;
        return b;
    }
    /// <summary>
    /// Menu items get the dark style through the menu's own resources. A ContextMenu opens in its
    /// own popup and does not inherit the toolbar's implicit styles.
    /// </summary>
    private static ContextMenu Menu() => new()
    {
        FontFamily = SnapTray.UI.UiTypography.Family,
        FontSize = 12,
        Background = ToolbarBackground,
        Foreground = Light,
        BorderBrush = Rim,
        BorderThickness = new(1),
        Padding = new(4),
        MaxWidth = 380,
        Resources = { [typeof(MenuItem)] = MenuStyle }
    };

    /// <summary>
    /// The template puts the icon, the wrapping header and the shortcut text in three columns and
    /// highlights the item under the pointer.
    /// </summary>
    private static Style DarkMenuStyle() => (Style)XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"MenuItem\">\n" +
        "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"MenuItem\"><Border x:Name=\"Frame\" Padding=\"{TemplateBinding Padding}\" Background=\"{TemplateBinding Background}\" CornerRadius=\"6\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions><ContentPresenter Content=\"{TemplateBinding Icon}\" Width=\"18\" VerticalAlignment=\"Center\" Margin=\"0,0,10,0\"/><TextBlock Grid.Column=\"1\" Text=\"{TemplateBinding Header}\" FontFamily=\"{TemplateBinding FontFamily}\" TextWrapping=\"Wrap\" VerticalAlignment=\"Center\"/><TextBlock Grid.Column=\"2\" Text=\"{TemplateBinding InputGestureText}\" FontFamily=\"{TemplateBinding FontFamily}\" Foreground=\"#BECBCD\" FontSize=\"11\" VerticalAlignment=\"Center\" Margin=\"14,0,0,0\"/></Grid></Border><ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"Frame\" Property=\"Background\" Value=\"#226F75\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n" +
        "</Style>");

    /// <summary>
    /// InputGestureText only displays the shortcut; it binds no key.
    /// </summary>
    private static MenuItem MenuAction(string label, string icon, Action click, string id, string? shortcut = null)
    {
        var m = new MenuItem
        {
            Header = SnapTray.UI.L.T(label),
            Icon = SnapTray.UI.Icons.Make(icon, 16),
            FontFamily = SnapTray.UI.UiTypography.Family,
            FontSize = 12,
            Foreground = Light,
            Background = Brushes.Transparent,
            Padding = new(9, 7, 9, 7),
            InputGestureText = shortcut ?? ""
        };
        AutomationProperties.SetAutomationId(m, id);
        AutomationProperties.SetName(m, SnapTray.UI.L.T(label));
        m.Click += (_, _) => click();
        return m;
    }
    /// <summary>
    /// Setting ContextMenu also lets a right click open the menu, and lets HasOpenPopup and
    /// TryClosePopup find it through the button. The added click handler opens it below the button
    /// on a left click.
    /// </summary>
    private static void AttachMenu(Button button, ContextMenu menu)
    {
        button.ContextMenu = menu;
        button.Click += (_, _) =>
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
    }

    /// <summary>
    /// The first successful call asks the gate. A refusal returns without toggling, and a grant
    /// runs Refresh so the decoration controls show the document's current values before the panel
    /// opens.
    /// </summary>
    private void ToggleDecoration()
    {
        if (!_appearanceSession)
        {
            _appearanceSession = _ensureAppearance?.Invoke() ?? false;
            if (!_appearanceSession) return;
            Refresh();
        }
        // After access is granted, every call flips the panel and sets the button's highlight to
        // match.
        _decorationPanel.Visibility = _decorationPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        var active = _decorationPanel.Visibility == Visibility.Visible;
        _decorationButton.Background = active ? SelectedBackground : Brushes.Transparent;
        _decorationButton.BorderBrush = active ? SelectedEdge : Brushes.Transparent;
    }
    /// <summary>
    /// Drops changes made while Refresh is syncing the controls, or before access is granted.
    /// Otherwise the whole modified decoration replaces the document's decoration.
    /// </summary>
    private void ChangeDecoration(DecorationOptions options)
    {
        if (_refreshing || !_appearanceSession) return;
        _surface.Document.SetDecoration(options);
    }

    /// <summary>
    /// The hex box gets eight digits with alpha first, so Colors.Red becomes "#FFFF0000". The
    /// colour is passed on to the selection and saved, and focus returns to the surface.
    /// </summary>
    private void SetColor(Color color)
    {
        _surface.InkColor = color;
        _colorSample.Background = new SolidColorBrush(color);
        _hex.Text = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        _surface.ApplyStyleToSelected();
        Remember();
        _palette.IsOpen = false;
        _surface.Focus();
    }
    /// <summary>
    /// Accepts anything ColorConverter parses, including named colours such as "Red". Any failure
    /// only shows a hint in the status line; the colour is left unchanged.
    /// </summary>
    private void ApplyHex()
    {
        try { SetColor((Color)ColorConverter.ConvertFromString(_hex.Text)); }
        catch { SetStatus(SnapTray.UI.L.T("请输入有效颜色，例如 #FF0000")); }
    }
    /// <summary>
    /// The same test that Refresh uses to enable the finish buttons. A selection 0.5 pixels wide is
    /// rejected, as is any request while busy, so keyboard paths cannot finish what the buttons
    /// would not allow.
    /// </summary>
    private void RequestFinish(CaptureAction action)
    {
        if (_busy || _surface.Document.Selection.IsEmpty || _surface.Document.Selection.Width < 1 || _surface.Document.Selection.Height < 1) return;
        FinishRequested?.Invoke(action);
    }
    /// <summary>
    /// The palette is never added to the logical tree, so it is checked separately. Context menus
    /// are found through each element's ContextMenu property, and combo boxes through
    /// IsDropDownOpen.
    /// </summary>
    public bool HasOpenPopup =>
        _palette.IsOpen || ToolbarElements(this).Any(element =>
            element is ComboBox { IsDropDownOpen: true } || element.ContextMenu is { IsOpen: true });

    /// <summary>
    /// Closes at most one popup per call, palette first and then the first open one in tree order,
    /// and returns focus to its owner. It returns false when nothing was open.
    /// </summary>
    public bool TryClosePopup()
    {
        if (_palette.IsOpen)
        {
            _palette.IsOpen = false;
            _palette.PlacementTarget?.Focus();
            return true;
        }
        foreach (var element in ToolbarElements(this))
        {
            if (element is ComboBox { IsDropDownOpen: true } comboBox)
            {
                comboBox.IsDropDownOpen = false;
                comboBox.Focus();
                return true;
            }
            if (element.ContextMenu is { IsOpen: true } menu)
            {
                menu.IsOpen = false;
                element.Focus();
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A depth-first walk of the logical tree that yields the starting element first. OfType skips
    /// non-visual logical children, such as plain string content.
    /// </summary>
    private static IEnumerable<FrameworkElement> ToolbarElements(DependencyObject parent)
    {
        if (parent is FrameworkElement element) yield return element;
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            foreach (var descendant in ToolbarElements(child)) yield return descendant;
    }
    /// <summary>
    /// Refresh makes the busy flag take effect on undo, redo and every finish button at once.
    /// </summary>
    public void SetBusy(bool busy) { _busy = busy; Refresh(); }
    /// <summary>
    /// Empty or whitespace text hides the status line so it takes no space.
    /// </summary>
    public void SetStatus(string text) { _status.Text = text; _status.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible; }
    /// <summary>
    /// Saves the colour as an eight-digit ARGB hex, width and font size truncated to int, and the
    /// ratio index. A failed save shows a note and keeps the current settings working.
    /// </summary>
    private void Remember()
    {
        var c = _surface.InkColor;
        try { CapturePreferences.Save(new($"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}", (int)_surface.InkWidth, (int)_surface.FontSize, _aspectRatioIndex)); }
        catch { SetStatus(SnapTray.UI.L.T("无法保存标注偏好；本次设置仍可使用。")); }
    }
    /// <summary>
    /// Pulls all shown state from the surface and its document. It runs on every document change,
    /// selection change, tool click, busy change and first decoration grant.
    /// </summary>
    private void Refresh()
    {
        _undo.IsEnabled = _surface.Document.CanUndo && !_busy; _redo.IsEnabled = _surface.Document.CanRedo && !_busy;
        // Only the active tool's button gets the selected background, border and "selected" item
        // status; the rest are cleared.
        foreach (var pair in _toolButtons) { var selected = pair.Key == _surface.Tool; pair.Value.Background = selected ? SelectedBackground : Brushes.Transparent; pair.Value.BorderBrush = selected ? SelectedEdge : Brushes.Transparent; AutomationProperties.SetItemStatus(pair.Value, selected ? SnapTray.UI.L.T("已选择") : ""); }
        var selectedItem = _surface.Document.Items.FirstOrDefault(a => a.Id == _surface.SelectedId);
        // In Select mode with an annotation selected, the properties follow that annotation's
        // tool. Selecting an arrow shows the arrow's name and the width group; with nothing
        // selected the Select tool's own properties apply.
        var toolbarMode = _surface.Tool == AnnotationTool.Select && selectedItem != null ? selectedItem.Tool : _surface.Tool;
        // Reads back the automation name set in IconButton, so the label is already translated.
        _toolName.Text = AutomationProperties.GetName(_toolButtons[toolbarMode]);
        _colorGroup.Visibility = toolbarMode is AnnotationTool.Select or AnnotationTool.Mosaic or AnnotationTool.Crop ? Visibility.Collapsed : Visibility.Visible;
        _widthGroup.Visibility = toolbarMode is AnnotationTool.Rectangle or AnnotationTool.Ellipse or AnnotationTool.Line or AnnotationTool.Arrow or AnnotationTool.Pen or AnnotationTool.Highlighter or AnnotationTool.Mosaic ? Visibility.Visible : Visibility.Collapsed;
        _fontGroup.Visibility = toolbarMode is AnnotationTool.Text or AnnotationTool.Number ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the other groups, the ratio group follows the active tool, not the selected
        // annotation.
        _ratioGroup.Visibility = _surface.Tool is AnnotationTool.Select or AnnotationTool.Crop ? Visibility.Visible : Visibility.Collapsed;
        foreach (var action in _finishActions) action.IsEnabled = !_busy && !_surface.Document.Selection.IsEmpty && _surface.Document.Selection.Width >= 1 && _surface.Document.Selection.Height >= 1;
        // Everything set between here and the reset fires selection or check handlers. _refreshing
        // makes ChangeDecoration ignore them.
        _refreshing = true;
        var d = _surface.Document.Decoration;
        _padding.SelectedItem = d.Padding; _corner.SelectedItem = d.CornerRadius; _shadow.IsChecked = d.Shadow;
        // The inverse of the background mapping in the constructor. Any unrecognised string shows
        // as index 0.
        _background.SelectedIndex = d.Background switch { "#000000" => 1, "#00000000" => 2, "#E7EEFF" => 3, _ => 0 };
        _refreshing = false;
    }

    /// <summary>
    /// Hover shows a light overlay and a brighter border, pressing dims the frame, keyboard focus
    /// sets a highlight border, and disabled buttons fade and lose the hand cursor. Trigger setters
    /// act on the template's Frame, so they override the locally set BorderBrush while they are
    /// active.
    /// </summary>
    private static Style DarkButtonStyle() => (Style)XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n" +
        "  <Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"HorizontalContentAlignment\" Value=\"Center\"/><Setter Property=\"VerticalContentAlignment\" Value=\"Center\"/>\n" +
        "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Button\">\n" +
        "    <Border x:Name=\"Frame\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"7\">\n" +
        "      <Grid><Border x:Name=\"Hover\" Background=\"#12FFFFFF\" CornerRadius=\"6\" Opacity=\"0\" IsHitTestVisible=\"False\"/><ContentPresenter Margin=\"{TemplateBinding Padding}\" HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\" RecognizesAccessKey=\"True\"/></Grid>\n" +
        "    </Border>\n" +
        "    <ControlTemplate.Triggers>\n" +
        "      <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Hover\" Property=\"Opacity\" Value=\"1\"/><Setter TargetName=\"Frame\" Property=\"BorderBrush\" Value=\"#809D9F\"/></Trigger>\n" +
        "      <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Frame\" Property=\"Opacity\" Value=\"0.76\"/></Trigger>\n" +
        "      <Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Frame\" Property=\"BorderBrush\" Value=\"#8BE0DC\"/></Trigger>\n" +
        "      <Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.4\"/><Setter Property=\"Cursor\" Value=\"Arrow\"/></Trigger>\n" +
        "    </ControlTemplate.Triggers>\n" +
        "  </ControlTemplate></Setter.Value></Setter>\n" +
        "</Style>");

    /// <summary>
    /// The toggle button's IsChecked is bound both ways to IsDropDownOpen, so a click opens the
    /// list and closing it unchecks the toggle. The popup is named PART_Popup, at least as wide as
    /// the box and at most 260 pixels tall, and scrolls beyond that.
    /// </summary>
    private static Style DarkComboStyle() => (Style)XamlReader.Parse(
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\">\n" +
        "  <Setter Property=\"FontSize\" Value=\"12\"/><Setter Property=\"HorizontalContentAlignment\" Value=\"Left\"/>\n" +
        "  <Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ComboBox\"><Grid>\n" +
        "    <ToggleButton Focusable=\"False\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" IsChecked=\"{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border x:Name=\"Edge\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"6\"><Grid><Path Data=\"M 0 0 L 4 4 L 8 0\" Stroke=\"#BECBCD\" StrokeThickness=\"1.4\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,9,0\"/></Grid></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Edge\" Property=\"BorderBrush\" Value=\"#45C3C3\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>\n" +
        "    <ContentPresenter Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\" Margin=\"9,3,26,3\" VerticalAlignment=\"Center\" IsHitTestVisible=\"False\"/>\n" +
        "    <Border x:Name=\"Focus\" BorderBrush=\"Transparent\" BorderThickness=\"1\" CornerRadius=\"6\" IsHitTestVisible=\"False\"/>\n" +
        "    <Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Placement=\"Bottom\" AllowsTransparency=\"True\" Focusable=\"False\"><Border Background=\"#303B40\" BorderBrush=\"#839493\" BorderThickness=\"1\" CornerRadius=\"6\" MinWidth=\"{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}\"><ScrollViewer MaxHeight=\"260\" CanContentScroll=\"True\"><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup>\n" +
        "  </Grid><ControlTemplate.Triggers><Trigger Property=\"IsKeyboardFocusWithin\" Value=\"True\"><Setter TargetName=\"Focus\" Property=\"BorderBrush\" Value=\"#8BE0DC\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.45\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n" +
        "  <Setter Property=\"ItemContainerStyle\"><Setter.Value><Style TargetType=\"ComboBoxItem\"><Setter Property=\"Foreground\" Value=\"#F4FAFA\"/><Setter Property=\"Padding\" Value=\"9,5\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ComboBoxItem\"><Border x:Name=\"Item\" Background=\"Transparent\" CornerRadius=\"4\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"Item\" Property=\"Background\" Value=\"#226F75\"/></Trigger><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Item\" Property=\"Background\" Value=\"#226F75\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style></Setter.Value></Setter>\n" +
        "</Style>");
}
