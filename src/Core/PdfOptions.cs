namespace SnapTray.Core;

public enum PdfLayoutMode { Automatic, OnePerPage, Two, Four, ImageSize }
public enum PdfQuality { Lossless, High, Standard }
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
        PdfLayoutMode.OnePerPage, PdfQuality.Lossless, PdfOrientation.Portrait, true);
}
