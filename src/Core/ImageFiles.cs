/*
 * Image helpers on WPF bitmaps: size limits, loading, encoding to PNG or JPEG, saving, cropping
 * and collage building. CheckSize is the shared guard on decoded, encoded, cropped and rendered
 * sizes. Draw is the shared rasterizer for both JPEG flattening and collages. Every returned
 * bitmap is frozen.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.UI;

namespace SnapTray.Core;

public static class ImageFiles
{
    public const int MaximumEdge = 30_000;
    public const long MaximumPixels = 64_000_000;

    /// <summary>
    /// Accepts 1 to 30,000 pixels per edge and at most 64,000,000 pixels in all, with the product
    /// taken as long so it cannot overflow. For example, 8000 by 8000 passes, while 8000 by 8001
    /// (64,008,000) fails even though both edges are in range.
    /// </summary>
    public static void CheckSize(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumEdge || height > MaximumEdge ||
            (long)width * height > MaximumPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                L.T("图片尺寸超限，请减少图片或选择缩放（最长边 30000 像素、总计 6400 万像素）。"));
        }
    }

    public static BitmapSource Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException(L.T("图片中没有可读取的画面。"));
        }
        // Only the first frame is used, so any later frames in the file are ignored.
        var first = decoder.Frames[0];
        CheckSize(first.PixelWidth, first.PixelHeight);
        // Stride rounds bits up to whole bytes: width 101 at 24 bits per pixel gives (2424 + 7) /
        // 8 = 303 bytes. checked makes overflow throw instead of wrapping.
        var stride = checked((first.PixelWidth * first.Format.BitsPerPixel + 7) / 8);
        var pixels = new byte[checked(stride * first.PixelHeight)];
        first.CopyPixels(pixels, stride, 0);
        // The pixels are copied into a new bitmap before the stream is disposed, so the result no
        // longer reads from the file. DPI is set to 96 so that one pixel equals one
        // device-independent unit when drawn.
        var copy = BitmapSource.Create(first.PixelWidth, first.PixelHeight, 96, 96,
            first.Format, first.Palette, pixels, stride);
        copy.Freeze();
        return copy;
    }

    public static byte[] Png(BitmapSource image) => Encode(image, false);

    internal static byte[] Encode(BitmapSource image, bool jpeg)
    {
        ArgumentNullException.ThrowIfNull(image);
        CheckSize(image.PixelWidth, image.PixelHeight);
        BitmapEncoder encoder;
        if (jpeg)
        {
            // JPEG has no alpha channel, so the image is first drawn over white and transparent
            // areas become white.
            image = Draw(image.PixelWidth, image.PixelHeight, Colors.White, context =>
                context.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight)));
            encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        }
        else
        {
            encoder = new PngBitmapEncoder();
        }
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static void Save(BitmapSource image, string path, bool jpeg = false)
    {
        var bytes = Encode(image, jpeg);
        AtomicFiles.WriteNew(path, stream =>
        {
            stream.Write(bytes);
        });
    }

    public static BitmapSource Crop(BitmapSource image, Int32Rect rect)
    {
        ArgumentNullException.ThrowIfNull(image);
        CheckSize(rect.Width, rect.Height);
        // The right and bottom edges are summed as long so that a huge X or Y cannot overflow past
        // the check.
        if (rect.X < 0 || rect.Y < 0 || rect.X + (long)rect.Width > image.PixelWidth ||
            rect.Y + (long)rect.Height > image.PixelHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(rect), L.T("裁剪范围超出图片边界。"));
        }
        var cropped = new CroppedBitmap(image, rect);
        cropped.Freeze();
        return cropped;
    }

    public static BitmapSource Collage(IReadOnlyList<BitmapSource> images, CollageOptions options)
    {
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(options);
        if (images.Count == 0)
        {
            throw new ArgumentException(L.T("请先选择图片。"));
        }
        if (!Enum.IsDefined(options.Layout) || options.Gap < 0 || options.Gap > MaximumEdge ||
            options.Columns <= 0 || options.TargetWidth < 0 || options.TargetWidth > MaximumEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(options), L.T("拼图参数无效。"));
        }
        Color background;
        try { background = (Color)ColorConverter.ConvertFromString(options.Background)!; }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            throw new ArgumentException(L.T("背景颜色无效。"), nameof(options), ex);
        }
        var alignment = options.Alignment.ToLowerInvariant();
        if (alignment is not ("center" or "top" or "bottom" or "left" or "right" or "start" or "end"))
        {
            throw new ArgumentException(L.T("拼图对齐方式无效。"), nameof(options));
        }
        var sizes = images.Select(image =>
        {
            CheckSize(image.PixelWidth, image.PixelHeight);
            // With TargetWidth set, each image is scaled to that width and keeps its aspect ratio:
            // 1600 by 900 at TargetWidth 800 gives 800 by 450. A result that rounds below 1 is
            // raised to height 1.
            var width = options.TargetWidth == 0 ? image.PixelWidth : options.TargetWidth;
            var height = options.TargetWidth == 0 ? image.PixelHeight :
                Math.Max(1L, (long)Math.Round(image.PixelHeight * (double)width / image.PixelWidth));
            // Tested before the cast to int so that a very tall scaled height cannot wrap.
            if (height > MaximumEdge)
            {
                throw new ArgumentOutOfRangeException(nameof(options), L.T("缩放后的图片过大。"));
            }
            CheckSize(width, (int)height);
            return (Width: width, Height: (int)height);
        }).ToArray();
        var maxWidth = sizes.Max(x => x.Width);
        var maxHeight = sizes.Max(x => x.Height);
        // Columns is capped at the image count, and rows rounds up: 5 images in 2 columns give (5
        // - 1) / 2 + 1 = 3 rows.
        var columns = Math.Min(options.Columns, images.Count);
        var rows = (images.Count - 1) / columns + 1;
        // Canvas sizes are computed as long so that sums of many widths or gaps cannot overflow
        // before the limit check. Grid example: 2 columns, widest image 800, gap 16 gives 2 * 800
        // + 16 = 1616.
        var canvasWidth = options.Layout switch
        {
            CollageLayout.Vertical => maxWidth,
            CollageLayout.Horizontal => sizes.Sum(static x => (long)x.Width) + (long)options.Gap * (images.Count - 1),
            _ => (long)columns * maxWidth + (long)(columns - 1) * options.Gap
        };
        var canvasHeight = options.Layout switch
        {
            CollageLayout.Vertical => sizes.Sum(static x => (long)x.Height) + (long)options.Gap * (images.Count - 1),
            CollageLayout.Horizontal => maxHeight,
            _ => (long)rows * maxHeight + (long)(rows - 1) * options.Gap
        };
        if (canvasWidth > MaximumEdge || canvasHeight > MaximumEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(options), L.T("拼图尺寸超限，请减少图片或选择缩放。"));
        }
        CheckSize((int)canvasWidth, (int)canvasHeight);
        return Draw((int)canvasWidth, (int)canvasHeight, background, context =>
        {
            // Left, top and start put the image at the start of its slot, and right, bottom and
            // end put it at the far end. Anything else, which after validation means center,
            // splits the excess, so 300 spare pixels give an offset of 150.
            int Extra(int excess) => alignment is "left" or "top" or "start" ? 0 :
                alignment is "right" or "bottom" or "end" ? excess : excess / 2;
            var offset = 0;
            for (var i = 0; i < images.Count; i++)
            {
                var size = sizes[i];
                int x, y;
                if (options.Layout == CollageLayout.Vertical)
                {
                    x = Extra(maxWidth - size.Width);
                    y = offset;
                    offset += size.Height + options.Gap;
                }
                else if (options.Layout == CollageLayout.Horizontal)
                {
                    x = offset;
                    y = Extra(maxHeight - size.Height);
                    offset += size.Width + options.Gap;
                }
                else
                {
                    // Each grid cell is maxWidth by maxHeight, filled row by row from the left,
                    // and the image is aligned inside its cell on both axes.
                    x = i % columns * (maxWidth + options.Gap) + Extra(maxWidth - size.Width);
                    y = i / columns * (maxHeight + options.Gap) + Extra(maxHeight - size.Height);
                }
                context.DrawImage(images[i], new Rect(x, y, size.Width, size.Height));
            }
        });
    }

    internal static BitmapSource Draw(int width, int height, Color background,
        Action<DrawingContext> render)
    {
        CheckSize(width, height);
        var visual = new DrawingVisual();
        // High-quality scaling takes effect when drawn images are resized, as in collages with a
        // TargetWidth.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, width, height));
            render(context);
        }
        // The visual is rasterized at 96 DPI in premultiplied BGRA, so the output pixel size
        // equals width and height.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Null or blank input becomes "Valdenia". Invalid and control characters become '_', and device
    /// names get a leading '_': "con.txt" gives "_con.txt".
    /// </summary>
    public static string SafeName(string? name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        var clean = new string((name ?? "").Normalize(NormalizationForm.FormC)
            .Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().Trim('.');
        // Long names are cut to 100 characters, and any spaces or dots the cut leaves at the end
        // are removed again.
        if (clean.Length > 100) clean = clean[..100].TrimEnd([' ', '.']);
        if (string.IsNullOrWhiteSpace(clean)) clean = "Valdenia";
        // Only the part before the first dot is tested, so "nul.tar.gz" also gets the prefix. COM
        // and LPT names need exactly one trailing digit from 1 to 9 or a superscript 1 to 3.
        var root = clean.Split('.')[0].TrimEnd(' ');
        if (root.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            root.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            root.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            root.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            root.Length == 4 && (root.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
            root.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && "123456789¹²³".Contains(root[3]))
        {
            clean = "_" + clean;
        }
        return clean;
    }
}
