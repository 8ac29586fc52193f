/*
 * Draws debugger markers in an AvalonEdit editor: breakpoints, the current execution span and
 * line, the selected frame line, and a briefly tinted block inserted by AI. Breakpoints are kept
 * as text anchors so they follow edits. Draw tints line backgrounds in the text view's background
 * layer, and the nested margin draws glyphs in a left column and turns clicks into
 * ToggleBreakpoint. Every state change calls Redraw, which invalidates both the layer and the
 * margin so they stay in step. BreakpointsChanged fires after toggling or clearing breakpoints,
 * but Reset does not raise it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace Coder.Core.Editor;

/// <summary>
/// Značky ladění v editoru: breakpointy, aktuální řádek, řádek zvoleného rámce
/// a řádky vložené od AI. Řádky podbarvuje a do levého okraje kreslí symboly.
/// </summary>
public sealed class DebugMarkers : IBackgroundRenderer
{
  readonly TextEditor _editor;
  /// <summary>
  /// Edits can move several anchors onto one line, which is why readers apply Distinct.
  /// </summary>
  readonly List<TextAnchor> _breakpoints = [];
  readonly GlyphMargin _margin;
  /// <summary>
  /// _current is the exact span of the current statement and _ai is the AI block; null means
  /// nothing is shown.
  /// </summary>
  TextSegment? _current, _ai;
  /// <summary>
  /// Line numbers are 1-based, so 0 means no marker.
  /// </summary>
  int _currentLine, _frameLine;
  DispatcherTimer? _aiTimer;

  public DebugMarkers(TextEditor editor)
  {
    _editor = editor;
    // Kreslí se PŘED textem, takže znak zůstane v popředí.
    editor.TextArea.TextView.BackgroundRenderers.Add(this);
    _margin = new(this);
    // Inserting at index 0 makes the glyph column the leftmost margin.
    editor.TextArea.LeftMargins.Insert(0, _margin);
  }

  public event Action? BreakpointsChanged;

  public KnownLayer Layer => KnownLayer.Background;
  TextDocument Document => _editor.Document;

  public int[] BreakpointLines
  {
    get
    {
      // The getter also prunes anchors whose text was deleted, then returns sorted unique line
      // numbers.
      _breakpoints.RemoveAll(a => a.IsDeleted);
      return _breakpoints.Select(a => a.Line).Distinct().OrderBy(l => l).ToArray();
    }
  }

  /// <summary>
  /// This rebuilds the whole array on each call.
  /// </summary>
  public bool HasBreakpoints => BreakpointLines.Length > 0;

  public void ToggleBreakpoint(int line)
  {
    // Out-of-range lines are ignored without redrawing or raising the event.
    if (line < 1 || line > Document.LineCount) return;
    // Removing by line drops every anchor on it, including duplicates.
    if (BreakpointLines.Contains(line)) _breakpoints.RemoveAll(a => a.Line == line); 
    else
    {
      TextAnchor anchor = Document.CreateAnchor(Document.GetLineByNumber(line).Offset);
      anchor.MovementType = AnchorMovementType.AfterInsertion;
      // If its text is deleted, the anchor becomes IsDeleted and BreakpointLines discards it.
      anchor.SurviveDeletion = false;
      _breakpoints.Add(anchor);
    }
    Redraw(); BreakpointsChanged?.Invoke();
  }

  public void ClearBreakpoints() { _breakpoints.Clear(); Redraw(); BreakpointsChanged?.Invoke(); }
  public void Reset() { _breakpoints.Clear(); ClearDebug(); ClearAi(); }

  public void ShowCurrent(int offset, int length)
  {
    offset = Math.Clamp(offset, 0, Document.TextLength);
    // With a 100-character document, offset 120 and length 5 become offset 100 and length 0.
    length = Math.Clamp(length, 0, Document.TextLength - offset);
    _current = new() { StartOffset = offset, Length = length };
    // A new current position clears the frame line, so ShowFrame must come after ShowCurrent.
    _currentLine = Document.GetLineByOffset(offset).LineNumber; _frameLine = 0;
    Redraw();
  }

  public void ShowFrame(int line) { _frameLine = line; Redraw(); }
  public void ClearDebug() 
  {
    _current = null; _currentLine = _frameLine = 0;
    Redraw();
  }

  /// <summary>Vložený blok od AI — na chvíli dostane fialový nádech, aby se najednou vedělo, odkud se tam vzal.</summary>
  public void ShowAiInserted(int offset, int length)
  {
    _ai = new() { StartOffset = offset, Length = length };
    _aiTimer?.Stop();
    // Each call replaces the timer, so a new block always gets a full four seconds.
    _aiTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    _aiTimer.Tick += (_, _) => ClearAi();
    _aiTimer.Start();
    Redraw();
  }
  void ClearAi() { _aiTimer?.Stop(); _aiTimer = null; _ai = null; Redraw(); }

  void Redraw()
  {
    _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    _margin.InvalidateVisual();
  }

  public void Draw(TextView textView, DrawingContext drawingContext)
  {
    // During layout the visual lines are invalid, so nothing is drawn.
    if (!textView.VisualLinesValid) return;
    int[] bp = BreakpointLines;
    // Středový pruh breakpointu je záměrně slabší než aktuální/vstup/výstup řádek, aby neprekryl plný kontrast barev.
    foreach (VisualLine line in textView.VisualLines)
    {
      int number = line.FirstDocumentLine.LineNumber;
      // Subtracting the scroll offset turns the document-relative top into view coordinates.
      double top = line.VisualTop - textView.ScrollOffset.Y;
      // Adding the horizontal scroll offset makes the band cover the whole visible row.
      Rect rect = new(0, top, textView.ActualWidth + textView.ScrollOffset.X, line.Height);
      // The brushes are translucent and drawn in this order, so overlapping markers blend.
      if (bp.Contains(number)) drawingContext.DrawRectangle(BreakpointLine, null, rect);
      if (number == _currentLine) drawingContext.DrawRectangle(CurrentLine, null, rect);
      if (number == _frameLine) drawingContext.DrawRectangle(FrameLine, null, rect);
    }
    DrawSegment(textView, drawingContext, _current, CurrentSpan, false);
    // The current span is tinted exactly, but the AI block is tinted as whole lines.
    DrawSegment(textView, drawingContext, _ai, AiInserted, true);
  }

  static void DrawSegment(TextView textView, DrawingContext dc, TextSegment? segment, Brush brush, bool wholeLines)
  {
    if (segment == null) return;
    // A segment left over after the document shrank is skipped.
    if (segment.EndOffset > textView.Document.TextLength) return;
    if (wholeLines)
    {
      TextDocument doc = textView.Document;
      int first_line = doc.GetLineByOffset(segment.StartOffset).LineNumber;
      int last_line = doc.GetLineByOffset(Math.Max(segment.StartOffset, segment.EndOffset - 1)).LineNumber;
      foreach (VisualLine line in textView.VisualLines)
      {
        int number = line.FirstDocumentLine.LineNumber;
        if (number < first_line || number > last_line) continue;
        double top = line.VisualTop - textView.ScrollOffset.Y;
        dc.DrawRectangle(brush, null, new(0, top, textView.ActualWidth + textView.ScrollOffset.X, line.Height));
      }
      return;
    }
    // An empty current span draws nothing here; only its line tint shows.
    if (segment.Length == 0) return;
    BackgroundGeometryBuilder builder = new() { AlignToWholePixels = true, CornerRadius = 0 };
    builder.AddSegment(textView, segment);
    Geometry geometry = builder.CreateGeometry();
    if (geometry != null) dc.DrawGeometry(brush, null, geometry);
  }

  static readonly Brush BreakpointLine = Rgba(0xE5, 0x14, 0x00, 0.08);
  static readonly Brush CurrentLine = Rgba(0xFF, 0xEE, 0x00, 0.25);
  static readonly Brush CurrentSpan = Rgba(0xFF, 0xDC, 0x00, 0.55);
  static readonly Brush FrameLine = Rgba(0x00, 0xA0, 0x3C, 0.14);
  static readonly Brush AiInserted = Rgba(0x78, 0x50, 0xDC, 0.12);
  static Brush Rgba(byte r, byte g, byte b, double a)
  {
    // For an alpha of 0.25, 0.25 × 255 = 63.75 rounds to 64.
    SolidColorBrush brush = new(Color.FromArgb((byte)Math.Round(a * 255), r, g, b));
    brush.Freeze();
    return brush;
  }

  /// <summary>Okraj vlevo od editoru: na breakpointu červený kruh, na aktuálním řádku žlutá šipka,
  /// na řádku zvoleného rámce zelená. Kliknutím se přepíná breakpoint.</summary>
  sealed class GlyphMargin : AbstractMargin
  {
    readonly DebugMarkers _owner;
    public GlyphMargin(DebugMarkers owner)
    {
      _owner = owner;
      Cursor = Cursors.Arrow; ToolTip = "Click: toggle breakpoint (F9)";
    }
    static Brush Frozen(Color c) 
    {
	    SolidColorBrush b = new(c); b.Freeze(); return b;
    }
    static readonly Brush Red = Frozen(Color.FromRgb(0xE5, 0x14, 0x00));
    static readonly Brush Yellow = Frozen(Color.FromRgb(0xF5, 0xC4, 0x00));
    static readonly Brush Green = Frozen(Color.FromRgb(0x2E, 0xA0, 0x43));
    static readonly Pen YellowEdge = new(Frozen(Color.FromRgb(0x7A, 0x62, 0x00)), 0.8);

    /// <summary>
    /// The width is fixed at 18; a height of 0 lets the margin stretch.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(18, 0);

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
      // Unhooking the old view avoids leaving a stale handler on it, and the new view's handler
      // repaints glyphs on scroll or relayout.
      if (oldTextView != null) oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
      base.OnTextViewChanged(oldTextView, newTextView);
      if (newTextView != null) newTextView.VisualLinesChanged += OnVisualLinesChanged;
      InvalidateVisual();
    }
    void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
      // A transparent fill makes the whole column hit-testable for clicks, not just the glyphs.
      dc.DrawRectangle(Brushes.Transparent, null, new(RenderSize));
      TextView? view = TextView;
      if (view == null || !view.VisualLinesValid) return;
      int[] bp = _owner.BreakpointLines;
      foreach (VisualLine line in view.VisualLines)
      {
        int number = line.FirstDocumentLine.LineNumber;
        double top = line.VisualTop - view.ScrollOffset.Y;
        double cy = top + line.Height / 2, cx = RenderSize.Width / 2;
        if (bp.Contains(number)) dc.DrawEllipse(Red, null, new(cx, cy), 5, 5);
        // If the current line and the frame line are the same, the yellow arrow wins.
        if (number == _owner._currentLine) dc.DrawGeometry(Yellow, YellowEdge, Arrow(cx, cy));
        else if (number == _owner._frameLine) dc.DrawGeometry(Green, null, Arrow(cx, cy));
      }
    }
    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator in the path text, even in cultures
    /// that use a comma; the result is a right-pointing triangle 9 wide and 12 high.
    /// </summary>
    static Geometry Arrow(double cx, double cy) => Geometry.Parse(
      FormattableString.Invariant($"M {cx - 4} {cy - 6} L {cx + 5} {cy} L {cx - 4} {cy + 6} Z"));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      TextView? view = TextView;
      if (view == null) return;
      // Adding the scroll offset converts the click position into the visual-top coordinates that
      // the lookup expects.
      VisualLine? line = view.GetVisualLineFromVisualTop(e.GetPosition(view).Y + view.ScrollOffset.Y);
      if (line != null) _owner.ToggleBreakpoint(line.FirstDocumentLine.LineNumber);
      // Marking the event handled stops it from routing further.
      e.Handled = true;
    }
  }
}
