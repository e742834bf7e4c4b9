/*
 * Hosts an interactive screenshot editor that shows an AnnotationDocument's bitmap scaled to fit
 * the control and turns mouse and key input into selection edits and annotations. Every pointer
 * position is converted to image-pixel coordinates with ToImage, and the press, move and release
 * handlers share drag state through the private fields. A press picks the drag mode, each move
 * updates either the document selection or a draft annotation, and the release commits the result.
 * OnRender draws the bitmap, committed annotations plus any draft, the dimming overlay, the
 * selection chrome and a pixel magnifier. Callers provide window snapping and text entry through
 * the SnapAt and RequestText delegates and react to the raised events.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SnapTray.Capture;

/// <summary>WPF screenshot editing surface.</summary>
public sealed class AnnotationSurface : FrameworkElement {
    private enum DragMode { None, SelectRegion, MoveRegion, ResizeRegion, Draw, MoveAnnotation }
    /// <summary>
    /// _start and _pointer are the press point and the current pointer, both in image pixels.
    /// _initialSelection keeps the selection from the moment of the press so a degenerate drag can
    /// be undone. _moving is the committed annotation being dragged, and _draft is its moved
    /// preview or the new annotation being drawn. _stroke collects freehand points.
    /// </summary>
    private DragMode _drag; private Point _start, _pointer; private Rect _initialSelection; private int _handle = -1; private Annotation? _draft, _moving; private readonly List<Point> _stroke = [];
    public AnnotationDocument Document { get; }
    public AnnotationTool Tool { get; set; } = AnnotationTool.Select;
    public Color InkColor { get; set; } = Color.FromRgb(238,65,65); public double InkWidth { get; set; } = 3; public double FontSize { get; set; } = 24;
    public bool CaptureMode { get; }
    /// <summary>
    /// Copies the current ink colour, width and font size onto the selected annotation as a new
    /// record passed to Document.Replace. It does nothing when no annotation is selected.
    /// </summary>
    public void ApplyStyleToSelected() { var a = Document.Items.FirstOrDefault(a => a.Id == SelectedId); if (a is not null) Document.Replace(a with { Color = InkColor, Width = InkWidth, FontSize = FontSize }); }
    public double AspectRatio { get; set; }
    public bool ColorOnly { get; set; }
    public bool ShowMagnifier { get; set; } = true;
    public Int32Rect PhysicalBounds { get; set; }
    public Guid? SelectedId { get; private set; }
    public Func<Point,Rect?>? SnapAt { get; set; }
    public Func<string?>? RequestText { get; set; }
    public event EventHandler? SelectionChanged;
    public event EventHandler? ConfirmRequested;
    public event Action<Color>? ColorPicked;
    public event Action<string>? StatusChanged;
    public AnnotationSurface(AnnotationDocument document, bool captureMode) {
        Document = document; CaptureMode = captureMode; Focusable = true; FocusVisualStyle = null;
        // Seeds the ink style and aspect ratio from the saved preferences. The stored colour
        // string is parsed with ColorConverter.
        var prefs = CapturePreferences.Current;
        InkColor = (Color)ColorConverter.ConvertFromString(prefs.Color); InkWidth = prefs.Width;
        FontSize = prefs.FontSize; AspectRatio = prefs.AspectRatio;
        SnapsToDevicePixels = true; RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // Any document change repaints the control, re-announces the selection and refreshes the
        // cursor, because the hit targets may have moved.
        Document.Changed += (_,_) => { InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty); if (IsMouseOver) Mouse.UpdateCursor(); };
        // Clearing _inside hides the magnifier once the pointer leaves the control.
        MouseLeave += (_, _) => { _inside = false; InvalidateVisual(); };
    }
    /// <summary>
    /// _inside gates the magnifier. _hoverSnap is the snap rectangle under the pointer, in image
    /// pixels, that is highlighted before a selection exists.
    /// </summary>
    private bool _inside; private Rect? _hoverSnap;
    /// <summary>
    /// Fits the bitmap uniformly inside the control and centres it. For example, an 800×600 control
    /// showing a 1600×900 image gives s = min(0.5, 0.667) = 0.5, so the area is 800×450 at (0, 75).
    /// A zero-sized control before layout gives s = 0, which falls back to 1.
    /// </summary>
    public Rect ImageArea { get { var s = Math.Min(ActualWidth / Document.Source.PixelWidth, ActualHeight / Document.Source.PixelHeight); if(!double.IsFinite(s) || s <= 0) s = 1; var w = Document.Source.PixelWidth*s; var h = Document.Source.PixelHeight*s; return new((ActualWidth-w)/2,(ActualHeight-h)/2,w,h); } }
    private double Scale => ImageArea.Width / Document.Source.PixelWidth;
    /// <summary>
    /// Undoes the letterbox offset and the scale, then clamps the result to the image. With the
    /// example above, client point (100, 175) maps to (200, 200), and points outside the image
    /// stick to its edge.
    /// </summary>
    public Point ToImage(Point p) { var a = ImageArea; return CaptureGeometry.Clamp(new((p.X-a.X)/Scale,(p.Y-a.Y)/Scale), Document.SourceSize); }
    public Point ToClient(Point p) { var a = ImageArea; return new(a.X+p.X*Scale,a.Y+p.Y*Scale); }
    /// <summary>
    /// The selection rectangle converted to client coordinates, or Empty when there is no
    /// selection.
    /// </summary>
    public Rect SelectionClient => Document.Selection.IsEmpty ? Rect.Empty : new(ToClient(Document.Selection.TopLeft), ToClient(Document.Selection.BottomRight));

    // Same eight points as CaptureGeometry.Handles: LT, T, RT, R, RB, B, LB, L.
    private int SelectionHandleAt(Point client) {
        var r = SelectionClient; if (r.IsEmpty) return -1;
        var handles = CaptureGeometry.Handles(r);
        // A handle counts as hit within 9 client pixels, whatever the zoom.
        for (int i = 0; i < handles.Length; i++) if ((client - handles[i]).Length < 9) return i;
        return -1;
    }
    private bool OnSelectionBorder(Point client) {
        var r = SelectionClient; if (r.IsEmpty) return false;
        // True inside a 5-pixel band on either side of any of the four edges, with the band
        // extended 5 pixels past the corners.
        return (client.X >= r.Left - 5 && client.X <= r.Right + 5 && (Math.Abs(client.Y - r.Top) <= 5 || Math.Abs(client.Y - r.Bottom) <= 5))
            || (client.Y >= r.Top - 5 && client.Y <= r.Bottom + 5 && (Math.Abs(client.X - r.Left) <= 5 || Math.Abs(client.X - r.Right) <= 5));
    }
    /// <summary>
    /// Indexes 1 and 5 are top and bottom, 3 and 7 are the sides, and 0 and 4 lie on the NW-SE
    /// diagonal. The remaining indexes 2 and 6 fall through to NESW.
    /// </summary>
    private static Cursor ResizeCursor(int handle) => handle switch {
        1 or 5 => Cursors.SizeNS, 3 or 7 => Cursors.SizeWE, 0 or 4 => Cursors.SizeNWSE, _ => Cursors.SizeNESW
    };
    /// <summary>
    /// An active drag sets the cursor before hover hit-testing does, so the cursor stays the same
    /// even when the pointer leaves the handle or region being dragged.
    /// </summary>
    private Cursor CursorAt(Point client) {
        if (ColorOnly) return Cursors.Cross;
        if (_drag == DragMode.ResizeRegion) return ResizeCursor(_handle);
        if (_drag is DragMode.MoveRegion or DragMode.MoveAnnotation) return Cursors.SizeAll;
        if (_drag != DragMode.None) return Cursors.Cross; // Drawing a new selection or annotation.
        if (Tool != AnnotationTool.Select) return Cursors.Cross; // Drawing tools; move/selection remains Select-mode-only.
        var handle = SelectionHandleAt(client); if (handle >= 0) return ResizeCursor(handle);
        if (OnSelectionBorder(client) || SelectionClient.Contains(client)) return Cursors.SizeAll;
        return Cursors.Cross;
    }
    protected override void OnQueryCursor(QueryCursorEventArgs e) {
        base.OnQueryCursor(e);
        // Marking the event handled keeps parent elements from replacing the cursor chosen here.
        e.Cursor = CursorAt(Mouse.GetPosition(this)); e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(31,36,45)), null, new Rect(RenderSize));
        var area = ImageArea; dc.DrawImage(Document.Source, area);
        dc.PushClip(new RectangleGeometry(area));
        // Annotations are drawn in image-pixel units. The translate and scale map them onto the
        // client area, and the clips keep them inside the image and the selection.
        dc.PushTransform(new TranslateTransform(area.X, area.Y)); dc.PushTransform(new ScaleTransform(Scale, Scale));
        if(!Document.Selection.IsEmpty) dc.PushClip(new RectangleGeometry(Document.Selection));
        // While an annotation is being dragged, its committed copy is swapped for the moved draft.
        // A draft for a new shape is appended instead.
        var list = Document.Items.Select(a => _moving is not null && a.Id == _moving.Id ? (_draft ?? a) : a).ToList();
        if (_moving is null && _draft is not null) list.Add(_draft);
        AnnotationRenderer.DrawAnnotations(dc, list, Document.Source);
        if(!Document.Selection.IsEmpty) dc.Pop();
        // These pop the scale, the translate and the image clip, in reverse order of the pushes.
        dc.Pop(); dc.Pop(); dc.Pop();
        // The even-odd group dims the whole image except the selection hole. It is drawn in
        // capture mode, with the crop tool, or when the selection is smaller than the full image.
        if (CaptureMode || Tool == AnnotationTool.Crop || (!Document.Selection.IsEmpty && Document.Selection != new Rect(0,0,Document.Source.PixelWidth,Document.Source.PixelHeight))) {
            var r = SelectionClient; var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new RectangleGeometry(area)); if(!r.IsEmpty && r.Width>0 && r.Height>0) group.Children.Add(new RectangleGeometry(r));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(130,0,0,0)), null, group);
        }
        // Before any region is chosen, the window rectangle under the pointer gets a translucent
        // highlight.
        if(Document.Selection.IsEmpty && _hoverSnap is {} snap && !ColorOnly) { var hr = new Rect(ToClient(snap.TopLeft), ToClient(snap.BottomRight)); dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28,40,174,255)), new Pen(Brushes.DeepSkyBlue,2), hr); }
        // The size label sits above the selection when there are more than 26 pixels of room, and
        // otherwise just inside its top edge. Its left edge is clamped so the label stays within
        // the control's width.
        if (!Document.Selection.IsEmpty && !ColorOnly) { var r = SelectionClient; var p=new Pen(Brushes.DeepSkyBlue,1); dc.DrawRectangle(null,p,r); if(Tool == AnnotationTool.Select || Tool == AnnotationTool.Crop) foreach(var h in CaptureGeometry.Handles(r)) dc.DrawRectangle(Brushes.White, p, new Rect(h.X-3,h.Y-3,6,6)); var ft=Text($"{(int)Document.Selection.Width} × {(int)Document.Selection.Height} px", 13, Brushes.White); var labelTop=r.Top>26?r.Top-25:r.Top+5; var left=System.Math.Clamp(r.Left,0,System.Math.Max(0,ActualWidth-ft.Width-14)); dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225,25,31,43)), null, new Rect(left,labelTop,ft.Width+12,23),4,4); dc.DrawText(ft,new(left+6,labelTop+3)); }
        // The selected annotation's bounds are widened by 5 client pixels so the dashed frame does
        // not overlap the shape.
        if(SelectedId is {} id && Document.Items.FirstOrDefault(a=>a.Id==id) is {} item) { var selb = new Rect(ToClient(item.Bounds.TopLeft), ToClient(item.Bounds.BottomRight)); selb.Inflate(5,5); dc.DrawRectangle(null,new Pen(Brushes.White,1){DashStyle=DashStyles.Dash},selb); }
        // The magnifier is shown while picking colours, before a selection exists, and while
        // drawing or resizing a region.
        if (_inside && ShowMagnifier && (ColorOnly || Document.Selection.IsEmpty || _drag == DragMode.SelectRegion || _drag == DragMode.ResizeRegion)) DrawMagnifier(dc);
    }

    private static FormattedText Text(string text, double size, Brush brush) => new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1);
    private void DrawMagnifier(DrawingContext dc) {
        // Copies a window of up to 15×15 source pixels around the pointer, shifting it inward at
        // the image edges. For example, px = 3 gives sx = 0, so the pointer pixel is not at the
        // centre. Images narrower than 15 pixels use their full width.
        int px = Math.Clamp((int)_pointer.X, 0, Document.Source.PixelWidth-1), py = Math.Clamp((int)_pointer.Y, 0, Document.Source.PixelHeight-1);
        int sx = Math.Clamp(px-7, 0, Math.Max(0, Document.Source.PixelWidth-15)), sy = Math.Clamp(py-7, 0, Math.Max(0, Document.Source.PixelHeight-15));
        int w = Math.Min(15, Document.Source.PixelWidth), h = Math.Min(15, Document.Source.PixelHeight);
        var crop = new System.Windows.Media.Imaging.CroppedBitmap(Document.Source, new Int32Rect(sx, sy, w, h));
        var p = ToClient(_pointer); double x = p.X + 24, y = p.Y + 24;
        // The 210×166 panel sits below and to the right of the pointer, and flips to the other
        // side when it would overflow the control.
        if(x + 210 > ActualWidth) x = Math.Max(0, p.X - 234); if(y + 166 > ActualHeight) y = Math.Max(0, p.Y - 190);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(20,25,34)), new Pen(Brushes.White,1), new(x,y,210,166),5,5);
        // Nearest-neighbour scaling keeps each source pixel as a sharp 7×7 block in the 105-pixel
        // preview.
        var group = new DrawingGroup(); RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.NearestNeighbor);
        using (var gc = group.Open()) gc.DrawImage(crop, new Rect(x+7,y+7,105,105));
        dc.DrawDrawing(group);
        // Centres the red box on the pointer's pixel inside the enlarged window. With px = 3, sx =
        // 0 and w = 15, the centre is x + 7 + 3.5 × 7 = x + 31.5.
        double cx = x+7+(px-sx+.5)*105/w, cy = y+7+(py-sy+.5)*105/h;
        dc.DrawRectangle(null,new Pen(Brushes.Red,1),new Rect(cx-105.0/w/2,cy-105.0/h/2,105.0/w,105.0/h));
        var sample = AnnotationRenderer.Sample(Document.Source, px, py);
        dc.DrawRectangle(new SolidColorBrush(sample), new Pen(Brushes.White,1), new(x+126,y+15,65,65));
        // The shown coordinates are the image pixel plus the PhysicalBounds origin.
        dc.DrawText(Text($"X {PhysicalBounds.X + px}   Y {PhysicalBounds.Y + py}",12,Brushes.White), new(x+8,y+117));
        dc.DrawText(Text($"#{sample.R:X2}{sample.G:X2}{sample.B:X2}   RGB {sample.R},{sample.G},{sample.B}",12,Brushes.White),new(x+8,y+140));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e) {
        base.OnMouseDown(e); if (e.ChangedButton != MouseButton.Left) return;
        Focus();
        _inside = true;
        var clientPoint = e.GetPosition(this);
        _start = _pointer = ToImage(clientPoint);
        if (ColorOnly) { ColorPicked?.Invoke(AnnotationRenderer.Sample(Document.Source, (int)_start.X, (int)_start.Y)); return; }
        // A double-click inside the selection asks to confirm the capture. The Text tool is
        // exempt.
        if (e.ClickCount == 2 && !Document.Selection.IsEmpty && Document.Selection.Contains(_start) && Tool != AnnotationTool.Text) { ConfirmRequested?.Invoke(this, EventArgs.Empty); e.Handled=true; return; }
        _initialSelection = Document.Selection; _handle = -1;
        // The crop tool always starts a new region at the press point.
        if (Tool == AnnotationTool.Crop) { _drag = DragMode.SelectRegion; Document.SetSelection(new(_start,_start)); }
        else if (Tool == AnnotationTool.Select) {
            _handle = SelectionHandleAt(clientPoint);
            // Annotations can only be hit inside the selection. The 7-pixel client tolerance is
            // divided by Scale to convert it to image pixels.
            var hit = Document.Selection.IsEmpty || !Document.Selection.Contains(_start)
                ? null : Document.Hit(_start, 7 / Scale);
            // Hit priority is: resize handle, then selection border, then annotation, then the
            // selection interior (moves the region). Anything else starts a new region.
            if (_handle >= 0) { SelectedId = null; _drag = DragMode.ResizeRegion; }
            else if (OnSelectionBorder(clientPoint)) { SelectedId = null; _drag = DragMode.MoveRegion; }
            else if (hit is not null) { SelectedId = hit.Id; _moving = hit; _draft = hit; _drag = DragMode.MoveAnnotation; }
            else { SelectedId = null; if (!Document.Selection.IsEmpty && Document.Selection.Contains(_start)) _drag = DragMode.MoveRegion; else { _drag = DragMode.SelectRegion; Document.SetSelection(new(_start,_start)); } }
        }
        else {
            // Drawing tools only start inside the selection. Otherwise they report a localized
            // status message.
            if (Document.Selection.IsEmpty || !Document.Selection.Contains(_start)) { StatusChanged?.Invoke(UI.L.T("请先选择截图区域")); return; }
            SelectedId = null;
            // Text and number marks are added at once on the click, with no drag. Blank or
            // cancelled text adds nothing.
            if (Tool == AnnotationTool.Text) { var text = RequestText?.Invoke(); if(!string.IsNullOrWhiteSpace(text)) Document.Add(NewAnnotation([_start], text)); e.Handled=true; return; }
            if (Tool == AnnotationTool.Number) { Document.Add(NewAnnotation([_start])); e.Handled=true; return; }
            _stroke.Clear(); _stroke.Add(_start);
            // Shape and stroke tools start with a zero-length draft that OnMouseMove then grows.
            _draft = NewAnnotation([_start,_start]); _drag = DragMode.Draw;
        }
        // Capturing the mouse keeps move and release events coming while the drag goes outside the
        // control.
        CaptureMouse(); Mouse.UpdateCursor(); InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty); e.Handled=true;
    }
    /// <summary>
    /// The last constructor argument is one more than the number of existing Number annotations,
    /// counted on every call.
    /// </summary>
    private Annotation NewAnnotation(Point[] points, string text="") => new(Tool, points, InkColor, InkWidth, text, FontSize, Document.Items.Count(a => a.Tool == AnnotationTool.Number) + 1);
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); _inside=true; _pointer = ToImage(e.GetPosition(this));
        // With no drag in capture mode and no selection yet, the pointer is probed for a snap
        // rectangle. The status text changes depending on whether one was found.
        if (_drag == DragMode.None) { if(CaptureMode && Document.Selection.IsEmpty && SnapAt is not null) { var s=SnapAt(_pointer); _hoverSnap=s; StatusChanged?.Invoke(s is null ? UI.L.T("拖动选择区域；Esc 取消") : UI.L.T("单击选择窗口，拖动自由框选；Esc 取消")); } InvalidateVisual(); return; }
        switch (_drag) {
            case DragMode.SelectRegion: Document.SetSelection(CaptureGeometry.FromDrag(_start,_pointer,Document.SourceSize,AspectRatio)); break;
            case DragMode.MoveRegion: Document.SetSelection(CaptureGeometry.MoveWithin(_initialSelection, _pointer-_start, Document.SourceSize)); break;
            case DragMode.ResizeRegion: Document.SetSelection(CaptureGeometry.Resize(_initialSelection,_handle,_pointer,Document.SourceSize,AspectRatio)); break;
            case DragMode.MoveAnnotation: if (_moving is not null) _draft = _moving.Move(_pointer - _start); break;
            // Drawing is clamped to the selection. A freehand stroke adds a point only after the
            // pointer moves more than 0.8 image pixels, while other tools keep just the start
            // point and the current point.
            case DragMode.Draw: var p=new Point(Math.Clamp(_pointer.X,Document.Selection.Left,Document.Selection.Right),Math.Clamp(_pointer.Y,Document.Selection.Top,Document.Selection.Bottom)); if(Tool is AnnotationTool.Pen or AnnotationTool.Highlighter) { if((_stroke[^1]-p).Length>.8)_stroke.Add(p); _draft=NewAnnotation(_stroke.ToArray()); } else _draft = NewAnnotation([_start, p]); break;
        }
        InvalidateVisual();
    }
    protected override void OnMouseUp(MouseButtonEventArgs e) { base.OnMouseUp(e); if(e.ChangedButton!=MouseButton.Left || _drag==DragMode.None) return; ReleaseMouseCapture(); 
        // A click that moves less than 3 pixels in both directions adopts the snapped window under
        // the press point. A region still under 1 pixel wide or high is reverted to the pre-drag
        // selection. The crop tool drops back to Select after one region.
        if (_drag==DragMode.SelectRegion) { if(Document.Selection.Width<3 && Document.Selection.Height<3 && CaptureMode && SnapAt?.Invoke(_start) is {} s) Document.SetSelection(s); if(Document.Selection.Width<1 || Document.Selection.Height<1) Document.SetSelection(_initialSelection); Document.CommitSelection(_initialSelection); if(Tool==AnnotationTool.Crop) Tool=AnnotationTool.Select; }
        else if (_drag is DragMode.MoveRegion or DragMode.ResizeRegion) { if(Document.Selection.Width<1 || Document.Selection.Height<1) Document.SetSelection(_initialSelection); Document.CommitSelection(_initialSelection); }
        else if (_drag==DragMode.MoveAnnotation && _draft is not null) { Document.Replace(_draft); SelectedId=_draft.Id; }
        else if (_drag==DragMode.Draw && _draft is not null) { Document.Add(_draft); SelectedId=_draft.Id; }
        // Clears the drag state whatever mode ended, so the next press starts fresh.
        _draft=null; _moving=null; _drag=DragMode.None; Mouse.UpdateCursor(); InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty); e.Handled=true; }
    /// <summary>
    /// Removes the selected annotation. The capture region is not changed.
    /// </summary>
    public void DeleteSelection() { if(SelectedId is {} id) { Document.Delete(id); SelectedId=null; InvalidateVisual(); } }
    /// <summary>
    /// Returns true when the key was consumed, so the caller can stop further handling.
    /// </summary>
    public bool HandleKey(KeyEventArgs e) {
        // Ctrl+Z undoes and Ctrl+Shift+Z redoes. Both clear the annotation selection, because the
        // selected item may no longer exist.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key==Key.Z) { if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) Document.Redo(); else Document.Undo(); SelectedId=null; return true; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key==Key.Y) { Document.Redo(); SelectedId=null; return true; }
        if (e.Key is Key.Delete or Key.Back) { DeleteSelection(); return true; }
        if (e.Key == Key.Enter && !Document.Selection.IsEmpty) { ConfirmRequested?.Invoke(this, EventArgs.Empty); return true; }
        // Arrow keys nudge by 1 pixel, or 10 with Shift. Other keys give a zero vector.
        var nudge=Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)?10:1; var delta = e.Key switch { Key.Left=>new Vector(-nudge,0), Key.Right=>new Vector(nudge,0), Key.Up=>new Vector(0,-nudge), Key.Down=>new Vector(0,nudge), _=>new Vector() };
        if (delta.LengthSquared>0) {
            var annotation = Document.Items.FirstOrDefault(a=>a.Id==SelectedId);
            if (annotation is not null) Document.Replace(annotation.Move(delta));
            else if (!Document.Selection.IsEmpty) {
                // Ctrl+arrow resizes by moving handle 4, the bottom-right corner, by the nudge. A
                // plain arrow moves the whole region within the image.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) Document.SetSelection(CaptureGeometry.Resize(Document.Selection,4,Document.Selection.BottomRight+delta,Document.SourceSize,AspectRatio), true);
                else Document.SetSelection(CaptureGeometry.MoveWithin(Document.Selection,delta,Document.SourceSize), true);
            }
            return true;
        }
        return false;
    }
}
