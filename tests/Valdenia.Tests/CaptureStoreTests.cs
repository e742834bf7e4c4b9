/*
 * Exercises the capture store against folders built by StoreFolder. Most tests reopen a fresh
 * store over the same root to check that each change reached the manifest on disk. The tests cover
 * renaming, soft delete and restore, reordering, purging, numbered copy snapshots, refusing to
 * write after another store committed, and refusing a damaged or missing manifest.
 */
using SnapTray.Core;

namespace Valdenia.Tests;

public class CaptureStoreTests
{
    [Fact]
    public void RenameDeleteAndRestoreAreKeptAcrossReopening()
    {
        using var folder = new StoreFolder("a", "b");
        var store = new CaptureStore(folder.Root);
        var first = store.Items[0];
        // The title is padded to show that Rename trims it before storing.
        store.Rename(first, "  renamed  ");
        Assert.Equal("renamed", first.Title);
        store.SoftDelete([first]);
        // A second store opened over the same root already sees the deletion time, so SoftDelete
        // has written the manifest before returning.
        Assert.NotNull(new CaptureStore(folder.Root).Items[0].DeletedUtc);
        store.Restore([first]);
        var reopened = new CaptureStore(folder.Root).Items[0];
        // Revision starts at 0 in the hand-made manifest, and rename, delete and restore each add
        // one, giving 3.
        Assert.Equal(("renamed", null, 3), (reopened.Title, reopened.DeletedUtc, reopened.Revision));
        // A copy from before the rename is stale.
        Assert.Throws<InvalidOperationException>(() => store.Rename(new CaptureItem { Id = first.Id, Revision = 0 }, "x"));
    }

    [Fact]
    public void ReorderNeedsEveryActiveIdOnceAndKeepsDeletedLast()
    {
        using var folder = new StoreFolder("a", "b", "c");
        var store = new CaptureStore(folder.Root);
        store.SoftDelete([store.Items[0]]);
        var (b, c) = (folder.Ids[1], folder.Ids[2]);
        // With a deleted, c alone leaves out b, c twice repeats an id, and c, b, a names a deleted
        // item, so each is refused; the accepted order c, b comes back with a still last.
        Assert.Throws<ArgumentException>(() => store.Reorder([c]));
        Assert.Throws<ArgumentException>(() => store.Reorder([c, c]));
        Assert.Throws<ArgumentException>(() => store.Reorder([c, b, folder.Ids[0]]));
        store.Reorder([c, b]);
        Assert.Equal([c, b, folder.Ids[0]], new CaptureStore(folder.Root).Items.Select(i => i.Id));
    }

    [Fact]
    public void PurgeRemovesOnlyDeletedItemsAndTheirFiles()
    {
        using var folder = new StoreFolder("a", "b");
        var store = new CaptureStore(folder.Root);
        store.SoftDelete([store.Items[0]]);
        store.PurgeDeleted();
        Assert.Equal([folder.Ids[1]], store.Items.Select(i => i.Id));
        var left = Directory.GetFiles(Path.Combine(folder.Root, "images"));
        Assert.Single(left);
        Assert.StartsWith(folder.Ids[1], Path.GetFileName(left[0]));
    }

    [Fact]
    public void CopySnapshotNumbersFilesInSelectionOrder()
    {
        using var folder = new StoreFolder("first", "sec/ond");
        var store = new CaptureStore(folder.Root);
        // Items are passed in reverse, so numbering follows the argument order rather than the
        // store order; the slash in the second title becomes an underscore.
        var paths = store.CreateCopySnapshot([store.Items[1], store.Items[0]]);
        Assert.Equal(["001_sec_ond.png", "002_first.png"], paths.Select(Path.GetFileName));
        // StoreFolder writes each image's index as its first byte, so a first byte of 1 shows the
        // copy came from the second item's file.
        Assert.Equal([1, 1, 2, 3], File.ReadAllBytes(paths[0]));
        Assert.Throws<ArgumentException>(() => store.CreateCopySnapshot([store.Items[0], store.Items[0]]));
        store.SoftDelete([store.Items[0]]);
        Assert.Throws<InvalidOperationException>(() => store.CreateCopySnapshot(store.Items.Take(1)));
    }

    [Fact]
    public void ACommitFromAnotherStoreMakesThisOneRefuseToWrite()
    {
        using var folder = new StoreFolder("a");
        var mine = new CaptureStore(folder.Root);
        var other = new CaptureStore(folder.Root);
        // After the other store's commit, the first store is expected to refuse its write, and the
        // other title stays on disk.
        other.Rename(other.Items[0], "other");
        Assert.Throws<InvalidOperationException>(() => mine.Rename(mine.Items[0], "mine"));
        Assert.Equal("other", new CaptureStore(folder.Root).Items[0].Title);
    }

    [Fact]
    public void DamagedOrMissingManifestIsRefusedAndLeftAlone()
    {
        using var folder = new StoreFolder("a");
        File.WriteAllText(folder.Manifest, "{ not json");
        Assert.Throws<InvalidDataException>(() => new CaptureStore(folder.Root));
        Assert.Equal("{ not json", File.ReadAllText(folder.Manifest));
        File.Delete(folder.Manifest);
        Assert.Throws<InvalidDataException>(() => new CaptureStore(folder.Root));
        Assert.False(File.Exists(folder.Manifest));
    }
}
