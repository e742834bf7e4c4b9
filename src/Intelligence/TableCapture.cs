/*
 * Turns OCR words into a grid of cell strings and writes that grid as spreadsheet-safe CSV. When
 * at least three vertical and three horizontal ruling lines are given, each word goes into the
 * cell that contains its center. Otherwise rows are formed by clustering word centers against the
 * median word height, words in a row are merged into cells by their horizontal gaps, and column
 * anchors are taken from cell left edges. CheckSize rejects oversized grids before any rows are
 * built.
 */
using System.IO;
using System.Text;
using SnapTray.UI;

namespace SnapTray.Intelligence;

public sealed record TableLines(IReadOnlyList<int> Vertical, IReadOnlyList<int> Horizontal);

public sealed class TableDocument
{
    /// <summary>
    /// False for an empty grid, and also when every cell is blank or whitespace.
    /// </summary>
    public bool HasContent => Rows.Any(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell)));
    public string ToDelimited(char delimiter = ',', bool safeSpreadsheet = true)
    {
        return string.Concat(Rows.Select(row => string.Join(delimiter, row.Select(value =>
        {
            // The apostrophe prefix goes on before quoting, so a value like =1,2 becomes "'=1,2".
            // Every row, including the last, ends with CRLF.
            if (safeSpreadsheet && NeedsSpreadsheetSafety(value)) value = "'" + value;
            return value.IndexOfAny([delimiter, '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        })) + "\r\n"));
    }

    internal static bool NeedsSpreadsheetSafety(string value)
    {
        string trimmed = value.TrimStart();
        // Leading whitespace is skipped only for this test. For example, "-5" parses as a number
        // and stays unchanged, while "-A1" gets the prefix.
        return trimmed.Length > 0 && (trimmed[0] is '=' or '+' or '@'
            || (trimmed[0] == '-' && !decimal.TryParse(trimmed, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)));
    }

    public void SaveCsv(string path)
    {
        // CreateNew throws IOException if the path already exists, so an existing file is never
        // overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Passing true makes the encoder write a UTF-8 byte order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        writer.Write(ToDelimited());
    }
    public List<List<string>> Rows { get; } = [];
}

public static class TableExtractor
{
    public static TableDocument Extract(IReadOnlyList<OcrWord> words) => Extract(words, null);
    public static TableDocument Extract(IReadOnlyList<OcrWord> words, TableLines? lines)
    {
        var document = new TableDocument();
        // Words that are blank or have zero width or height are dropped before either strategy
        // runs.
        var items = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Width > 0 && w.Height > 0).ToList();
        if (items.Count == 0) return document;
        // Three lines bound two cells on each axis. With fewer lines the grid is inferred from
        // word positions instead.
        if (lines is { Vertical.Count: >= 3, Horizontal.Count: >= 3 })
        {
            CheckSize(lines.Vertical.Count - 1, lines.Horizontal.Count - 1);
            for (int row = 0; row < lines.Horizontal.Count - 1; row++)
            {
                var cells = new List<string>();
                for (int column = 0; column < lines.Vertical.Count - 1; column++)
                {
                    // The bands are half-open, and a word whose center lies outside every band is
                    // lost.
                    cells.Add(string.Join(" ", items.Where(w => w.X + w.Width / 2d >= lines.Vertical[column] && w.X + w.Width / 2d < lines.Vertical[column + 1]
                        && w.Y + w.Height / 2d >= lines.Horizontal[row] && w.Y + w.Height / 2d < lines.Horizontal[row + 1]).OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => w.Text)));
                }
                document.Rows.Add(cells);
            }
            return document;
        }
        // This is the upper median: with four heights sorted, index 2 is taken.
        double height = items.Select(w => w.Height).Order().ElementAt(items.Count / 2);
        var rows = new List<List<OcrWord>>();
        foreach (var word in items.OrderBy(w => w.Y + w.Height / 2d).ThenBy(w => w.X))
        {
            var current = rows.LastOrDefault();
            // The word is compared with the running average center of the last row. With a median
            // height of 20, a difference above 13 starts a new row.
            if (current is null || Math.Abs(current.Average(w => w.Y + w.Height / 2d) - (word.Y + word.Height / 2d)) > height * .65) rows.Add([word]);
            else current.Add(word);
        }

        var tableRows = rows.Select(row =>
        {
            var cells = new List<(int Left, int Right, string Text)>();
            foreach (var word in row.OrderBy(w => w.X))
            {
                // A gap of at most max(12, 1.15 × height) extends the previous cell. With height
                // 20, gaps up to 23 merge.
                if (cells.Count > 0 && word.X - cells[^1].Right <= Math.Max(12, height * 1.15))
                {
                    var value = cells[^1]; cells[^1] = value with { Right = word.X + word.Width, Text = value.Text + " " + word.Text };
                }
                else cells.Add((word.X, word.X + word.Width, word.Text));
            }
            return cells;
        }).ToList();

        var anchors = new List<double>();
        foreach (var cell in tableRows.SelectMany(row => row).OrderBy(cell => cell.Left))
            if (anchors.All(x => Math.Abs(x - cell.Left) > Math.Max(12, height))) anchors.Add(cell.Left);
        CheckSize(anchors.Count, tableRows.Count);
        foreach (var row in tableRows)
        {
            var cells = Enumerable.Repeat("", anchors.Count).ToList();
            foreach (var cell in row)
            {
                // MinBy picks the first index on ties. Cells mapped to the same column are joined
                // with a space.
                int column = Enumerable.Range(0, anchors.Count).MinBy(i => Math.Abs(anchors[i] - cell.Left));
                cells[column] = cells[column].Length == 0 ? cell.Text : cells[column] + " " + cell.Text;
            }
            document.Rows.Add(cells);
        }
        return document;
    }

    private static void CheckSize(int columns, int rows)
    {
        if (columns > 100) throw new InvalidOperationException(L.T("表格列数过多，请裁剪到较小区域后重试。"));
        if (rows > 10000 || (long)columns * rows > 100000) throw new InvalidOperationException(L.T("表格过大，请裁剪到较小区域后重试。"));
    }
}
