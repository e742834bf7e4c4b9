/*
 * Checks that zip and PDF export reject an empty, duplicated or deleted selection before anything
 * reaches the target folder, and that the atomic file helpers pick numbered names instead of
 * overwriting.
 */
using SnapTray.Core;

namespace Valdenia.Tests;

public class ExportTests
{
    [Fact]
    public void ZipAndPdfRefuseABadSelectionBeforeWriting()
    {
        using var folder = new StoreFolder("a", "b");
        var store = new CaptureStore(folder.Root);
        var target = Path.Combine(folder.Root, "out.zip");
        var item = store.Items[0];
        Assert.Throws<ArgumentException>(() => Exporter.Zip(store, [], target));
        Assert.Throws<ArgumentException>(() => Exporter.Pdf(store, [item, item], target));
        store.SoftDelete([item]);
        Assert.Throws<InvalidOperationException>(() => Exporter.Zip(store, [item], target));
        // After a refusal, neither the output file nor a temporary file with the store's prefix
        // may remain.
        Assert.Empty(Directory.GetFiles(folder.Root, "out*"));
        Assert.Empty(Directory.GetFiles(folder.Root, ".snaptray-*"));
    }

    [Fact]
    public void AtomicFilesNeverOverwriteAndNumberTakenNames()
    {
        using var folder = new StoreFolder();
        var first = AtomicFiles.WriteUnique(folder.Root, "shot", ".png", [1]);
        var second = AtomicFiles.WriteUnique(folder.Root, "shot", ".png", [2]);
        // The second write finds shot.png taken and gets the first free numbered name.
        Assert.Equal("shot (1).png", Path.GetFileName(second));
        Assert.Throws<IOException>(() => AtomicFiles.WriteNew(first, s => s.Write([9])));
        Assert.Equal([1], File.ReadAllBytes(first));
    }
}
