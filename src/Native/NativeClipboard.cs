using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
namespace SnapTray.Native;
/// <summary>
/// Files listed on the clipboard, else its bitmap, else neither.
/// </summary>
public sealed record ClipboardImageData(string[] Files, BitmapSource? Image);
/// <summary>
/// Another program may hold the clipboard open for a moment, so each call is retried a few times
/// before the error surfaces.
/// </summary>
public static class NativeClipboard
{
    public static void WriteFiles(string[] paths, BitmapSource? image) => Retry(() =>
    {
        var list = new StringCollection(); list.AddRange(paths);
        var data = new DataObject(); data.SetFileDropList(list);
        if (image is not null) data.SetImage(image);
        Clipboard.SetDataObject(data, true);
        return true;
    });
    public static void WriteImage(BitmapSource image) => Retry(() => { Clipboard.SetImage(image); return true; });
    public static ClipboardImageData ReadImages() => Retry(() =>
    {
        if (Clipboard.ContainsFileDropList()) return new ClipboardImageData(Clipboard.GetFileDropList().Cast<string>().ToArray(), null);
        var image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
        if (image is { CanFreeze: true }) image.Freeze();
        return new ClipboardImageData([], image);
    });
    private static T Retry<T>(Func<T> action)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return action(); }
            catch (ExternalException) when (attempt < 8) { Thread.Sleep(60); }
        }
    }
}
