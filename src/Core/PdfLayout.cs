namespace SnapTray.Core;

public enum PdfLayoutMode { One, Automatic, Compare }
public enum PdfQuality { Original, Standard, High, Lossless }
public enum PdfOrientation { Automatic, Portrait, Landscape }

public sealed record PdfSource(int Width, int Height);
public sealed record PdfPlacement(
    int ImageIndex, int SourceY, int SourceHeight, double X, double Y, double Width, double Height);
public sealed record PdfOptions(
    PdfLayoutMode Layout = PdfLayoutMode.Automatic,
    PdfQuality Quality = PdfQuality.Lossless,
    PdfOrientation Orientation = PdfOrientation.Automatic,
    bool SplitLongImages = false)
{
    public static PdfOptions Standard => new(
        PdfLayoutMode.One, PdfQuality.Lossless, PdfOrientation.Portrait, true);
}
