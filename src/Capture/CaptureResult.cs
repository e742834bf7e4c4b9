/*
 * Carries a finished capture's image, its follow-up action and its screen rectangle.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace SnapTray.Capture;

public enum CaptureAction { Copy, SaveOnly, SaveAs, Pin, Ocr, Scroll }

public sealed record CaptureResult(BitmapSource Image, CaptureAction Action, Int32Rect ScreenRegion);
