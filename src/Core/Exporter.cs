/*
 * Exports a validated selection of captures in three forms: one image file per capture into a
 * folder, a single ZIP of PNGs, or a PDF. Each form first checks the selection, then loads every
 * capture through the store and writes through AtomicFiles, so targets are only ever created as
 * new files. Per-image export reports a partial failure through BatchExportException, which
 * carries the paths already written and the failing item's id.
 */
using System.IO;
using System.IO.Compression;
using SnapTray.UI;

namespace SnapTray.Core;

/// <summary>
/// The message ends with the number of files that were written before the failure.
/// </summary>
public sealed class BatchExportException(string[] completedPaths, string failedItemId, Exception inner): IOException(
    L.T("部分图片导出失败。已完成的文件已保留，原截图未改变。") + " " +
    completedPaths.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
    inner)
{
    public string[] CompletedPaths { get; } = completedPaths;
    public string FailedItemId { get; } = failedItemId;
}

public static class Exporter
{
    public static string[] Images(CaptureStore store, IReadOnlyList<CaptureItem> items, string directory, bool jpeg = false,
        string prefix = "Valdenia")
    {
        ValidateSelection(items);
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        var paths = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            try
            {
                var data = ImageFiles.Encode(store.Load(item, false), jpeg);
                // Names look like "prefix_001_title". WriteUnique appends " (1)" and so on when
                // that name is taken.
                var stem = ImageFiles.SafeName(prefix) + "_" + Number(i) + "_" + ImageFiles.SafeName(item.Title);
                paths.Add(AtomicFiles.WriteUnique(directory, stem, jpeg ? ".jpg" : ".png", data));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                // Existing files were atomically installed and stay completed. Never retry from the
                // beginning here because an enumeration race could overwrite an unrelated file.
                throw new BatchExportException(paths.ToArray(), item.Id, ex);
            }
        }
        return paths.ToArray();
    }

    public static void Zip(CaptureStore store, IReadOnlyList<CaptureItem> items, string path)
    {
        ValidateSelection(items);
        AtomicFiles.WriteNew(path, stream =>
        {
            // leaveOpen is true so that disposing the archive, which writes the ZIP directory,
            // leaves the stream open for WriteNew to flush and close.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, System.Text.Encoding.UTF8);
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var data = ImageFiles.Png(store.Load(item, false));
                // The numbered prefix keeps entry names distinct even when titles match. PNG data
                // is stored without further compression.
                var entry = archive.CreateEntry(Number(i) + "_" + ImageFiles.SafeName(item.Title) + ".png",
                    CompressionLevel.NoCompression);
                using var entryStream = entry.Open();
                entryStream.Write(data);
            }
        });
    }

    public static void Pdf(CaptureStore store, IReadOnlyList<CaptureItem> items, string path,
        PdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        ValidateSelection(items);
        // Checked before WriteNew so that a request already cancelled creates no file.
        cancellationToken.ThrowIfCancellationRequested();
        AtomicFiles.WriteNew(path, stream => PdfDocument.Write(stream, store, items,
            options ?? new PdfOptions(PdfLayoutMode.Automatic, PdfQuality.Lossless, PdfOrientation.Automatic, false),
            cancellationToken));
    }

    /// <summary>
    /// Index 0 gives "001". D3 only sets a minimum width, so index 999 gives "1000".
    /// </summary>
    private static string Number(int index) => (index + 1).ToString("D3",
        System.Globalization.CultureInfo.InvariantCulture);

    private static void ValidateSelection(IReadOnlyList<CaptureItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            throw new ArgumentException(L.T("请先选择图片。"));
        }
        // Ids are compared ordinally, so ids that differ only in case count as different items.
        if (items.Select(static x => x.Id).Distinct(StringComparer.Ordinal).Count() != items.Count)
        {
            throw new ArgumentException(L.T("截图选择中有重复项。"));
        }
        if (items.Any(static x => x.DeletedUtc is not null))
        {
            throw new InvalidOperationException(L.T("请先恢复已删除的截图。"));
        }
    }
}
