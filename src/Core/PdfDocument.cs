/*
 * Writes the chosen captures as a PDF 1.4 file in one forward pass. PdfLayout supplies the pages,
 * each bitmap is loaded from the store and embedded once as an image object, and each page then
 * draws its placements through a clip and a transform. Object numbers are fixed in advance:
 * catalog 1, page tree 2, image objects from 3, then page and content pairs. This is why the page
 * tree can list its kids before they are written. All output goes through LimitedStream, which
 * checks cancellation and the size cap on every write.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SnapTray.UI;

namespace SnapTray.Core;

internal static class PdfDocument
{
    /// <summary>
    /// 262,144,000 is 250 × 1024 × 1024; LimitedStream refuses any write that would take the output
    /// past it.
    /// </summary>
    internal const long MaximumBytes = 262_144_000;

    /// <summary>
    /// Throws on cancellation, when the cap is reached, or when a loaded bitmap no longer matches
    /// its item's recorded size; bytes already written stay in destination.
    /// </summary>
    internal static void Write(Stream destination, CaptureStore store,
        IReadOnlyList<CaptureItem> items, PdfOptions options, CancellationToken token)
    {
        var sources = items.Select(i => new PdfSource(i.Width, i.Height)).ToArray();
        var pages = PdfLayout.Create(sources, options);
        static string F(double value) =>
            value.ToString("0.######", CultureInfo.InvariantCulture);

        using var stream = new LimitedStream(destination, token);
        // offsets[id] holds the byte position of object id, so slot 0 only keeps the indexes
        // aligned.
        var offsets = new List<long> { 0 }; // xref object 0
        // A lossless image takes four objects (RGB stream, its length, alpha mask, its length) and
        // a JPEG takes two. With two lossless items, images start at 3 and 7, masks at 5 and 9,
        // and firstPage is 3 + 2 × 4 = 11.
        int stride = options.Quality == PdfQuality.Lossless ? 4 : 2;
        int firstPage = 3 + items.Count * stride;
        void Raw(string text) => stream.Write(Encoding.ASCII.GetBytes(text));
        // Objects must start in exactly ascending id order so that offsets stays indexed by id;
        // any skipped or repeated id throws.
        void Begin(int id)
        {
            if (offsets.Count != id)
                throw new InvalidOperationException("PDF object order");
            offsets.Add(stream.Position);
            Raw(Invariant(id) + " 0 obj\n");
        }
        void Object(int id, string content) { Begin(id); Raw(content + "\nendobj\n"); }
        // The stream length is known only after encode returns, so /Length refers to the next
        // object, which is written straight after with the measured byte count; each stream
        // therefore uses two ids.
        void Stream(int id, string dictionary, Action<Stream> encode)
        {
            Begin(id);
            Raw("<< /Type /XObject /Subtype /Image " + dictionary + " /Length " + Invariant(id + 1) + " 0 R >>\nstream\n");
            var start = stream.Position;
            encode(stream);
            var length = stream.Position - start;
            Raw("\nendstream\nendobj\n");
            Object(id + 1, length.ToString(CultureInfo.InvariantCulture));
        }
        // Page i is object firstPage + 2i, and its content stream is the following id.
        string Page(int i) => Invariant(firstPage + i * 2) + " 0 R";
        // Pairs the name /ImN with a reference to image N's first object, using the same stride as
        // the image loop.
        string Image(PdfPlacement p) => "/Im" + Invariant(p.ImageIndex) + " " + Invariant(3 + p.ImageIndex * stride) + " 0 R";

        Raw("%PDF-1.4\n% Valdenia image document\n");
        Object(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Object(2, "<< /Type /Pages /Count " + Invariant(pages.Count) + " /Kids [" +
            string.Join(" ", Enumerable.Range(0, pages.Count).Select(Page)) + "] >>");
        for (int index = 0; index < items.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            // The layout was computed from the recorded sizes, so a bitmap of another size would
            // not fit its placements and export stops.
            var bitmap = store.Load(items[index]);
            if (bitmap.PixelWidth != items[index].Width || bitmap.PixelHeight != items[index].Height)
                throw new InvalidDataException(L.T("图片已变化，请重新打开 PDF 预览。"));
            int id = 3 + index * stride;
            if (options.Quality == PdfQuality.Lossless)
            {
                // The converted bitmap is read twice: once for the colour stream and once for the
                // alpha channel that becomes the /SMask at id + 2.
                var pixels = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                pixels.Freeze();
                var shared = "/Width " + Invariant(pixels.PixelWidth) + " /Height " + Invariant(pixels.PixelHeight) +
                    " /BitsPerComponent 8";
                Stream(id, shared + " /ColorSpace /DeviceRGB /Filter /FlateDecode /SMask " + Invariant(id + 2) + " 0 R",
                    output => EncodeRows(output, pixels, false, token));
                Stream(id + 2, shared + " /ColorSpace /DeviceGray /Filter /FlateDecode",
                    output => EncodeRows(output, pixels, true, token));
            }
            else
            {
                double dpi = options.Quality == PdfQuality.High ? 200 : 120;
                // Target pixel width is this image's widest placement in points converted at dpi.
                // Example: a 547.28 pt placement at 120 dpi needs about 912 px, so a 2000 px
                // capture is scaled by 0.456; a scale capped at 1 never enlarges.
                double max = pages.SelectMany(p => p.Images).Where(p => p.ImageIndex == index)
                    .Max(p => p.Width) * dpi / 72;
                double scale = Math.Min(1, max / bitmap.PixelWidth);
                int w = Math.Max(1, (int)Math.Round(bitmap.PixelWidth * scale));
                int h = Math.Max(1, (int)Math.Round(bitmap.PixelHeight * scale));
                // Drawing onto white replaces transparency, which JPEG cannot store.
                var sized = ImageFiles.Draw(w, h, Colors.White, drawing =>
                    drawing.DrawImage(bitmap, new Rect(0, 0, w, h)));
                var encoder = new JpegBitmapEncoder { QualityLevel = options.Quality == PdfQuality.High ? 90 : 75 };
                encoder.Frames.Add(BitmapFrame.Create(sized));
                using var encoded = new MemoryStream();
                encoder.Save(encoded);
                encoded.Position = 0;
                Stream(id, "/Width " + Invariant(w) + " /Height " + Invariant(h) +
                    " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", output => encoded.CopyTo(output));
            }
        }
        for (int i = 0; i < pages.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var page = pages[i];
            int id = firstPage + i * 2;
            var resources = string.Join(" ", page.Images.Select(Image));
            Object(id, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " +
                F(page.Width) + " " + F(page.Height) + "] /Resources << /XObject << " + resources +
                " >> >> /Contents " + Invariant(id + 1) + " 0 R >>");
            var content = new StringBuilder();
            foreach (var placement in page.Images)
            {
                // Layout measures Y from the top and PDF from the bottom, so the placement's lower
                // edge is flipped.
                double y = page.Height - placement.Y - placement.Height;
                double ratio = placement.Height / placement.SourceHeight;
                // The whole image is mapped into a box fullHeight tall and shifted so only the
                // SourceY band lies inside the clip. Example: 3000 px image, slice from row 1000
                // for 1000 rows drawn 500 pt tall: ratio 0.5, fullHeight 1500, originY = y − 500,
                // so rows 1000–2000 land between y and y + 500.
                double fullHeight = items[placement.ImageIndex].Height * ratio;
                double originY = y - (items[placement.ImageIndex].Height -
                    placement.SourceY - placement.SourceHeight) * ratio;
                // q and Q isolate each image's clip (re W n) and cm transform; Do paints the image
                // into the unit square that cm scales.
                content.Append("q\n")
                    .Append(F(placement.X)).Append(' ').Append(F(y)).Append(' ')
                    .Append(F(placement.Width)).Append(' ').Append(F(placement.Height)).Append(" re W n\n")
                    .Append(F(placement.Width)).Append(" 0 0 ").Append(F(fullHeight)).Append(' ')
                    .Append(F(placement.X)).Append(' ').Append(F(originY))
                    .Append(" cm\n/Im").Append(Invariant(placement.ImageIndex)).Append(" Do\nQ\n");
            }
            var text = content.ToString();
            // The ASCII byte count equals the character count because every number is formatted
            // with the invariant culture.
            Object(id + 1, "<< /Length " + Invariant(Encoding.ASCII.GetByteCount(text)) + " >>\nstream\n" +
                text + "endstream");
        }
        // Each xref entry is exactly 20 bytes, listed in id order, so entry n points to object n.
        long xref = stream.Position;
        Raw("xref\n0 " + Invariant(offsets.Count) + "\n0000000000 65535 f \n");
        foreach (long offset in offsets.Skip(1))
            Raw(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Raw("trailer\n<< /Size " + Invariant(offsets.Count) + " /Root 1 0 R >>\nstartxref\n" +
            xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    /// <summary>
    /// Writes raw rows without predictors into one zlib stream, as /FlateDecode reads it. Bgra32
    /// bytes are reordered to R, G, B, or only A is kept for the gray mask. Only one pixel row is
    /// held at a time. Disposing the ZLibStream at method end flushes the last block before the
    /// caller measures the length, and leaveOpen keeps the output usable for endstream.
    /// </summary>
    private static void EncodeRows(Stream output, BitmapSource source, bool alpha, CancellationToken token)
    {
        using var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true);
        var pixels = new byte[source.PixelWidth * 4];
        var row = new byte[source.PixelWidth * (alpha ? 1 : 3)];
        for (int y = 0; y < source.PixelHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            source.CopyPixels(new Int32Rect(0, y, source.PixelWidth, 1), pixels, pixels.Length, 0);
            for (int x = 0; x < source.PixelWidth; x++)
            {
                if (alpha) row[x] = pixels[x * 4 + 3];
                else
                {
                    row[x * 3] = pixels[x * 4 + 2];
                    row[x * 3 + 1] = pixels[x * 4 + 1];
                    row[x * 3 + 2] = pixels[x * 4];
                }
            }
            zlib.Write(row);
        }
    }
    internal static string Invariant(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A write-only, forward-only wrapper. Position reads the destination's position for object
    /// offsets, and the cap is checked before any byte of a write reaches the destination.
    /// </summary>
    private sealed class LimitedStream(Stream inner, CancellationToken token) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        /// <summary>
        /// Routes array writes through the span overload so both paths get the same checks.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            token.ThrowIfCancellationRequested();
            if (inner.Position + buffer.Length > MaximumBytes)
                throw new IOException(L.T("PDF 超过 250 MB，请分批导出。"));
            inner.Write(buffer);
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
