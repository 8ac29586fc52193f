using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>The drawing layers; this stand-in draws every background renderer below the text.</summary>
public enum KnownLayer { Background, Selection, Text, Caret }

/// <summary>Draws behind the text of a <see cref="TextView"/>.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>One shown line: its document line and its top in document space (0 = first line).</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine line, double top, double height)
    {
        FirstDocumentLine = line; VisualTop = top; Height = height;
    }

    public DocumentLine FirstDocumentLine { get; }
    public double VisualTop { get; }
    public double Height { get; }
}

/// <summary>
/// The text area's view: hosts the editing TextBox (transparent, no wrapping) and draws the
/// background renderers under it. Every line has the same height, DefaultLineHeight, which the
/// TextBox is told to use, so line tops are (number - 1) * DefaultLineHeight in document space.
/// </summary>
public sealed class TextView : FrameworkElement
{
    readonly TextBox _box;
    ReadOnlyCollection<VisualLine>? _visualLines;
    TextDocument _document = new();

    internal TextView(TextBox box)
    {
        _box = box;
        AddVisualChild(box);
        box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
        {
            ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
            InvalidateVisualLines();
        }));
        ObservableCollection<IBackgroundRenderer> renderers = [];
        renderers.CollectionChanged += (_, _) => InvalidateVisual();
        BackgroundRenderers = renderers;
        ClipToBounds = true;
        ApplyLineHeight();
    }

    public TextDocument Document
    {
        get => _document;
        internal set { _document = value; InvalidateVisualLines(); }
    }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; }

    /// <summary>Raised after the shown lines were recomputed (edit, scroll, resize, font).</summary>
    public event EventHandler? VisualLinesChanged;
    public event EventHandler? ScrollOffsetChanged;

    public Vector ScrollOffset => new(_box.HorizontalOffset, _box.VerticalOffset);

    public double DefaultLineHeight
    {
        get
        {
            FontFamily font = TextElement.GetFontFamily(this);
            return Math.Ceiling(TextElement.GetFontSize(this) * font.LineSpacing);
        }
    }

    /// <summary>False between a change and the next layout.</summary>
    public bool VisualLinesValid => _visualLines != null;

    /// <summary>The lines that are at least partly visible.</summary>
    public ReadOnlyCollection<VisualLine> VisualLines => _visualLines ?? ComputeVisualLines(ActualHeight);

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    /// <summary>The line at a document-space y (ScrollOffset.Y added to a view y), or null past the text.</summary>
    public VisualLine? GetVisualLineFromVisualTop(double visualTop)
    {
        double h = DefaultLineHeight;
        int number = (int)Math.Floor(visualTop / h) + 1;
        if (visualTop < 0 || number > _document.LineCount) return null;
        return new(_document.GetLineByNumber(number), (number - 1) * h, h);
    }

    public double GetVisualTopByDocumentLine(int line) => (line - 1) * DefaultLineHeight;

    internal void InvalidateVisualLines()
    {
        _visualLines = null;
        InvalidateArrange();
        InvalidateVisual();
    }

    ReadOnlyCollection<VisualLine> ComputeVisualLines(double height)
    {
        double h = DefaultLineHeight, y = ScrollOffset.Y;
        int first = Math.Max(1, (int)Math.Floor(y / h) + 1);
        int last = Math.Min(_document.LineCount, (int)Math.Floor((y + height) / h) + 1);
        List<VisualLine> lines = [];
        for (int n = first; n <= last; n++) lines.Add(new(_document.GetLineByNumber(n), (n - 1) * h, h));
        return lines.AsReadOnly();
    }

    /// <summary>The box of the character at offset in view coordinates (scrolling applied), one line high.</summary>
    internal Rect GetCharRect(int offset)
    {
        offset = Math.Clamp(offset, 0, _document.TextLength);
        DocumentLine line = _document.GetLineByOffset(offset);
        double h = DefaultLineHeight, top = (line.LineNumber - 1) * h - ScrollOffset.Y;
        Rect r = Rect.Empty;
        if (_box.Text.Length == _document.TextLength) r = _box.GetRectFromCharacterIndex(offset);
        double x = r.IsEmpty ? TextWidth(_document.GetText(line.Offset, offset - line.Offset)) - ScrollOffset.X : r.X;
        return new(x, top, h / 2, h);
    }

    // Fallback when the TextBox has not laid out that line: the width of the text with tabs as 4 spaces.
    double TextWidth(string text)
    {
        FormattedText formatted = new(text.Replace("\t", "    "), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            TextElement.GetFontSize(this), Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return formatted.WidthIncludingTrailingWhitespace + _box.Padding.Left + 2;
    }

    void ApplyLineHeight()
    {
        TextBlock.SetLineHeight(_box, DefaultLineHeight);
        TextBlock.SetLineStackingStrategy(_box, LineStackingStrategy.BlockLineHeight);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TextElement.FontSizeProperty || e.Property == TextElement.FontFamilyProperty)
        {
            ApplyLineHeight();
            InvalidateVisualLines();
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _box;

    protected override Size MeasureOverride(Size availableSize)
    {
        _box.Measure(availableSize);
        return new(double.IsInfinity(availableSize.Width) ? _box.DesiredSize.Width : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? _box.DesiredSize.Height : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _box.Arrange(new Rect(finalSize));
        _visualLines = ComputeVisualLines(finalSize.Height);
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        foreach (IBackgroundRenderer renderer in BackgroundRenderers) renderer.Draw(this, drawingContext);
    }
}

/// <summary>Builds the geometry that covers a text segment in a <see cref="TextView"/>, one rectangle per line.</summary>
public sealed class BackgroundGeometryBuilder
{
    readonly List<Rect> _rects = [];

    public bool AlignToWholePixels { get; set; }
    public double CornerRadius { get; set; }

    public void AddSegment(TextView textView, ISegment segment)
    {
        TextDocument doc = textView.Document;
        int start = Math.Clamp(segment.Offset, 0, doc.TextLength), end = Math.Clamp(segment.EndOffset, start, doc.TextLength);
        foreach (VisualLine visual in textView.VisualLines)
        {
            DocumentLine line = visual.FirstDocumentLine;
            if (end < line.Offset || start > line.EndOffset) continue;
            int from = Math.Max(start, line.Offset), to = Math.Min(end, line.EndOffset);
            Rect a = textView.GetCharRect(from), b = textView.GetCharRect(to);
            // A segment that goes on past this line's end also covers a bit for the line break.
            double right = end > line.EndOffset ? b.X + b.Width : b.X;
            if (right > a.X) _rects.Add(new(a.X, a.Y, right - a.X, a.Height));
        }
    }

    /// <summary>The added rectangles as one frozen geometry, or null when nothing was added.</summary>
#nullable disable annotations
    public Geometry CreateGeometry()
    {
        if (_rects.Count == 0) return null;
        GeometryGroup group = new();
        foreach (Rect r in _rects)
        {
            Rect rect = AlignToWholePixels
                ? new(Math.Round(r.X), Math.Round(r.Y), Math.Max(1, Math.Round(r.Width)), Math.Round(r.Height))
                : r;
            group.Children.Add(new RectangleGeometry(rect, CornerRadius, CornerRadius));
        }
        group.Freeze();
        return group;
    }
#nullable restore annotations
}
