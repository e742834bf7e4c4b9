using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SnapTray.Intelligence;

internal sealed record WordLink(OcrWord Word, int Start, int Length)
{
    public int End => Start + Length;
}

internal sealed class OcrProofView : Viewbox
{
    private readonly TextBox text; private readonly Canvas pixels; private readonly Rectangle highlight;
    private readonly List<WordLink> links = new();
    private bool linkingEnabled;
    public event System.Action? WordPicked;
    internal bool LinkingEnabled { get => linkingEnabled; set { linkingEnabled = value; UpdateHighlight(); } }

    public OcrProofView(BitmapSource source, TextBox text)
    {
        this.text = text; Margin = new Thickness(10); Stretch = System.Windows.Media.Stretch.Uniform;
        pixels = new Canvas { Width = source.PixelWidth, Height = source.PixelHeight, Background = System.Windows.Media.Brushes.Transparent };
        var image = new Image { Source = source, Width = pixels.Width, Height = pixels.Height, Stretch = System.Windows.Media.Stretch.Fill }; AutomationProperties.SetAutomationId(image, "TextSourcePreview"); pixels.Children.Add(image);
        highlight = new Rectangle { Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(65, 0, 195, 170)), Stroke = System.Windows.Media.Brushes.DarkCyan, IsHitTestVisible = false, Visibility = Visibility.Collapsed }; pixels.Children.Add(highlight);
        Child = pixels;
        pixels.MouseLeftButtonDown += (_, e) => e.Handled = SelectWordAt(e.GetPosition(pixels));
        text.SelectionChanged += (_, _) => UpdateHighlight();
        // Each change goes through AdjustLinks separately, in ascending offset order, before the
        // highlight is recomputed.
        text.TextChanged += (_, e) => { foreach (var change in e.Changes.OrderBy(c => c.Offset)) AdjustLinks(links, change.Offset, change.RemovedLength, change.AddedLength); UpdateHighlight(); };
        SizeChanged += (_, _) => UpdateHighlight();
    }

    internal bool SelectWordAt(Point point)
    {
        if (!LinkingEnabled) return false;
        // The canvas is sized in source pixels, so this point and the OCR boxes share coordinates
        // at any zoom. When boxes overlap, the first link in the list wins.
        var link = links.FirstOrDefault(l => new Rect(l.Word.X, l.Word.Y, l.Word.Width, l.Word.Height).Contains(point));
        if (link is null) return false;
        WordPicked?.Invoke();
        text.Focus(); text.Select(link.Start, link.Length);
        var line = text.GetLineIndexFromCharacterIndex(link.Start); if (line >= 0) text.ScrollToLine(line);
        UpdateHighlight();
        return true;
    }

    public void SetResult(OcrResult result, string? saved)
    {
        links.Clear();
        // Line endings are normalised to CRLF so that link offsets and the saved-text comparison
        // match what the TextBox holds.
        text.Text = result.Text.ReplaceLineEndings("\r\n");
        saved = saved?.ReplaceLineEndings("\r\n");
        var current = text.Text;
        // Links are located before the saved edit is replayed, so the replay moves them through
        // TextChanged and AdjustLinks.
        links.AddRange(Locate(current, result.Words));
        if (saved != null && saved != current)
        {
            // A previously saved edit is replayed as a single change between
            // the common prefix and suffix, so links outside it survive.
            int start = 0;
            while (start < current.Length && start < saved.Length && current[start] == saved[start]) start++;
            int tail = 0;
            // The tail never reaches into the common prefix. Example: for current "abc" and saved
            // "abbc", start is 2 and tail is 1, so "b" is inserted at offset 2 with nothing
            // removed.
            while (tail < current.Length - start && tail < saved.Length - start
                && current[current.Length - 1 - tail] == saved[saved.Length - 1 - tail]) tail++;
            text.Select(start, current.Length - start - tail);
            text.SelectedText = saved.Substring(start, saved.Length - start - tail);
        }

        // Do not restore a stale selection from the previous crop.
        text.Select(0, 0); UpdateHighlight();
    }

    /// <summary>
    /// Words are matched in order from a forward-only cursor, so a repeated word maps to its next
    /// occurrence. A word that is not found is skipped and the cursor stays where it was.
    /// Zero-sized boxes get no link.
    /// </summary>
    internal static IEnumerable<WordLink> Locate(string text, IReadOnlyList<OcrWord> words)
    {
        int cursor = 0;
        foreach (var word in words)
        {
            if (word.Text.Length == 0 || word.Width <= 0 || word.Height <= 0) continue;
            int index = text.IndexOf(word.Text, cursor, System.StringComparison.Ordinal);
            if (index < 0) continue;
            yield return new WordLink(word, index, word.Text.Length);
            cursor = index + word.Text.Length;
        }
    }

    /// <summary>
    /// Keeps links attached to their words across a text edit: links after
    /// the edit move, links edited inside change length, and links whose
    /// region was rewritten are removed.
    /// </summary>
    internal static void AdjustLinks(List<WordLink> links, int start, int removed, int added)
    {
        int oldEnd = start + removed, delta = added - removed;
        // This walks backwards so that RemoveAt does not skip the next link. An insertion exactly
        // at a link's start shifts the link; an insertion at its end leaves the link unchanged.
        for (int i = links.Count - 1; i >= 0; i--)
        {
            var link = links[i];
            if (link.End <= start) continue;  // before the edit: unmoved
            if (link.Start >= oldEnd) { links[i] = link with { Start = link.Start + delta }; continue; }
            // A link grows or shrinks only when the edit lies wholly inside it and some text
            // survives. Example: for a link at 10..14, replacing 1 character at 11 with 3
            // characters gives Length 6.
            if (link.Start <= start && oldEnd <= link.End && link.Length + delta > 0)
            { links[i] = link with { Length = link.Length + delta }; continue; } // edited inside: follows its words
            links.RemoveAt(i);                 // the region it pointed at was rewritten
        }
    }

    private void UpdateHighlight()
    {
        if (!LinkingEnabled) { highlight.Visibility = Visibility.Collapsed; return; }
        // A bare caret counts as one character, so it matches the word it sits in or the word
        // starting at it, but not a word it only follows.
        int start = text.SelectionStart, end = start + System.Math.Max(1, text.SelectionLength);
        var link = links.FirstOrDefault(l => l.End > start && l.Start < end);
        highlight.Visibility = link is null ? Visibility.Collapsed : Visibility.Visible;
        if (link is null) return;
        Canvas.SetLeft(highlight, link.Word.X); Canvas.SetTop(highlight, link.Word.Y);
        highlight.Width = link.Word.Width; highlight.Height = link.Word.Height;
        // The outline width is divided by the Viewbox scale so it stays about 2 units on screen.
        // Before layout, ActualWidth and ActualHeight are 0 and the division would be undefined.
        if (ActualWidth > 0 && ActualHeight > 0)
            highlight.StrokeThickness = 2 / System.Math.Min(ActualWidth / pixels.Width, ActualHeight / pixels.Height);
    }
}
