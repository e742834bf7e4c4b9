// Stand-in for the Tesseract wrapper library: only the members OcrService calls. The recognition is
// handed on to the tesseract command-line program (on PATH): its text output becomes the page's
// text, and its TSV output the words, boxes and confidences.
using System.Diagnostics;
using System.Globalization;

namespace Tesseract;

public enum EngineMode { TesseractOnly, LstmOnly, TesseractAndLstm, Default }
public enum PageSegMode { OsdOnly, AutoOsd, AutoOnly, Auto }
public enum PageIteratorLevel { Block, Para, TextLine, Word, Symbol }

public readonly record struct Rect(int X1, int Y1, int Width, int Height);

/// <summary>An encoded image (PNG, JPEG, ...) as tesseract reads it from a file.</summary>
public sealed class Pix : IDisposable
{
    internal byte[] Data { get; }
    private Pix(byte[] data) => Data = data;
    public static Pix LoadFromMemory(byte[] bytes) => new(bytes.ToArray());
    public void Dispose() { }
}

public sealed class TesseractEngine : IDisposable
{
    private readonly string dataPath, language, engineMode;
    private readonly Dictionary<string, string> variables = new();

    public TesseractEngine(string dataPath, string language, EngineMode engineMode)
    {
        if (!Directory.Exists(dataPath)) throw new DirectoryNotFoundException(dataPath);
        this.dataPath = dataPath; this.language = language; this.engineMode = ((int)engineMode).ToString(CultureInfo.InvariantCulture);
    }

    public bool SetVariable(string name, string value) { variables[name] = value; return true; }

    /// <summary>Runs tesseract in a temporary folder, asking for out.txt and out.tsv, and reads both.</summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        var folder = Path.Combine(Path.GetTempPath(), "tesseract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var input = Path.Combine(folder, "image.png");
            File.WriteAllBytes(input, image.Data);
            var start = new ProcessStartInfo("tesseract") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[] { input, Path.Combine(folder, "out"), "--tessdata-dir", dataPath, "-l", language, "--oem", engineMode, "--psm", ((int)pageSegMode).ToString(CultureInfo.InvariantCulture) })
                start.ArgumentList.Add(argument);
            foreach (var (name, value) in variables) { start.ArgumentList.Add("-c"); start.ArgumentList.Add(name + "=" + value); }
            foreach (var output in new[] { "tessedit_create_txt=1", "tessedit_create_tsv=1" }) { start.ArgumentList.Add("-c"); start.ArgumentList.Add(output); }
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("tesseract did not start");
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + errors.Result);
            return new Page(File.ReadAllText(Path.Combine(folder, "out.txt")), File.ReadAllLines(Path.Combine(folder, "out.tsv")));
        }
        finally { Directory.Delete(folder, true); }
    }

    public void Dispose() { }
}

/// <summary>One recognized word with its box and confidence.</summary>
internal sealed record TsvWord(Rect Box, float Confidence, string Text);

public sealed class Page : IDisposable
{
    internal List<TsvWord> Words { get; } = [];
    private readonly string text;

    /// <summary>Columns: level page block par line word left top width height conf text; level 5 is a word.</summary>
    internal Page(string text, IEnumerable<string> tsv)
    {
        this.text = text;
        foreach (var line in tsv.Skip(1))
        {
            var c = line.Split('\t');
            if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11])) continue;
            int N(int i) => int.Parse(c[i], CultureInfo.InvariantCulture);
            Words.Add(new(new Rect(N(6), N(7), N(8), N(9)), float.Parse(c[10], CultureInfo.InvariantCulture), c[11]));
        }
    }

    /// <summary>The text as tesseract writes it (out.txt).</summary>
    public string GetText() => text;

    /// <summary>The mean of the word confidences, from 0 to 1.</summary>
    public float GetMeanConfidence() => Words.Count == 0 ? 0 : Words.Average(w => Math.Max(0, w.Confidence)) / 100f;

    public ResultIterator GetIterator() => new(this);

    public void Dispose() { }
}

/// <summary>Walks the page word by word; only the word level is served.</summary>
public sealed class ResultIterator : IDisposable
{
    private readonly Page page;
    private int index;
    internal ResultIterator(Page page) => this.page = page;
    private TsvWord? Current => index < page.Words.Count ? page.Words[index] : null;

    public void Begin() => index = 0;
    public string? GetText(PageIteratorLevel level) => Current?.Text;
    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = Current?.Box ?? default;
        return Current is not null;
    }
    public float GetConfidence(PageIteratorLevel level) => Current?.Confidence ?? 0;
    public bool Next(PageIteratorLevel level) => ++index < page.Words.Count;
    public void Dispose() { }
}
