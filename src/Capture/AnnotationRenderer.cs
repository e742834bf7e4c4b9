/*
 * Produces the final bitmap from an AnnotationDocument. Render crops to the selection and adds
 * padding, a drop shadow and rounded corners. It then draws the source image and every annotation
 * in list order into a 96-dpi bitmap, so one DIP equals one pixel. DrawAnnotations keeps a growing
 * drawing of the image plus the annotations drawn so far. Mosaic regions therefore average
 * whatever lies beneath them, including earlier annotations but not later ones. Sample, ParseColor
 * and MeasureText are small helpers that work on the same pixel and text conventions.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.Core;

namespace SnapTray.Capture;

public static class AnnotationRenderer
{
    public static Color Sample(BitmapSource source, int x, int y)
    {
        x = Math.Clamp(x, 0, source.PixelWidth - 1);
        y = Math.Clamp(y, 0, source.PixelHeight - 1);
        // A non-Bgra32 source is converted on each call. The four copied bytes arrive in blue,
        // green, red, alpha order, hence the reversed indices.
        var converted = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        byte[] p = new byte[4];
        converted.CopyPixels(new Int32Rect(x, y, 1, 1), p, 4, 0);
        return Color.FromArgb(p[3], p[2], p[1], p[0]);
    }

    public static BitmapSource Render(AnnotationDocument document)
    {
        Int32Rect crop = CaptureGeometry.ToPixels(document.Selection, document.SourceSize);
        if (crop.Width < 1 || crop.Height < 1) throw new InvalidOperationException("Select an image region first.");
        DecorationOptions deco = document.Decoration;
        int padding = Math.Clamp(deco.Padding, 0, 300);
        int shadow = deco.Shadow ? 18 : 0;
        // Padding is applied on both sides, and the shadow adds 18 px only at the right and
        // bottom. For example, a 200×100 crop with padding 20 and a shadow gives 258×158. checked
        // turns int overflow into an exception.
        int width = checked(crop.Width + 2 * padding + shadow), height = checked(crop.Height + 2 * padding + shadow);
        if (width > ImageFiles.MaximumEdge || height > ImageFiles.MaximumEdge || (long)width * height > ImageFiles.MaximumPixels)
            throw new InvalidOperationException("Image exceeds 30,000 px / 64,000,000 pixels.");
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // With no padding and no shadow, the area outside the rounded clip stays transparent.
            if (padding > 0 || shadow > 0)
                dc.DrawRectangle(new SolidColorBrush(ParseColor(deco.Background)), null, new Rect(0, 0, width, height));
            Rect imageRect = new(padding, padding, crop.Width, crop.Height);
            // The radius is capped at half the shorter side, using integer division, so a 101×50
            // crop allows at most 25.
            double radius = Math.Clamp(deco.CornerRadius, 0, Math.Min(crop.Width, crop.Height) / 2);
            if (shadow > 0)
            {
                // Twelve rectangles, each with alpha 8, are offset from 12 px down to 1 px. Their
                // overlap darkens toward the image, giving a soft shadow.
                for (int i = 12; i >= 1; i--)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(8, 0, 0, 0)), null, new Rect(imageRect.X + i, imageRect.Y + i, imageRect.Width, imageRect.Height), radius, radius);
            }
            dc.PushClip(new RectangleGeometry(imageRect, radius, radius));
            // The translation moves the crop origin to (padding, padding). The full source and its
            // annotations are drawn in image coordinates, and the clip keeps only the selection.
            // The two Pops undo the transform first and then the clip.
            dc.PushTransform(new TranslateTransform(padding - crop.X, padding - crop.Y));
            dc.DrawImage(document.Source, new Rect(0, 0, document.Source.PixelWidth, document.Source.PixelHeight));
            DrawAnnotations(dc, document.Items, document.Source);
            dc.Pop();
            dc.Pop();
        }
        var render = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        render.Render(visual);
        render.Freeze();
        return render;
    }

    public static Color ParseColor(string value)
    {
        // Any string the converter cannot parse falls back to white instead of throwing.
        try { return (Color)ColorConverter.ConvertFromString(value); } catch { return Colors.White; }
    }

    public static void DrawAnnotations(DrawingContext dc, IEnumerable<Annotation> annotations, BitmapSource source)
    {
        var composed = new DrawingGroup();
        // composed starts as the bare source image. Each finished annotation is appended to it, so
        // a later mosaic can sample everything below it.
        composed.Children.Add(new ImageDrawing(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight)));
        foreach (Annotation item in annotations)
        {
            if (item.Points.Length == 0) continue;
            var itemDg = new DrawingGroup();
            using (DrawingContext idc = itemDg.Open())
            {
                if (item.Tool == AnnotationTool.Mosaic)
                    DrawMosaic(idc, composed, new Size(source.PixelWidth, source.PixelHeight),
                        new Rect(item.Points[0], item.Points[^1]), Math.Max(6, (int)item.Width * 3));
                else
                    DrawVector(idc, item);
            }
            itemDg.Freeze();
            composed.Children.Add(itemDg);
            dc.DrawDrawing(itemDg);
        }
    }

    private static void DrawVector(DrawingContext dc, Annotation a)
    {
        if (a.Points.Length == 0) return;
        var brush = new SolidColorBrush(a.Color);
        // Width is clamped to 1–100. The Rect built from the first and last points is normalised,
        // so a shape can be dragged in any direction.
        var pen = new Pen(brush, Math.Clamp(a.Width, 1, 100)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        Point start = a.Points[0], end = a.Points[^1];
        Rect rect = new(start, end);
        switch (a.Tool)
        {
            case AnnotationTool.Rectangle: dc.DrawRectangle(null, pen, rect); break;
            case AnnotationTool.Ellipse: dc.DrawEllipse(null, pen, new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), rect.Width / 2, rect.Height / 2); break;
            // The cover fill is rebuilt from RGB only, making it fully opaque whatever alpha the
            // annotation colour has.
            case AnnotationTool.Cover: dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(a.Color.R, a.Color.G, a.Color.B)), null, rect); break;
            case AnnotationTool.Line: dc.DrawLine(pen, start, end); break;
            case AnnotationTool.Arrow:
                dc.DrawLine(pen, start, end); Vector d = end - start;
                if (d.Length <= 0) break;
                d.Normalize();
                Vector normal = new(-d.Y, d.X);
                // The head length is four times the width, with a minimum of 12. Each wing goes
                // back that far and 0.48 of it sideways. A width of 5 gives wings 20 back and 9.6
                // to each side. A zero-length arrow draws only its line.
                double head = Math.Max(12, a.Width * 4);
                dc.DrawLine(pen, end, end - d * head + normal * head * .48);
                dc.DrawLine(pen, end, end - d * head - normal * head * .48);
                break;
            case AnnotationTool.Pen:
            case AnnotationTool.Highlighter:
                if (a.Tool == AnnotationTool.Highlighter)
                {
                    // 荧光笔：半透明粗线，叠加不遮挡下层。
                    dc.PushOpacity(0.33);
                    // The highlighter is much thicker than the pen and has flat caps. Overlapping
                    // strokes then look like marker bands instead of round blobs.
                    pen.Thickness = Math.Max(12, a.Width * 5);
                    pen.StartLineCap = pen.EndLineCap = PenLineCap.Flat;
                }
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(start, false, false);
                    if (a.Points.Length > 1) context.PolyLineTo(a.Points.Skip(1).ToArray(), true, false);
                    else context.LineTo(start + new Vector(.1, .1), true, false);
                }
                dc.DrawGeometry(null, pen, geometry);
                if (a.Tool == AnnotationTool.Highlighter) dc.Pop();
                break;
            case AnnotationTool.Text:
                dc.DrawText(Text(a.Text, a.FontSize, brush), start); break;
            case AnnotationTool.Number:
                // The badge is a filled circle whose radius is 0.65 of the font size, with a
                // minimum of 10. The number is centred in white using its measured size.
                double r = Math.Max(10, a.FontSize * .65);
                dc.DrawEllipse(brush, null, start, r, r);
                FormattedText badge = Text(a.Number.ToString(CultureInfo.InvariantCulture), a.FontSize, Brushes.White);
                dc.DrawText(badge, new Point(start.X - badge.Width / 2, start.Y - badge.Height / 2)); break;
            case AnnotationTool.Mosaic: break;
        }
    }
    private static FormattedText Text(string text, double size, Brush brush)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), Math.Clamp(size, 8, 144), brush, 1);

    public static Size MeasureText(string text, double size)
    {
        FormattedText formatted = Text(text, size, Brushes.Black);
        // The width includes trailing spaces, and both sides are kept at least 1, so empty text
        // still gets a usable box.
        return new Size(Math.Max(1, formatted.WidthIncludingTrailingWhitespace), Math.Max(1, formatted.Height));
    }

    /// <summary>
    /// 马赛克：把下层图像（含之前已画的标注）渲染为位图，按 <paramref name="block"/> 格子平均。
    /// </summary>
    private static void DrawMosaic(DrawingContext dc, Drawing composed, Size sourceSize, Rect rect, int block)
    {
        // The region is limited to the image. Floor and ceiling then widen it to whole pixels. For
        // x from 10.5 to 30.2 this gives x0=10 and w=21.
        rect.Intersect(new Rect(new Point(0, 0), sourceSize));
        if (rect.IsEmpty) return;
        int x0 = (int)Math.Floor(rect.X), y0 = (int)Math.Floor(rect.Y);
        int x1 = (int)Math.Ceiling(rect.Right), y1 = (int)Math.Ceiling(rect.Bottom);
        int w = x1 - x0, h = y1 - y0;
        if (w <= 0 || h <= 0) return;
        var bgView = new DrawingVisual();
        using (DrawingContext bd = bgView.RenderOpen())
        {
            bd.PushTransform(new TranslateTransform(-x0, -y0));
            bd.DrawDrawing(composed);
            bd.Pop();
        }
        // composed is drawn shifted by -x0,-y0 into a bitmap the size of the region, then
        // converted to straight Bgra32 for averaging.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(bgView);
        var fmt = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
        int stride = w * 4;
        byte[] pixels = new byte[stride * h];
        fmt.CopyPixels(pixels, stride, 0);
        // The clip uses the exact fractional rectangle, so cells widened by rounding do not spill
        // past the drawn mosaic edge.
        dc.PushClip(new RectangleGeometry(rect));
        for (int ty = 0; ty < h; ty += block)
        {
            for (int tx = 0; tx < w; tx += block)
            {
                long sr = 0, sg = 0, sb = 0, sa = 0; int n = 0;
                // Cells at the right and bottom edges are cut short. With w=21 and block 12, the
                // cells are 12 and 9 wide. Every cell has at least one pixel, so n is never zero.
                for (int py = ty; py < Math.Min(h, ty + block); py++)
                {
                    for (int px = tx; px < Math.Min(w, tx + block); px++)
                    {
                        int i = py * stride + px * 4;
                        sb += pixels[i]; sg += pixels[i + 1]; sr += pixels[i + 2]; sa += pixels[i + 3]; n++;
                    }
                }
                Color avg = Color.FromArgb((byte)(sa / n), (byte)(sr / n), (byte)(sg / n), (byte)(sb / n));
                dc.DrawRectangle(new SolidColorBrush(avg), null,
                    new Rect(x0 + tx, y0 + ty, Math.Min(block, w - tx), Math.Min(block, h - ty)));
            }
        }
        dc.Pop();
    }
}
