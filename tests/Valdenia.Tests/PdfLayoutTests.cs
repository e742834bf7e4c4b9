/*
 * Checks PDF page layout from image sizes alone, covering automatic packing, slicing tall images
 * across A4 pages, pages sized to each image, pairs per page, and the limits on page count and
 * option values.
 */
using SnapTray.Core;

namespace Valdenia.Tests;

public class PdfLayoutTests
{
    static PdfSource[] Many(int count, int width, int height) => Enumerable.Repeat(new PdfSource(width, height), count).ToArray();

    [Fact]
    public void AutomaticPacksFourReadableImagesOnOnePage()
    {
        var pages = PdfLayout.Create(Many(4, 400, 300), new PdfOptions());
        var page = Assert.Single(pages);
        Assert.Equal([0, 1, 2, 3], page.Images.Select(p => p.ImageIndex));
        // Every placement must lie wholly inside its page.
        Assert.All(page.Images, p => Assert.True(p.X >= 0 && p.Y >= 0 && p.X + p.Width <= page.Width && p.Y + p.Height <= page.Height));
    }

    [Fact]
    public void LongImageIsSlicedIntoA4PagesWithAShorterLastSlice()
    {
        var pages = PdfLayout.Create([new PdfSource(1000, 4000)], PdfOptions.Standard);
        Assert.Equal(3, pages.Count);
        // 595.28 by 841.89 is A4 in PDF points.
        Assert.All(pages, p => Assert.Equal((595.28, 841.89), (p.Width, p.Height)));
        var slices = pages.Select(p => Assert.Single(p.Images)).ToArray();
        Assert.Equal(slices[0].SourceHeight, slices[1].SourceHeight);
        Assert.Equal(4000, slices.Sum(s => s.SourceHeight));
        Assert.True(slices[2].SourceHeight < slices[0].SourceHeight);
        // The second slice starts where the first ends, so the slices cover the image in order
        // with no gap or overlap.
        Assert.Equal(slices[0].SourceHeight, slices[1].SourceY);
    }

    [Fact]
    public void ImageSizePagesFitEachImage()
    {
        var pages = PdfLayout.Create([new PdfSource(800, 600), new PdfSource(40000 / 2, 1000)], new PdfOptions(PdfLayoutMode.ImageSize));
        // An 800 by 600 image gives a 600 by 450 page, three quarters of a point per pixel; an
        // image 20000 pixels wide would be 15000 points, and the page is held at 14400.
        Assert.Equal((600, 450), (pages[0].Width, pages[0].Height));
        Assert.Equal(14400, pages[1].Width, 6);
    }

    [Fact]
    public void PairsAndLastPageTakeWhatRemains()
    {
        var pages = PdfLayout.Create(Many(5, 400, 300), new PdfOptions(PdfLayoutMode.Two, Orientation: PdfOrientation.Portrait));
        // Five images placed two to a page leave one for the last page.
        Assert.Equal([2, 2, 1], pages.Select(p => p.Images.Count));
    }

    [Fact]
    public void RefusesMoreThanFiveHundredPagesAndUndefinedOptions()
    {
        // 501 images one per page would need 501 pages, one over the limit; out-of-range enum
        // values and an empty list are refused too.
        Assert.Throws<ArgumentException>(() => PdfLayout.Create(Many(501, 100, 100), new PdfOptions(PdfLayoutMode.OnePerPage)));
        Assert.Throws<ArgumentException>(() => PdfLayout.Create(Many(1, 100, 100), new PdfOptions((PdfLayoutMode)9)));
        Assert.Throws<ArgumentException>(() => PdfLayout.Create(Many(1, 100, 100), new PdfOptions(Quality: (PdfQuality)3)));
        Assert.Throws<ArgumentException>(() => PdfLayout.Create([], new PdfOptions()));
    }
}
