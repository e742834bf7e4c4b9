/*
 * Creates files only where nothing exists yet. WriteNew fills a hidden temporary file in the
 * target folder, forces it to disk and then renames it into place without overwriting, so the
 * target never holds half-written data. WriteUnique builds on it by trying numbered names until
 * one is free.
 */
using System.Globalization;
using System.IO;
using SnapTray.UI;

namespace SnapTray.Core;

internal static class AtomicFiles
{
    internal static void WriteNew(string path, Action<Stream> write)
    {
        path = Path.GetFullPath(path);
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(L.T("目标文件已存在，请选择其他名称。"));
        }
        var directory = Path.GetDirectoryName(path)!;
        // The temporary file sits in the target's own folder so the final step is a move within
        // that folder, and the GUID keeps concurrent writers from sharing a temporary name.
        var temp = Path.Combine(directory, ".snaptray-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            // With overwrite false the move throws if another process created the target after the
            // existence check above.
            File.Move(temp, path, false);
        }
        finally
        {
            // Runs on success and failure alike, so a failed write or a refused move leaves no
            // temporary file behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static string WriteUnique(string directory, string stem, string extension, byte[] bytes)
    {
        // Counter 0 tries "stem.ext", then "stem (1).ext" up to "stem (99999).ext". Only a clash
        // with an existing name moves on to the next number; any other write error propagates.
        for (var counter = 0; counter < 100_000; counter++)
        {
            var candidate = Path.Combine(directory,
                stem + (counter == 0 ? "" : " (" + counter.ToString(CultureInfo.InvariantCulture) + ")") + extension);
            try
            {
                WriteNew(candidate, stream => stream.Write(bytes));
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
            {
                continue;
            }
        }
        throw new IOException(L.T("同名文件过多，请选择其他文件名前缀。"));
    }
}
