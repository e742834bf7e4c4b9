/*
 * Keeps a folder of screenshot PNGs indexed by a JSON manifest, and changes it by writing a whole
 * new manifest. Each mutating public method takes the in-process lock and then a named mutex
 * derived from the root path. It then checks through EnsureCurrent that the manifest on disk still
 * carries the Generation held in memory, edits a deep copy from CopyState, and publishes that copy
 * through Commit. Image edits go to fresh GUID-named paths. Callers pass CaptureItem objects back,
 * and Find rejects any whose Revision differs from the stored one, so a stale copy fails instead
 * of overwriting a newer change.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SnapTray.Core;

/// <summary>
/// One capture's metadata, stored inside a manifest entry; properties marked JsonRequired must be
/// present when a manifest is read back.
/// </summary>
public sealed class CaptureItem
{
    [JsonRequired]
    public string Id { get; set; } = "";
    [JsonRequired]
    public string Title { get; set; } = "";
    [JsonRequired]
    public DateTime CreatedUtc { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RecognizedText { get; set; }
    /// <summary>
    /// Non-null marks the capture as soft-deleted: Find rejects it for active-only operations,
    /// Reorder keeps it after the active ones, and PurgeDeleted removes it.
    /// </summary>
    public DateTime? DeletedUtc { get; set; }
    [JsonRequired]
    public int Width { get; set; }
    [JsonRequired]
    public int Height { get; set; }
    /// <summary>
    /// Starts at 0 in Add and rises by one on each change to the item; Find compares it with the
    /// caller's copy as a concurrency check.
    /// </summary>
    [JsonRequired]
    public int Revision { get; set; }
}

public sealed class CaptureStore
{
    /// <summary>
    /// Shared by reads and writes, so property names are camelCase in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// 64 MiB (67,108,864 bytes), enforced both when committing and when reading a manifest.
    /// </summary>
    private const long MaximumManifestBytes = 64L * 1024 * 1024;
    private readonly string mutexName;
    /// <summary>
    /// Serializes this process's threads around state; the named mutex covers other processes.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Last manifest read or committed; Commit replaces it as a whole only after the file swap
    /// succeeds.
    /// </summary>
    private StoreManifest state = new();

    /// <summary>
    /// Generation gets a new GUID on every commit, which is how EnsureCurrent notices a commit made
    /// by another process.
    /// </summary>
    private sealed class StoreManifest
    {
        [JsonRequired]
        public int Version { get; set; } = 1;
        [JsonRequired]
        public string Generation { get; set; } = Guid.NewGuid().ToString("N");
        [JsonRequired]
        public List<StoreEntry> Entries { get; set; } = [];
    }

    /// <summary>
    /// Paths are relative with forward slashes, such as images/&lt;id&gt;-&lt;guid&gt;.png;
    /// OriginalImage stays null until the first Update.
    /// </summary>
    private sealed class StoreEntry
    {
        [JsonRequired]
        public CaptureItem Item { get; set; } = new();
        [JsonRequired]
        public string CurrentImage { get; set; } = "";
        public string? OriginalImage { get; set; }
    }

    /// <summary>
    /// Waits up to 10 seconds for the mutex and throws IOException on timeout.
    /// AbandonedMutexException still grants ownership, so it counts as acquired. Any other failure
    /// disposes the handle before rethrowing. Dispose releases the mutex, which must happen on the
    /// acquiring thread; the synchronous using blocks keep it there.
    /// </summary>
    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex mutex;
        internal MutexLease(string name)
        {
            mutex = new(false, name);
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException(UI.L.T("截图数据正在使用，请稍后重试。")); }
            catch (AbandonedMutexException) { }
            catch { mutex.Dispose(); throw; }
        }
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }

    public string Root { get; }
    private string ManifestPath => Path.Combine(Root, "manifest.json");
    /// <summary>
    /// File.Replace in Commit moves the previous manifest here.
    /// </summary>
    private string BackupPath => Path.Combine(Root, "manifest.backup.json");
    /// <summary>
    /// Returns clones, deleted items included, so callers cannot change state through them.
    /// </summary>
    public IReadOnlyList<CaptureItem> Items { get { lock (gate) return state.Entries.Select(x => Clone(x.Item)).ToArray(); } }

    public CaptureStore(string root)
    {
        Root = Path.GetFullPath(root);
        // Hashing the upper-cased full path gives one mutex per store, even when the same folder
        // is spelled with different letter case.
        mutexName = @"Local\SnapTrayStore-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Root.ToUpperInvariant())));
        using var _ = Enter();
        Directory.CreateDirectory(Root); EnsurePlainDirectory(Root);
        foreach (var directory in new[] { "images", "originals", "thumbnails", "copy-cache" })
        {
            var path = Path.Combine(Root, directory);
            Directory.CreateDirectory(path);
            EnsurePlainDirectory(path);
        }
        if (File.Exists(ManifestPath)) { state = ReadManifest(ManifestPath); return; }
        // With no manifest but a backup or image files present, opening fails rather than writing
        // an empty manifest that would drop them.
        if (File.Exists(BackupPath) || Directory.EnumerateFiles(Path.Combine(Root, "images")).Any() || Directory.EnumerateFiles(Path.Combine(Root, "originals")).Any())
            throw new InvalidDataException(UI.L.T("截图列表文件缺失。图片和备份已保留，请恢复列表后再打开。"));
        // Only a brand-new store reaches here and gets an empty manifest.
        AtomicFiles.WriteNew(ManifestPath, stream => JsonSerializer.Serialize(stream, state, Json));
    }

    public CaptureItem Add(BitmapSource image, string title)
    {
        lock (gate)
        {
            // The size check runs before any file is written.
            using var _ = Enter(); EnsureCurrent(); ImageFiles.CheckSize(image.PixelWidth, image.PixelHeight);
            var item = new CaptureItem { Id = Guid.NewGuid().ToString("N"), Title = CleanTitle(title), CreatedUtc = DateTime.UtcNow, Width = image.PixelWidth, Height = image.PixelHeight };
            var relative = NewImagePath("images", item.Id);
            // The image is written before the commit, so a committed entry always names a file
            // that was already saved.
            ImageFiles.Save(image, ResolvePath(relative), false); CacheThumbnail(relative, image);
            var next = CopyState(); next.Entries.Add(new() { Item = item, CurrentImage = relative }); Commit(next);
            return Clone(item);
        }
    }

    /// <summary>
    /// Reads the in-memory state without the mutex or EnsureCurrent. Deleted items load too. With
    /// original set, falls back to the current image when the item was never edited.
    /// </summary>
    public BitmapSource Load(CaptureItem item, bool original = false)
    {
        lock (gate)
        {
            var entry = Find(state, item, false);
            return ImageFiles.Load(ResolvePath(original && entry.OriginalImage != null ? entry.OriginalImage : entry.CurrentImage));
        }
    }

    /// <summary>
    /// A cached thumbnail is used only if it loads and fits 320×240. Otherwise the full image is
    /// loaded and a new thumbnail is drawn and returned.
    /// </summary>
    public BitmapSource Thumbnail(CaptureItem item)
    {
        lock (gate)
        {
            var entry = Find(state, item, false);
            var path = ThumbnailPath(entry.CurrentImage);
            if (File.Exists(path))
            {
                try { var thumb = ImageFiles.Load(path); if (thumb.PixelWidth <= 320 && thumb.PixelHeight <= 240) return thumb; }
                catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException) { }
            }
            return CacheThumbnail(entry.CurrentImage, ImageFiles.Load(ResolvePath(entry.CurrentImage)));
        }
    }

    /// <summary>
    /// Thumbnails take the image's file name, so each image version has its own thumbnail file.
    /// </summary>
    private string ThumbnailPath(string imagePath) => Path.Combine(Root, "thumbnails", Path.GetFileName(imagePath));

    private BitmapSource CacheThumbnail(string imagePath, BitmapSource image)
    {
        // Scale never exceeds 1, so small images keep their size. For example, 1920×1080 gives
        // min(0.1667, 0.2222) = 0.1667, which yields 320×180. Math.Max keeps very thin images at
        // least 1 pixel: 5000×1 scales the height to 0.064, which would round to 0 without it.
        var scale = Math.Min(1.0, Math.Min(320.0 / image.PixelWidth, 240.0 / image.PixelHeight));
        var width = Math.Max(1, (int)Math.Round(image.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(image.PixelHeight * scale));
        var thumb = ImageFiles.Draw(width, height, System.Windows.Media.Colors.Transparent, context => context.DrawImage(image, new Rect(0, 0, width, height)));
        try
        {
            var path = ThumbnailPath(imagePath);
            EnsurePlainDirectory(Path.GetDirectoryName(path)!);
            // An existing thumbnail file is left as it is; only a missing one is written.
            if (!File.Exists(path)) ImageFiles.Save(thumb, path, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* A failed cache never changes or hides the user's source image. */ }
        return thumb;
    }

    /// <summary>
    /// The first Find rejects stale or deleted items before any file is written.
    /// </summary>
    public void Update(CaptureItem item, BitmapSource image)
    {
        lock (gate)
        {
            using var _ = Enter(); EnsureCurrent(); var current = Find(state, item, true);
            ImageFiles.CheckSize(image.PixelWidth, image.PixelHeight);
            var next = CopyState(); var entry = Find(next, item, true);
            // The original is copied only on the first edit, so originals keeps the image as first
            // captured, not the previous edit.
            if (entry.OriginalImage == null) { entry.OriginalImage = NewImagePath("originals", item.Id); CopyPayload(current.CurrentImage, entry.OriginalImage); }
            entry.CurrentImage = NewImagePath("images", item.Id); ImageFiles.Save(image, ResolvePath(entry.CurrentImage), false); CacheThumbnail(entry.CurrentImage, image);
            // Recognized text belonged to the old pixels, so it is cleared. checked makes a
            // Revision overflow throw instead of wrapping to a value that could match an old copy.
            entry.Item.RecognizedText = null; entry.Item.Width = image.PixelWidth; entry.Item.Height = image.PixelHeight; entry.Item.Revision = checked(entry.Item.Revision + 1);
            // The caller's object is updated only after the commit succeeds, so its Revision
            // matches for the next call.
            Commit(next); CopyInto(entry.Item, item);
        }
    }

    public void SaveRecognizedText(CaptureItem item, string text)
    {
        lock (gate)
        {
            using var _ = Enter(); EnsureCurrent();
            var next = CopyState(); var entry = Find(next, item, true);
            // Identical text returns without a commit or a revision bump.
            if (entry.Item.RecognizedText == text) return;
            entry.Item.RecognizedText = text; entry.Item.Revision = checked(entry.Item.Revision + 1);
            Commit(next); CopyInto(entry.Item, item);
        }
    }

    public void Rename(CaptureItem item, string title)
    {
        lock (gate)
        {
            using var _ = Enter(); EnsureCurrent();
            var next = CopyState(); var entry = Find(next, item, true);
            // Every rename bumps Revision, even when the cleaned title is unchanged.
            entry.Item.Title = CleanTitle(title); entry.Item.Revision = checked(entry.Item.Revision + 1);
            Commit(next); CopyInto(entry.Item, item);
        }
    }

    public void SoftDelete(IEnumerable<CaptureItem> items) => SetDeleted(items, true);
    public void Restore(IEnumerable<CaptureItem> items) => SetDeleted(items, false);

    /// <summary>
    /// The items are materialized before locking; an empty selection returns without taking the
    /// mutex.
    /// </summary>
    private void SetDeleted(IEnumerable<CaptureItem> items, bool deleted)
    {
        var selected = items.ToArray(); if (selected.Length == 0) return;
        lock (gate)
        {
            // A duplicate would otherwise reach Find a second time after the first copy's Revision
            // was bumped in next, and fail there with a misleading message.
            using var _ = Enter(); EnsureCurrent(); RequireDistinct(selected);
            var next = CopyState(); var changed = new List<(CaptureItem Request, CaptureItem Updated)>();
            foreach (var requested in selected)
            {
                // active is false because restoring must find deleted items.
                var entry = Find(next, requested, false);
                if (entry.Item.DeletedUtc.HasValue != deleted)
                {
                    entry.Item.DeletedUtc = deleted ? DateTime.UtcNow : null;
                    entry.Item.Revision = checked(entry.Item.Revision + 1);
                    changed.Add((requested, entry.Item));
                }
            }
            // Items already in the requested state cause no commit, so Generation stays the same.
            if (changed.Count == 0) return;
            Commit(next);
            foreach (var pair in changed) CopyInto(pair.Updated, pair.Request);
        }
    }

    /// <summary>
    /// The ids must be exactly the set of non-deleted items. Deleted entries follow in their
    /// existing order: active A, B, C with deleted D and ids [C, A, B] give C, A, B, D. No item's
    /// Revision changes, but the commit still sets a new Generation.
    /// </summary>
    public void Reorder(IReadOnlyList<string> activeIds)
    {
        lock (gate)
        {
            using var _ = Enter(); EnsureCurrent();
            var active = state.Entries.Where(x => !x.Item.DeletedUtc.HasValue).ToDictionary(x => x.Item.Id, StringComparer.Ordinal);
            if (activeIds.Count != active.Count || activeIds.Distinct(StringComparer.Ordinal).Count() != activeIds.Count || activeIds.Any(id => !active.ContainsKey(id)))
                throw new ArgumentException(UI.L.T("排序列表必须恰好包含所有未删除的截图。"));
            var next = CopyState(); var map = next.Entries.ToDictionary(x => x.Item.Id, StringComparer.Ordinal);
            next.Entries = activeIds.Select(id => map[id]).Concat(next.Entries.Where(x => x.Item.DeletedUtc.HasValue)).ToList();
            Commit(next);
        }
    }

    /// <summary>
    /// Copies the current images into a new folder under copy-cache and returns their full paths in
    /// selection order. The manifest is not changed.
    /// </summary>
    public string[] CreateCopySnapshot(IEnumerable<CaptureItem> items)
    {
        var selected = items.ToArray();
        if (selected.Length == 0) throw new ArgumentException(UI.L.T("请先选择图片。"));
        lock (gate)
        {
            using var _ = Enter(); EnsureCurrent(); RequireDistinct(selected);
            var entries = selected.Select(item => Find(state, item, true)).ToArray();
            var cache = Path.Combine(Root, "copy-cache"); EnsurePlainDirectory(cache);
            // Files are first written into a hidden .pending- folder, which is then renamed, so
            // the final folder appears only when complete.
            var id = Guid.NewGuid().ToString("N"); var pending = Path.Combine(cache, ".pending-" + id); var destination = Path.Combine(cache, id);
            Directory.CreateDirectory(pending);
            try
            {
                var names = new List<string>();
                for (var i = 0; i < entries.Length; i++)
                {
                    // The three-digit index keeps the order and keeps names distinct when titles
                    // repeat, e.g. 001_Title.png and 002_Title.png.
                    var name = (i + 1).ToString("D3", System.Globalization.CultureInfo.InvariantCulture) + "_" + ImageFiles.SafeName(entries[i].Item.Title) + ".png";
                    using var source = new FileStream(ResolvePath(entries[i].CurrentImage), FileMode.Open, FileAccess.Read, FileShare.Read);
                    AtomicFiles.WriteNew(Path.Combine(pending, name), output => source.CopyTo(output));
                    names.Add(name);
                }
                Directory.Move(pending, destination);
                return names.Select(name => Path.Combine(destination, name)).ToArray();
            }
            finally { if (Directory.Exists(pending)) DeleteOwnedTree(pending); }
        }
    }

    public void PurgeDeleted()
    {
        lock (gate)
        {
            // Deleted entries leave the manifest first; their files are deleted only after that
            // commit.
            using var _ = Enter(); EnsureCurrent();
            var removed = state.Entries.Where(x => x.Item.DeletedUtc.HasValue).Select(x => x.Item.Id).ToHashSet(StringComparer.Ordinal);
            if (removed.Count == 0) return;
            var next = CopyState(); next.Entries.RemoveAll(x => removed.Contains(x.Item.Id)); Commit(next);
            // Commit left the previous manifest, which still lists the purged items, as the
            // backup. Overwriting the backup with the current state keeps it from naming files
            // about to be deleted.
            ReplaceBackupWithCurrent();
            foreach (var directory in new[] { "images", "originals", "thumbnails" })
            {
                var path = Path.Combine(Root, directory); EnsurePlainDirectory(path);
                foreach (var file in Directory.EnumerateFiles(path, "*.png", SearchOption.TopDirectoryOnly))
                {
                    // Ids are GUIDs in N format with no hyphens, so the text before the first
                    // hyphen is the id; this also matches thumbnails, which share the image names.
                    var id = Path.GetFileName(file).Split('-')[0];
                    if (removed.Contains(id)) { EnsurePlainFile(file); File.Delete(file); }
                }
            }
        }
    }

    public void ClearCopyCache()
    {
        lock (gate)
        {
            // Only the cache folder is touched, so no generation check is needed; leftover
            // .pending- folders are removed as well.
            using var _ = Enter(); var cache = Path.Combine(Root, "copy-cache"); EnsurePlainDirectory(cache);
            foreach (var directory in Directory.EnumerateDirectories(cache)) DeleteOwnedTree(directory);
            foreach (var file in Directory.EnumerateFiles(cache)) { EnsurePlainFile(file); File.Delete(file); }
        }
    }

    /// <summary>
    /// Counts everything under the root, caches and manifests included; checked makes overflow
    /// throw.
    /// </summary>
    public long DiskBytes() { lock (gate) return SizeOf(Root); }
    private static long SizeOf(string directory)
    {
        EnsurePlainDirectory(directory);
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory)) { EnsurePlainFile(file); total = checked(total + new FileInfo(file).Length); }
        foreach (var child in Directory.EnumerateDirectories(directory)) total = checked(total + SizeOf(child));
        return total;
    }

    private void DeleteOwnedTree(string directory)
    {
        // The trailing separator means the copy-cache folder itself and siblings such as
        // copy-cache2 fail the prefix test.
        var full = Path.GetFullPath(directory); var root = Path.Combine(Root, "copy-cache") + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException(UI.L.T("清理路径超出截图缓存目录。"));
        // Each level is checked for reparse points before it is entered, so a link is never
        // followed.
        EnsurePlainDirectory(full);
        foreach (var file in Directory.EnumerateFiles(full)) { EnsurePlainFile(file); File.Delete(file); }
        foreach (var child in Directory.EnumerateDirectories(full)) DeleteOwnedTree(child);
        // Non-recursive delete: the directory is empty by now because its files and subfolders
        // were removed above.
        Directory.Delete(full, false);
    }

    /// <summary>
    /// Writes to a CreateNew temp file, enforces the size cap and flushes to disk. It then swaps
    /// the temp file into place with File.Replace, which keeps the old manifest as the backup.
    /// state changes only if all of that succeeds; the finally removes the temp file if the swap
    /// did not consume it.
    /// </summary>
    private void Commit(StoreManifest next)
    {
        next.Generation = Guid.NewGuid().ToString("N");
        var temp = Path.Combine(Root, ".manifest-" + next.Generation + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, next, Json);
                if (stream.Length > MaximumManifestBytes) throw new IOException(UI.L.T("截图索引已满，本次更改未保存。"));
                stream.Flush(true);
            }
            File.Replace(temp, ManifestPath, BackupPath, false);
            state = next;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void ReplaceBackupWithCurrent()
    {
        var temp = Path.Combine(Root, ".backup-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Serializes the in-memory state, which Commit just set, then overwrites the backup
            // with a move.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, state, Json); stream.Flush(true); }
            File.Move(temp, BackupPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads and fully validates the manifest on every mutating call. A different Generation means
    /// another process committed since this instance last read or wrote.
    /// </summary>
    private void EnsureCurrent() { if (ReadManifest(ManifestPath).Generation != state.Generation) throw new InvalidOperationException(UI.L.T("截图列表已在其他窗口更新，请重新打开截图箱后重试。")); }

    /// <summary>
    /// Requires Version 1, a GUID Generation, unique GUID ids, a non-null title, a non-negative
    /// Revision, valid dimensions and existing image files. The listed exception types become one
    /// InvalidDataException that keeps the cause as its inner exception.
    /// </summary>
    private StoreManifest ReadManifest(string path)
    {
        try
        {
            EnsurePlainFile(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaximumManifestBytes) throw new InvalidDataException();
            var value = JsonSerializer.Deserialize<StoreManifest>(stream, Json) ?? throw new InvalidDataException();
            if (value.Version != 1 || !Guid.TryParseExact(value.Generation, "N", out _) || value.Entries == null) throw new InvalidDataException();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in value.Entries)
            {
                var item = entry.Item ?? throw new InvalidDataException();
                if (!Guid.TryParseExact(item.Id, "N", out _) || !ids.Add(item.Id) || item.Title == null || item.Revision < 0) throw new InvalidDataException();
                ImageFiles.CheckSize(item.Width, item.Height);
                ValidatePayload(entry.CurrentImage, "images", item.Id);
                if (entry.OriginalImage != null) ValidatePayload(entry.OriginalImage, "originals", item.Id);
            }
            return value;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or ArgumentException or FileNotFoundException or DirectoryNotFoundException)
        { throw new InvalidDataException(UI.L.T("截图列表或图片文件损坏。现有数据和备份已保留，未重置截图箱。"), e); }
    }

    private void ValidatePayload(string? relative, string folder, string id)
    {
        // Accepts only folder/<id>-<anything>.png with a single slash. For example,
        // images/sub/<id>-x.png has two slashes, and any backslash or .. is refused.
        if (relative == null || !relative.StartsWith(folder + "/" + id + "-", StringComparison.Ordinal) || !relative.EndsWith(".png", StringComparison.Ordinal) || relative.Count(c => c == '/') != 1 || relative.Contains('\\') || relative.Contains("..", StringComparison.Ordinal))
            throw new InvalidDataException();
        // The file must also exist and must not be a reparse point.
        var path = ResolvePath(relative); if (!File.Exists(path)) throw new InvalidDataException(); EnsurePlainFile(path);
    }

    private string ResolvePath(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // After normalization the path must stay under Root; the parent folder is then checked for
        // reparse points, but the file itself is not.
        if (!full.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        EnsurePlainDirectory(Path.GetDirectoryName(full)!); return full;
    }

    private static string NewImagePath(string directory, string id) => directory + "/" + id + "-" + Guid.NewGuid().ToString("N") + ".png";

    private void CopyPayload(string source, string destination)
    {
        using var input = new FileStream(ResolvePath(source), FileMode.Open, FileAccess.Read, FileShare.Read);
        AtomicFiles.WriteNew(ResolvePath(destination), output => input.CopyTo(output));
    }

    /// <summary>
    /// Null or blank titles become the default localized title; otherwise the title is trimmed and
    /// capped at 500 characters.
    /// </summary>
    private static string CleanTitle(string title) { var clean = (title ?? "").Trim(); return clean.Length == 0 ? UI.L.T("截图") : clean[..Math.Min(clean.Length, 500)]; }

    private static void RequireDistinct(CaptureItem[] items) { if (items.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != items.Length) throw new ArgumentException(UI.L.T("截图选择中有重复项。")); }

    private static StoreEntry Find(StoreManifest manifest, CaptureItem item, bool active)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Matches by exact id, then requires the caller's Revision to equal the stored one; active
        // additionally rejects deleted items.
        var entry = manifest.Entries.FirstOrDefault(x => x.Item.Id == item.Id) ?? throw new InvalidOperationException(UI.L.T("这张截图已不存在。"));
        if (entry.Item.Revision != item.Revision) throw new InvalidOperationException(UI.L.T("这张截图已有新版本，请重新打开后再试。"));
        if (active && entry.Item.DeletedUtc.HasValue) throw new InvalidOperationException(UI.L.T("这张截图已删除，请先恢复。"));
        return entry;
    }

    /// <summary>
    /// Item objects are cloned, so edits to next leave state untouched until Commit. The copied
    /// Generation is replaced by Commit.
    /// </summary>
    private StoreManifest CopyState() => new() { Generation = state.Generation, Entries = state.Entries.Select(x => new StoreEntry { Item = Clone(x.Item), CurrentImage = x.CurrentImage, OriginalImage = x.OriginalImage }).ToList() };

    private static CaptureItem Clone(CaptureItem source) { var item = new CaptureItem(); CopyInto(source, item); return item; }

    private static void CopyInto(CaptureItem from, CaptureItem to)
    {
        // Copies all eight CaptureItem properties; a new property must be added here or clones and
        // caller updates will drop it.
        to.Id = from.Id; to.Title = from.Title; to.CreatedUtc = from.CreatedUtc; to.DeletedUtc = from.DeletedUtc; to.Width = from.Width; to.Height = from.Height; to.Revision = from.Revision; to.RecognizedText = from.RecognizedText;
    }
    /// <summary>
    /// Checks only the given path itself, not its parents.
    /// </summary>
    private static void EnsurePlainDirectory(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(UI.L.T("截图数据目录不能使用目录联接或符号链接。")); }
    private static void EnsurePlainFile(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(UI.L.T("截图数据文件不能使用符号链接。")); }
    private MutexLease Enter() => new(mutexName);
}
