using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Tesseract;
using SnapTray.Core;
using SnapTray.UI;

namespace SnapTray.Intelligence;

public sealed record OcrWord(string Text, int X, int Y, int Width, int Height, float Confidence);
public sealed record OcrResult(string Text, IReadOnlyList<OcrWord> Words, float Confidence);

public sealed class OcrService
{
    // Tesseract's native engine is not guaranteed to tolerate concurrent OCR
    // passes in one process.
    static readonly SemaphoreSlim NativeGate = new(1, 1);
    private readonly string modelDirectory;
    public OcrService(string? modelDirectory = null)
        => this.modelDirectory = modelDirectory ?? Path.Combine(AppContext.BaseDirectory, "tessdata");

    public async Task<OcrResult> RecognizeAsync(BitmapSource image, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A clone is frozen instead of the caller's bitmap, because the bitmap is read on a pool
        // thread.
        if (!image.IsFrozen) { image = image.Clone(); image.Freeze(); }
        // The long cast keeps the pixel-count product from overflowing int.
        if ((long)image.PixelWidth * image.PixelHeight > ImageFiles.MaximumPixels || image.PixelWidth > ImageFiles.MaximumEdge || image.PixelHeight > ImageFiles.MaximumEdge)
            throw new InvalidOperationException(L.T("图片过大，请裁剪后再识别。"));
        // Both models are required because the engine loads "chi_sim+eng".
        if (!File.Exists(Path.Combine(modelDirectory, "eng.traineddata")) || !File.Exists(Path.Combine(modelDirectory, "chi_sim.traineddata")))
            throw new InvalidOperationException(L.T("缺少中英文离线识别模型，请使用包含 tessdata 的完整发行包。"));
        return await Task.Run(async () =>
        {
            // Serialize native passes; each job creates its own engine and page.
            await NativeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Recheck cancellation after acceptance, and again after the
                // first native boundary.
                cancellationToken.ThrowIfCancellationRequested();
                using var png = new MemoryStream();
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); encoder.Save(png);
                using var pix = Pix.LoadFromMemory(png.ToArray());
                using var engine = new TesseractEngine(modelDirectory, "chi_sim+eng", EngineMode.LstmOnly);
                engine.SetVariable("user_defined_dpi", "300");
                cancellationToken.ThrowIfCancellationRequested();
                using var page = engine.Process(pix, PageSegMode.Auto);
                string text = page.GetText();
                cancellationToken.ThrowIfCancellationRequested();
                var words = new List<OcrWord>();
                using var iter = page.GetIterator();
                iter.Begin();
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string word = iter.GetText(PageIteratorLevel.Word) ?? "";
                    // Boxes are in source pixels. Word confidence is scaled from 0–100 to 0–1.
                    // Text is trimmed so Locate can find it.
                    if (!string.IsNullOrWhiteSpace(word) && iter.TryGetBoundingBox(PageIteratorLevel.Word, out var b))
                        words.Add(new OcrWord(word.Trim(), b.X1, b.Y1, b.Width, b.Height, iter.GetConfidence(PageIteratorLevel.Word) / 100f));
                } while (iter.Next(PageIteratorLevel.Word));
                return new OcrResult(text.Trim(), words, page.GetMeanConfidence());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { throw new InvalidOperationException(L.T("离线识别失败，请检查模型文件或裁剪较小区域后重试。")); }
            finally { NativeGate.Release(); }
        }, cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public static TableLines DetectTableLines(BitmapSource image)
    {
        IReadOnlyList<int> Cluster(int[] counts, int span)
        {
            var lines = new List<int>();
            int start = -1;
            for (int i = 0; i <= counts.Length; i++)
            {
                // A row or column is "on" when dark pixels cover at least 62% of it. Column counts
                // are measured against the height, and row counts against the width.
                bool on = i < counts.Length && counts[i] >= span * 0.62;
                if (on && start < 0) start = i;
                if (!on && start >= 0)
                {
                    // Runs of up to 12 pixels yield their midpoint, and wider dark blocks are
                    // dropped. Example: a run on 40..42 gives 41. The loop runs to counts.Length
                    // so that a run touching the edge is still closed.
                    if (i - start <= 12) lines.Add((start + i - 1) / 2);
                    start = -1;
                }
            }
            return lines;
        }
        int w = image.PixelWidth, h = image.PixelHeight;
        // An oversized image returns no lines rather than throwing.
        if ((long)w * h > ImageFiles.MaximumPixels) return new TableLines(Array.Empty<int>(), Array.Empty<int>());
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        bgra.Freeze();
        int stride = checked(w * 4); var pixels = new byte[checked(stride * h)];
        bgra.CopyPixels(pixels, stride, 0);
        var rows = new int[h]; var columns = new int[w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * stride + x * 4;
                // A dark pixel has alpha above 160 and blue, green and red all below 110.
                if (pixels[i + 3] > 160 && pixels[i] < 110 && pixels[i + 1] < 110 && pixels[i + 2] < 110)
                { rows[y]++; columns[x]++; }
            }
        return new TableLines(Cluster(columns, h), Cluster(rows, w));
    }
}
