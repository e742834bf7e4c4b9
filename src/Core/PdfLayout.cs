/*
 * Turns image pixel sizes into pages measured in points. Each placement names its source image, a
 * band of source rows and a box on the page measured from the top-left. Create walks the sources
 * in order and emits, by layout mode, one page sized to the image, A4 slices of a tall image, or a
 * grid of up to four images. Best chooses the grid's orientation and column count.
 */
namespace SnapTray.Core;

public sealed record PdfPage(double Width, double Height, IReadOnlyList<PdfPlacement> Images);

public static class PdfLayout
{
    public const int MaximumPages = 500;
    const double Margin = 24, Gap = 12;
    const double A4Width = 595.28, A4Height = 841.89;

    public static IReadOnlyList<PdfPage> Create(IReadOnlyList<PdfSource> sources, PdfOptions options)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);
        if (sources.Count == 0) throw new ArgumentException(SnapTray.UI.L.T("请先选择图片。"));
        if (!Enum.IsDefined(options.Layout) || !Enum.IsDefined(options.Quality) || !Enum.IsDefined(options.Orientation))
            throw new ArgumentException(SnapTray.UI.L.T("PDF 选项无效。"));
        // At most four images fit a page, so more than 2000 sources can never fit 500 pages;
        // slicing can still add pages, which Add counts as they are made.
        if (sources.Count > MaximumPages * 4)
            throw new ArgumentException(SnapTray.UI.L.T("PDF 超过 500 页，请分批导出。"));
        foreach (var s in sources)
            ImageFiles.CheckSize(s.Width, s.Height);

        var pages = new List<PdfPage>();
        void Add(PdfPage page) { if (pages.Count == MaximumPages) throw new ArgumentException(SnapTray.UI.L.T("PDF 超过 500 页，请分批导出。")); pages.Add(page); }
        for (int i = 0; i < sources.Count;)
        {
            var source = sources[i];
            if (options.Layout == PdfLayoutMode.ImageSize)
            {
                // 0.75 point per pixel is 96 pixels per inch, and the 14400 cap bounds the longer
                // side in points. Example: 4000×3000 keeps 0.75 (3000×2250 pt); 30000×1000 gets
                // 0.48 (14400×480 pt).
                double sizeScale = Math.Min(.75, 14400d / Math.Max(source.Width, source.Height));
                Add(new(source.Width * sizeScale, source.Height * sizeScale, [new(i, 0, source.Height, 0, 0, source.Width * sizeScale, source.Height * sizeScale)]));
                i++;
                continue;
            }

            // When splitting is on, images more than 2.4 times as tall as wide are cut into
            // page-sized bands under Automatic and OnePerPage.
            if (options.SplitLongImages && options.Layout is PdfLayoutMode.Automatic or PdfLayoutMode.OnePerPage && (double)source.Height / source.Width > 2.4)
            {
                bool landscape = options.Orientation == PdfOrientation.Landscape;
                double pw = landscape ? A4Height : A4Width, ph = landscape ? A4Width : A4Height;
                double scale = Math.Min(.75, (pw - 2 * Margin) / source.Width);
                // Slice height in source pixels fills the page inside the margins. Example,
                // portrait A4 with a 1000×5000 image: scale 0.54728, sliceHeight floor(793.89 /
                // 0.54728) = 1450, giving slices of 1450, 1450, 1450 and 650 rows on four pages,
                // each centered at the top margin.
                int sliceHeight = Math.Max(1, (int)Math.Floor((ph - 2 * Margin) / scale));
                for (int y = 0; y < source.Height; y += sliceHeight)
                {
                    int h = Math.Min(sliceHeight, source.Height - y);
                    Add(new(pw, ph, [new(i, y, h, (pw - source.Width * scale) / 2, Margin, source.Width * scale, h * scale)]));
                }
                i++;
                continue;
            }

            // Two and Four take only what remains, so the last page can hold fewer images.
            int count = options.Layout switch { PdfLayoutMode.Two => Math.Min(2, sources.Count - i), PdfLayoutMode.Four => Math.Min(4, sources.Count - i), _ => 1 };
            PdfPage? page = null;
            if (options.Layout == PdfLayoutMode.Automatic)
                // Prefer four and keep a candidate only if every image stays readable; otherwise use two.
                foreach (int candidate in new[] { 4, 2 })
                {
                    if (sources.Count - i >= candidate &&
                        (!options.SplitLongImages || sources.Skip(i).Take(candidate).All(s => (double)s.Height / s.Width <= 2.4)))
                    {
                        var selected = Best(sources, i, candidate, options.Orientation);
                        // Readable means every image keeps a scale of at least 0.45. Example: four
                        // 600×400 images get 0.446 on portrait A4 but 0.6516 in landscape cells of
                        // 390.945×267.64 pt, so they share a page only when orientation is
                        // Automatic.
                        if (selected.Images.Min(p => p.Width / sources[p.ImageIndex].Width) >= .45) { page = selected; count = candidate; break; }
                    }
                }
            // Under Automatic, if neither candidate qualifies, count is still 1.
            Add(page ?? Best(sources, i, count, options.Orientation));
            i += count;
        }
        return pages.AsReadOnly();
    }

    /// <summary>
    /// Tries each allowed orientation and, for two images, one or two columns; three or four images
    /// always use two columns. Score is the smallest scale plus page coverage × 0.000001, so
    /// coverage only breaks near ties, and strict &gt; keeps the earlier portrait or one-column
    /// option on an exact tie.
    /// </summary>
    static PdfPage Best(IReadOnlyList<PdfSource> sources, int start, int count, PdfOrientation orientation)
    {
        PdfPage? result = null; double best = -1;
        foreach (bool landscape in orientation == PdfOrientation.Automatic ? new[] { false, true } : new[] { orientation == PdfOrientation.Landscape })
            foreach (int columns in count == 2 ? new[] { 1, 2 } : new[] { count == 1 ? 1 : 2 })
            {
                double pw = landscape ? A4Height : A4Width, ph = landscape ? A4Width : A4Height;
                int rows = (count + columns - 1) / columns;
                double cellW = (pw - 2 * Margin - (columns - 1) * Gap) / columns, cellH = (ph - 2 * Margin - (rows - 1) * Gap) / rows;
                var placements = new List<PdfPlacement>(); double minimum = double.MaxValue, used = 0;
                for (int n = 0; n < count; n++)
                {
                    var s = sources[start + n];
                    double scale = Math.Min(.75, Math.Min(cellW / s.Width, cellH / s.Height));
                    double iw = s.Width * scale, ih = s.Height * scale;
                    minimum = Math.Min(minimum, scale); used += iw * ih;
                    placements.Add(new(start + n, 0, s.Height, Margin + (n % columns) * (cellW + Gap) + (cellW - iw) / 2, Margin + (n / columns) * (cellH + Gap) + (cellH - ih) / 2, iw, ih));
                }
                double score = minimum + used / (pw * ph) * .000001;
                if (score > best) { best = score; result = new(pw, ph, placements.AsReadOnly()); }
            }
        return result!;
    }
}
