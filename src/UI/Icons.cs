/*
 * Builds small line-art icons for the WPF interface. Each name selects a path drawn on a 24 by 24
 * grid, and unknown names fall back to a default circle glyph. The path is stroked in the
 * Foreground of the nearest enclosing Control, so an icon takes its colour from the button or item
 * that hosts it. A Viewbox then scales the fixed grid to the requested size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SnapTray.UI;

public static class Icons
{
    /// <summary>
    /// Returns a new element on each call, so the same icon can appear in several places at once.
    /// The size parameter sets both width and height in device-independent units, for example 18
    /// gives an 18 by 18 box.
    /// </summary>
    public static FrameworkElement Make(string name, double size = 18)
    {
        // Coordinates assume a 24-unit square canvas, so new entries must stay within 0 to 24 or
        // they will be clipped. "sliders" and "decoration" share one drawing.
        var d = name switch
        {
            "capture" => "M8,3 L3,3 3,8 M16,3 L21,3 21,8 M3,16 L3,21 8,21 M21,16 L21,21 16,21 M8,8 L16,8 16,16 8,16Z",
            "image" => "M4,4 L20,4 20,20 4,20Z M4,16 L9,11 13,15 16,12 20,16 M15,8 A1,1 0 1 0 17,8 A1,1 0 1 0 15,8",
            "grid" => "M4,4 L10,4 10,10 4,10Z M14,4 L20,4 20,10 14,10Z M4,14 L10,14 10,20 4,20Z M14,14 L20,14 20,20 14,20Z",
            "import" => "M12,3 L12,15 M7,10 L12,15 17,10 M4,14 L4,20 20,20 20,14",
            "export" => "M12,15 L12,3 M7,8 L12,3 17,8 M4,14 L4,20 20,20 20,14",
            "copy" => "M8,8 L20,8 20,21 8,21Z M16,8 L16,3 3,3 3,16 8,16",
            "pin" => "M9,3 L17,3 16,9 19,13 5,13 9,9Z M12,13 L12,22",
            "ocr" => "M8,3 L3,3 3,8 M16,3 L21,3 21,8 M3,16 L3,21 8,21 M21,16 L21,21 16,21 M8,8 L16,8 M12,8 L12,16",
            "table" => "M3,4 L21,4 21,20 3,20Z M3,9 L21,9 M3,14 L21,14 M10,4 L10,20",
            "settings" => "M9,3 L15,3 16,6 19,7 21,10 19,13 19,17 16,19 13,18 10,21 7,19 7,16 3,14 3,10 6,9 6,6Z M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12",
            "more" => "M4,12 L5,12 M11.5,12 L12.5,12 M19,12 L20,12",
            "folder" => "M3,6 L10,6 12,8 21,8 21,20 3,20Z M3,6 L3,4 10,4 12,6",
            "chevron-down" => "M6,9 L12,15 18,9",
            "chevron-up" => "M6,15 L12,9 18,15",
            "chevron-right" => "M9,6 L15,12 9,18",
            "chevron-left" => "M15,6 L9,12 15,18",
            "select" => "M5,3 L19,13 12,14 9,21Z",
            "rectangle" => "M4,5 L20,5 20,19 4,19Z",
            "ellipse" => "M3,12 A9,7 0 1 0 21,12 A9,7 0 1 0 3,12",
            "line" => "M4,20 L20,4",
            "arrow" => "M4,20 L20,4 M10,4 L20,4 20,14",
            "pen" => "M4,20 L5,14 16,3 21,8 10,19Z M14,5 L19,10 M4,20 L10,19",
            "highlighter" => "M5,14 L14,3 21,9 12,19Z M5,14 L12,19 8,21 3,18Z M2,22 L20,22",
            "text" => "M4,5 L20,5 M12,5 L12,21 M8,21 L16,21 M4,5 L4,8 M20,5 L20,8",
            "number" => "M4,12 A8,8 0 1 0 20,12 A8,8 0 1 0 4,12 M9,9 L12,7 12,17 M9,17 L15,17",
            "mosaic" => "M4,4 L20,4 20,20 4,20Z M4,9 L20,9 M4,15 L20,15 M9,4 L9,20 M15,4 L15,20",
            "cover" => "M4,6 L20,6 20,18 4,18Z M6,8 L18,8 M6,11 L18,11 M6,14 L18,14 M6,16 L18,16",
            "crop" => "M6,2 L6,18 22,18 M2,6 L18,6 18,22",
            "undo" => "M8,4 L3,9 8,14 M3,9 L15,9 A6,6 0 0 1 15,21",
            "redo" => "M16,4 L21,9 16,14 M21,9 L9,9 A6,6 0 0 0 9,21",
            "trash" => "M3,6 L21,6 M8,6 L8,3 16,3 16,6 M5,6 L6,21 18,21 19,6 M10,10 L10,17 M14,10 L14,17",
            "reset" => "M3,11 A9,9 0 1 1 6,19 M3,4 L3,11 10,11",
            "preview" => "M2,12 C7,3 17,3 22,12 C17,21 7,21 2,12Z M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12",
            "palette" => "M12,3 C1,3 0,18 9,21 C14,23 12,16 16,16 C24,17 24,3 12,3Z M7,8 L7,8.5 M12,6 L12,6.5 M17,9 L17,9.5 M6,14 L6,14.5",
            "sliders" or "decoration" => "M3,6 L7,6 M11,6 L21,6 M3,12 L13,12 M17,12 L21,12 M3,18 L7,18 M11,18 L21,18 M7,3 L11,3 11,9 7,9Z M13,9 L17,9 17,15 13,15Z M7,15 L11,15 11,21 7,21Z",
            "check" => "M4,12 L9,17 20,6",
            "close" => "M5,5 L19,19 M19,5 L5,19",
            "grip" => "M9,5 L9,6 M15,5 L15,6 M9,11 L9,12 M15,11 L15,12 M9,17 L9,18 M15,17 L15,18",
            "plus" => "M12,4 L12,20 M4,12 L20,12",
            _ => "M3,12 A9,9 0 1 0 21,12 A9,9 0 1 0 3,12 M12,10 L12,17 M12,6 L12,7"
        };
        // No Fill is set, so closed figures render as outlines only. The round caps also make the
        // very short segments in "more" and "grip" appear as dots.
        var path = new Path { Data = Geometry.Parse(d), StrokeThickness = 1.65, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // The binding searches upward for the first Control ancestor. Without one, Stroke stays
        // unset and the icon draws nothing visible.
        path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        // The Canvas pins the 24-unit coordinate space so the Viewbox scales the whole grid rather
        // than the path's tight bounds. This keeps small glyphs such as chevrons centred instead
        // of enlarged.
        var canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
        canvas.Children.Add(path);
        // Hit testing is turned off on both Viewbox and Canvas so clicks and hovers reach the
        // hosting control.
        return new Viewbox { Child = canvas, Width = size, Height = size, Stretch = Stretch.Uniform, IsHitTestVisible = false };
    }
}
