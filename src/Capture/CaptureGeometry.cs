/*
 * Rectangle math for a capture selection inside a surface of a given size. It clamps points, turns
 * a drag into a whole-pixel rectangle with an optional width-to-height ratio, moves and resizes by
 * eight handles, and maps results to screen pixels. FromDrag is the common end point: Resize,
 * ToPixels and ToScreen all pass through it, so their results are clamped to the bounds and
 * snapped outward to integers.
 */
using System;
using System.Windows;

namespace SnapTray.Capture;

public static class CaptureGeometry
{
    public static Point Clamp(Point point, Size bounds) =>
        new(Math.Clamp(point.X, 0, bounds.Width), Math.Clamp(point.Y, 0, bounds.Height));

    public static Rect FromDrag(Point start, Point end, Size bounds, double ratio = 0)
    {
        start = Clamp(start, bounds);
        end = Clamp(end, bounds);
        var width = end.X - start.X;
        var height = end.Y - start.Y;
        // With a ratio, the end point is pulled back so the box keeps the drag's direction with
        // width/height equal to ratio. For example, ratio 2 dragged from (0,0) to (100,30) gives
        // side = min(100, 60) = 60 and h = 30, so the result is 60×30.
        if (ratio > 0 && double.IsFinite(ratio))
        {
            var side = Math.Min(Math.Abs(width), Math.Abs(height) * ratio);
            var h = side / ratio;
            end = new(start.X + (width < 0 ? -side : side), start.Y + (height < 0 ? -h : h));
        }
        // Floor of the low edge and ceiling of the high edge grow fractional edges outward. For
        // example, X from 10.4 to 20.2 gives x 10 and width 11.
        var x = Math.Floor(Math.Min(start.X, end.X));
        var y = Math.Floor(Math.Min(start.Y, end.Y));
        return new(x, y, Math.Max(0, Math.Ceiling(Math.Max(start.X, end.X)) - x), Math.Max(0, Math.Ceiling(Math.Max(start.Y, end.Y)) - y));
    }

    public static Int32Rect ToPixels(Rect region, Size bounds)
    {
        var r = FromDrag(region.TopLeft, region.BottomRight, bounds);
        return new((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
    }

    public static Int32Rect ToScreen(Rect region, Int32Rect bounds)
    {
        var local = ToPixels(region, new(bounds.Width, bounds.Height));
        // checked makes an out-of-range offset throw OverflowException instead of wrapping to a
        // wrong screen position.
        checked { return new(bounds.X + local.X, bounds.Y + local.Y, local.Width, local.Height); }
    }

    /// <summary>
    /// The size is kept and only the origin is clamped. A region larger than the bounds is pinned
    /// to 0 on that axis.
    /// </summary>
    public static Rect MoveWithin(Rect region, Vector delta, Size bounds) =>
        new(Math.Clamp(region.X + delta.X, 0, Math.Max(0, bounds.Width - region.Width)),
            Math.Clamp(region.Y + delta.Y, 0, Math.Max(0, bounds.Height - region.Height)),
            region.Width, region.Height);

    /// <summary>
    /// Handle numbers follow the order of Handles: 0 is top-left, then clockwise 1 top, 2
    /// top-right, 3 right, 4 bottom-right, 5 bottom, 6 bottom-left and 7 left.
    /// </summary>
    public static Rect Resize(Rect original, int handle, Point position, Size bounds, double ratio = 0)
    {
        position = Clamp(position, bounds);
        double left = original.Left, top = original.Top, right = original.Right, bottom = original.Bottom;
        if (handle is 0 or 6 or 7) left = position.X; if (handle is 2 or 3 or 4) right = position.X;
        if (handle is 0 or 1 or 2) top = position.Y; if (handle is 4 or 5 or 6) bottom = position.Y;
        if (ratio > 0)
        {
            if (handle is 0 or 2 or 4 or 6)
            {
                // A corner drag with a ratio is redone as a fresh ratio drag from the opposite
                // corner, which stays fixed.
                var anchor = handle switch { 0 => original.BottomRight, 2 => original.BottomLeft, 4 => original.TopLeft, _ => original.TopRight };
                return FromDrag(anchor, position, bounds, ratio);
            }
            var width = Math.Abs(right - left);
            var height = Math.Abs(bottom - top);
            if (handle is 1 or 5)
            {
                var centerX = original.X + original.Width / 2;
                // Top and bottom edges keep the horizontal centre, and width is capped at twice
                // the smaller gap to a side. For example, with centre 50, bounds width 400 and
                // ratio 2, the width is at most 100 even if height × 2 asks for more.
                width = Math.Min(height * ratio, 2 * Math.Min(centerX, bounds.Width - centerX));
                height = width / ratio;
                left = centerX - width / 2; right = centerX + width / 2;
                if (handle == 1) top = bottom - height; else bottom = top + height;
            }
            else
            {
                var centerY = original.Y + original.Height / 2;
                // Left and right edges do the same vertically, keeping the vertical centre and
                // capping height by its nearer top or bottom gap.
                height = Math.Min(width / ratio, 2 * Math.Min(centerY, bounds.Height - centerY));
                width = height * ratio;
                top = centerY - height / 2; bottom = centerY + height / 2;
                if (handle == 7) left = right - width; else right = left + width;
            }
        }
        return FromDrag(new(left, top), new(right, bottom), bounds);
    }

    public static Point[] Handles(Rect r) => new[]
    {
        r.TopLeft, new(r.X + r.Width / 2, r.Top), r.TopRight, new(r.Right, r.Y + r.Height / 2),
        r.BottomRight, new(r.X + r.Width / 2, r.Bottom), r.BottomLeft, new(r.Left, r.Y + r.Height / 2)
    };
}
