/*
 * Tests building tables from OCR words, either with given grid lines or from word positions alone,
 * and writing tables as delimited text and CSV files.
 */
using SnapTray.Intelligence;

namespace Valdenia.Tests;

public class TableTests
{
    /// <summary>
    /// Every word is 30 wide and 20 high with confidence 0.9, so only the text and position vary.
    /// </summary>
    static OcrWord Word(string text, int x, int y) => new(text, x, y, 30, 20, .9f);

    [Fact]
    public void GridLinesPlaceWordsInTheirCells()
    {
        var words = new[] { Word("a", 10, 10), Word("b", 110, 10), Word("c", 10, 60), Word("outside", 400, 10) };
        var table = TableExtractor.Extract(words, new TableLines([0, 100, 200], [0, 50, 100]));
        // With lines at x 0, 100, 200 and y 0, 50, 100, a and b share the top row and c starts the
        // second; the missing cell is empty, and the word at x 400 lies outside the grid and is
        // dropped.
        Assert.Equal([["a", "b"], ["c", ""]], table.Rows);
    }

    [Fact]
    public void WithoutLinesRowsAndColumnsComeFromPositions()
    {
        var words = new[] { Word("Name", 10, 10), Word("Price", 200, 12), Word("Tea", 10, 60), Word("green", 45, 61), Word("3", 205, 60) };
        var table = TableExtractor.Extract(words, new TableLines([], []));
        // Tea ends at x 40 and green starts at 45 on nearly the same line, so they share a cell;
        // Price and 3 line up as one column.
        Assert.Equal([["Name", "Price"], ["Tea green", "3"]], table.Rows);
        Assert.False(TableExtractor.Extract([]).HasContent);
    }

    [Fact]
    public void DelimitedTextQuotesAndDefusesFormulas()
    {
        var table = new TableDocument();
        table.Rows.Add(["a,b", "say \"hi\"", "=SUM(A1)", "-12.5", "-A1", "@x"]);
        // By default, fields with a comma or quote are quoted with doubled quotes, and text
        // starting with =, @ or a non-numeric minus gets an apostrophe, while -12.5 is left alone.
        // With tabs and false there is no apostrophe and the comma field stays bare.
        Assert.Equal("\"a,b\",\"say \"\"hi\"\"\",'=SUM(A1),-12.5,'-A1,'@x\r\n", table.ToDelimited());
        Assert.Equal("a,b\t\"say \"\"hi\"\"\"\t=SUM(A1)\t-12.5\t-A1\t@x\r\n", table.ToDelimited('\t', false));
    }

    [Fact]
    public void SaveCsvWritesUtf8WithMarkAndRefusesAnExistingFile()
    {
        using var folder = new StoreFolder();
        var path = Path.Combine(folder.Root, "t.csv");
        var table = new TableDocument();
        table.Rows.Add(["名", "1"]);
        table.SaveCsv(path);
        // The file starts with the UTF-8 byte order mark, and a second save to the same path is
        // refused without changing the file.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(path).Take(3));
        Assert.Throws<IOException>(() => table.SaveCsv(path));
        Assert.Equal("名,1\r\n", File.ReadAllText(path));
    }
}
