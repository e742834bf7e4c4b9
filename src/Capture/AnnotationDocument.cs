/*
 * Keeps the image being edited together with the crop selection, the annotation list and the
 * decoration settings, and records each edit for undo and redo. Every mutating method takes a
 * snapshot of the current state with Commit before changing anything, and then raises Changed
 * through Notify. A snapshot holds the selection, copies of the items and the decoration. Undo and
 * Redo move snapshots between the two stacks, so the state being left is always pushed onto the
 * opposite stack. Hit searches the items from last to first, so the most recently added shape
 * under the pointer wins.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using SnapTray.Core;

namespace SnapTray.Capture;

public sealed class AnnotationDocument
{
    private readonly List<Annotation> _items = new();
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();

    public BitmapSource Source { get; }
    public Size SourceSize => new(Source.PixelWidth, Source.PixelHeight);
    public Rect Selection { get; private set; }
    public DecorationOptions Decoration { get; private set; } = new(0, 0, false, "#FFFFFF");
    public IReadOnlyList<Annotation> Items => _items;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>当前文档是否与裁剪进入编辑时不同（有标注，或选区/装饰改动）。</summary>
    public bool IsModified =>
        _items.Count > 0 ||
        Selection != new Rect(0, 0, Source.PixelWidth, Source.PixelHeight) ||
        Decoration != new DecorationOptions(0, 0, false, "#FFFFFF");

    public event EventHandler? Changed;

    public AnnotationDocument(BitmapSource source, bool selected = true)
    {
        // Rejects empty images and images past the ImageFiles edge and pixel-count limits. The
        // product is widened to long so that a large width times height cannot overflow int.
        if (source.PixelWidth < 1 || source.PixelHeight < 1 || source.PixelWidth > ImageFiles.MaximumEdge ||
            source.PixelHeight > ImageFiles.MaximumEdge || (long)source.PixelWidth * source.PixelHeight > ImageFiles.MaximumPixels)
            throw new ArgumentOutOfRangeException(nameof(source), "Image exceeds 30,000 px / 64,000,000 pixels.");
        Source = source;
        // An unselected document starts with Rect.Empty. IsModified then reports true, because it
        // compares against the full-image rectangle.
        Selection = selected ? new Rect(0, 0, source.PixelWidth, source.PixelHeight) : Rect.Empty;
    }

    private Snapshot Save() => new(Selection, _items.Select(i => i.Copy()).ToArray(), Decoration);
    /// <summary>
    /// Any new edit clears the redo stack, because redo snapshots only make sense on the branch
    /// they came from.
    /// </summary>
    private void Commit() { _undo.Push(Save()); _redo.Clear(); }
    private void Restore(Snapshot s)
    {
        Selection = s.Selection;
        _items.Clear();
        // Items are copied again on restore, so later edits to the live list leave the snapshot
        // reusable.
        _items.AddRange(s.Items.Select(i => i.Copy()));
        Decoration = s.Decoration;
        Notify();
    }
    public void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    public void SetSelection(Rect value, bool record = true)
    {
        // A non-empty rectangle is normalised through CaptureGeometry.FromDrag against the image
        // size. Equality is checked afterwards, so a drag that normalises to the current selection
        // records nothing.
        if (!value.IsEmpty) value = CaptureGeometry.FromDrag(value.TopLeft, value.BottomRight, SourceSize, 0);
        if (value == Selection) return;
        if (record) Commit();
        Selection = value;
        Notify();
    }
    /// <summary>
    /// Used after a selection drag made with record set to false. The pre-drag rectangle is put
    /// back just long enough to snapshot it, so a single undo step returns to where the drag began.
    /// </summary>
    public void CommitSelection(Rect original)
    {
        if (original == Selection) return;
        Rect final = Selection;
        Selection = original;
        Commit();
        Selection = final;
        Notify();
    }
    public void Add(Annotation value)
    {
        Commit();
        _items.Add(value.Copy());
        Notify();
    }
    public void Replace(Annotation value)
    {
        int index = _items.FindIndex(a => a.Id == value.Id);
        if (index < 0) return;
        Commit();
        _items[index] = value.Copy();
        Notify();
    }
    public void Delete(Guid id)
    {
        int index = _items.FindIndex(a => a.Id == id);
        if (index < 0) return;
        Commit();
        _items.RemoveAt(index);
        Notify();
    }
    public void SetDecoration(DecorationOptions value)
    {
        if (value == Decoration) return;
        Commit();
        Decoration = value;
        Notify();
    }
    /// <summary>
    /// Clears annotations and decoration but keeps the selection. The Commit makes the reset itself
    /// undoable.
    /// </summary>
    public void Reset()
    {
        Commit();
        _items.Clear();
        Decoration = new DecorationOptions(0, 0, false, "#FFFFFF");
        Notify();
    }
    public void Undo()
    {
        if (!CanUndo) return;
        _redo.Push(Save());
        Restore(_undo.Pop());
    }
    public void Redo()
    {
        if (!CanRedo) return;
        _undo.Push(Save());
        Restore(_redo.Pop());
    }

    public Annotation? Hit(Point position, double tolerance = 7)
    {
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            Annotation item = _items[i];
            Rect bounds = item.Bounds;
            // Bounds are inflated by the tolerance plus half the stroke width. This acts as a
            // cheap rejection before the per-segment test.
            bounds.Inflate(tolerance + item.Width / 2, tolerance + item.Width / 2);
            if (!bounds.Contains(position)) continue;
            if (item.Tool is AnnotationTool.Pen or AnnotationTool.Arrow or AnnotationTool.Line or AnnotationTool.Highlighter)
            {
                // Stroke tools need the point to lie near an actual segment, not just inside the
                // bounding box. A stroke with a single point has no segment and is not returned
                // here.
                for (int p = 1; p < item.Points.Length; p++)
                    if (DistanceToSegment(position, item.Points[p - 1], item.Points[p]) <= tolerance + item.Width / 2)
                        return item;
            }
            else return item;
        }
        return null;
    }
    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        Vector ab = b - a;
        // t is the projection of p onto ab, clamped to the segment. For a=(0,0), b=(10,0),
        // p=(15,3), t=150/100 clamps to 1, so the nearest point is (10,0) and the distance is
        // about 5.83. A zero-length segment measures from a.
        double t = ab.LengthSquared == 0 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
        return (p - (a + t * ab)).Length;
    }
    private sealed record Snapshot(Rect Selection, Annotation[] Items, DecorationOptions Decoration);
}
