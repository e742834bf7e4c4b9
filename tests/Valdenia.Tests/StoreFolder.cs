/*
 * Builds a throwaway store folder under the temp directory with one image file and one manifest
 * entry per title, keeping the ids so tests can refer to items.
 */
using System.Text.Json;

namespace Valdenia.Tests;

/// <summary>
/// A store folder laid out by hand (manifest plus payload files), since adding an image needs WPF.
/// </summary>
sealed class StoreFolder : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "valdenia-" + Guid.NewGuid().ToString("N"));
    public string[] Ids { get; }
    public string Manifest => Path.Combine(Root, "manifest.json");

    public StoreFolder(params string[] titles)
    {
        Directory.CreateDirectory(Path.Combine(Root, "images"));
        Ids = titles.Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        var entries = titles.Select((title, i) =>
        {
            var image = "images/" + Ids[i] + "-" + Guid.NewGuid().ToString("N") + ".png";
            // The first byte is the item's index, so tests can tell which item's file a copy came
            // from.
            File.WriteAllBytes(Path.Combine(Root, image), [(byte)i, 1, 2, 3]);
            return new { item = new { id = Ids[i], title, createdUtc = DateTime.UtcNow, width = 10, height = 10, revision = 0 }, currentImage = image };
        });
        // The entries query is lazy, so the image files are written while the manifest is being
        // serialized.
        File.WriteAllText(Manifest, JsonSerializer.Serialize(new { version = 1, generation = Guid.NewGuid().ToString("N"), entries }));
    }

    /// <summary>
    /// A folder that cannot be deleted is left behind rather than failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
