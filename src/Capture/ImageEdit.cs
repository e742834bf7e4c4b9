/*
 * Holds the editable annotation model: which tool made an annotation, plus immutable records for
 * an annotation's points and style, and for image decoration settings. Copying, moving and
 * bounding-box helpers return new records, and text bounds depend on
 * AnnotationRenderer.MeasureText.
 */
using System.Windows;
using MC = System.Windows.Media.Color;

namespace SnapTray.Capture;

public enum AnnotationTool { Select, Crop, Rectangle, Ellipse, Line, Arrow, Pen, Highlighter, Text, Number, Mosaic, Cover }

public sealed record Annotation(
    AnnotationTool Tool,
    Point[] Points,
    MC Color,
    double Width = 3,
    string Text = "",
    double FontSize = 24,
    int Number = 1)
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// The with-expression keeps the same Id, and cloning the array means changes to one point
    /// array cannot affect the other.
    /// </summary>
    public Annotation Copy() => this with { Points = (Point[])Points.Clone() };
    public Annotation Move(Vector delta) => this with { Points = Points.Select(p => p + delta).ToArray() };
    public Rect Bounds
    {
        get
        {
            if (Points.Length == 0) return Rect.Empty;
            double x = Points.Min(p => p.X), y = Points.Min(p => p.Y);
            double right = Points.Max(p => p.X), bottom = Points.Max(p => p.Y);
            // For text, the width and height come from the measured string and font size, starting
            // at the top-left point.
            if (Tool == AnnotationTool.Text)
            {
                var size = AnnotationRenderer.MeasureText(Text, FontSize);
                right = x + size.Width; bottom = y + size.Height;
            }
            // Number bubbles are centred on the click.
            if (Tool == AnnotationTool.Number)
                return new Rect(x - FontSize * .65, y - FontSize * .65, FontSize * 1.3, FontSize * 1.3);
            // A minimum of 1 keeps degenerate shapes non-empty; points (5,5) and (20,5) give a
            // 15-by-1 rectangle.
            return new Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
        }
    }
}

public sealed record DecorationOptions(
    int Padding = 0,
    int CornerRadius = 0,
    bool Shadow = false,
    string Background = "#FFFFFF");
