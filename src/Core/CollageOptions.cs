/*
 * Collage settings. TargetWidth 0 keeps each image's own size, and Columns only places images in
 * Grid layout.
 */
namespace SnapTray.Core;

public enum CollageLayout { Vertical, Horizontal, Grid }

public sealed record CollageOptions(
    CollageLayout Layout = CollageLayout.Vertical,
    int Gap = 16,
    int Columns = 2,
    int TargetWidth = 0,
    string Background = "#FFFFFF",
    string Alignment = "center");
