using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Coder.Core.Editor;

/// <summary>
/// Either Error is set, or the other properties are.
/// </summary>
public sealed class AiPromptContext
{
    public string? Prompt { get; init; }
    public string? Code { get; init; }
    public string? Indent { get; init; }
    public string? CodeWithoutPrompt { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Interaction with an AI through a comment. A comment that contains only a question is the prompt;
/// the AI's answer is inserted on new lines right below the comment. While the answer is streaming,
/// its latest lines are previewed below the comment.
/// </summary>
public sealed class AiEditor
{
    private readonly TextEditor _editor;
    private readonly DebugMarkers _markers;
    private TextAnchor? _answerAnchor;
    private PreviewAdorner? _preview;
    private DispatcherTimer? _previewTimer;
    private const int PreviewMaxLines = 14;
    private string _previewText = "";
    private string _previewLabel = "";

    /// <summary>A line starting with "dotnet add package …", "dotnet add samples/Host package …", "dotnet package add …" or the same with remove.</summary>
    private static readonly Regex DotnetCommand = new(
        @"^dotnet\s+(?:(?:add|remove)\s+(?:\S+\s+)?package|package\s+(?:add|remove))\s+\S", RegexOptions.IgnoreCase);

    public AiEditor(TextEditor editor, DebugMarkers markers)
    {
        _editor = editor;
        _markers = markers;
    }

    private TextDocument Doc => _editor.Document;
    private string Line(int n) => Doc.GetText(Doc.GetLineByNumber(n));

    private static bool IsLineComment(string text) => Regex.IsMatch(text, @"^\s*//");

    /// <summary>"line" when every line is a //-comment, "block" for a /* … */ comment, null otherwise.</summary>
    private string? CommentKind(int first, int last)
    {
        var lines = new System.Collections.Generic.List<string>();
        for (var l = first; l <= last; l++) lines.Add(Line(l));
        // Blank lines may sit between // lines, but at least one line must be non-blank.
        if (lines.All(l => l.Trim().Length == 0 || IsLineComment(l)) && lines.Any(l => l.Trim().Length > 0))
            return "line";
        var text = string.Join("\n", lines).Trim();
        return text.StartsWith("/*", StringComparison.Ordinal) && text.EndsWith("*/", StringComparison.Ordinal)
               && text.IndexOf("*/", StringComparison.Ordinal) == text.Length - 2
            ? "block"
            : null;
    }

    /// <summary>
    /// The comment holding the user's question: exactly the comment the user selected, or, without a
    /// selection, the comment in the caret's line (or the line a /* … */ block covering the caret starts on).
    /// </summary>
    private (int First, int Last, string Kind)? FindPromptComment()
    {
        var count = Doc.LineCount;
        if (_editor.SelectionLength > 0)
        {
            var first = Doc.GetLineByOffset(_editor.SelectionStart).LineNumber;
            var end = Doc.GetLocation(_editor.SelectionStart + _editor.SelectionLength);
            var last = end.Line;
            // A selection ending at column 1 of the next line does not include that line.
            if (last > first && end.Column == 1) last--; // ends exactly at the line break
            while (first < last && Line(first).Trim().Length == 0) first++;
            while (last > first && Line(last).Trim().Length == 0) last--;
            var kind = CommentKind(first, last);
            return kind == null ? null : (first, last, kind);
        }

        var caretLine = _editor.TextArea.Caret.Line;
        // Extends over adjacent // lines only. A blank line ends the comment.
        if (IsLineComment(Line(caretLine)))
        {
            var first = caretLine;
            var last = caretLine;
            while (first > 1 && IsLineComment(Line(first - 1))) first--;
            while (last < count && IsLineComment(Line(last + 1))) last++;
            return (first, last, "line");
        }
        for (var l = caretLine; l >= Math.Max(1, caretLine - 200); l--)
        {
            var text = Line(l);
            if (l < caretLine && text.Contains("*/")) break;
            if (text.Trim().StartsWith("/*", StringComparison.Ordinal))
            {
                for (var r = l; r <= Math.Min(count, l + 400); r++)
                    if (Line(r).Contains("*/")) return r >= caretLine && CommentKind(l, r) == "block" ? (l, r, "block") : null;
                return null;
            }
        }
        return null;
    }

    /// <summary>The comment's text without // or the /* … */ markers and the lines' own ∗.</summary>
    private string CommentText(int first, int last, string kind)
    {
        var lines = new System.Collections.Generic.List<string>();
        for (var l = first; l <= last; l++) lines.Add(Line(l));
        if (kind == "line") return string.Join("\n", lines.Select(l => Regex.Replace(l, @"^\s*///?\s?", ""))).Trim();
        var text = Regex.Replace(Regex.Replace(string.Join("\n", lines).Trim(), @"^/\*+", ""), @"\*+/$", "");
        return string.Join("\n", text.Split('\n').Select(l => Regex.Replace(l, @"^\s*\*(?!/)", "").Trim())).Trim();
    }

    private string[] Lines() => Doc.Lines.Select(l => Doc.GetText(l)).ToArray();

    public AiPromptContext GetPromptContext()
    {
        var found = FindPromptComment();
        if (found == null)
            return new() { Error = "Markiere einen Kommentar mit deiner Frage an die KI, zum Beispiel\n\n// Zeichne zehn Kreise nebeneinander\n\nOhne Markierung zählt der Kommentar in der Zeile mit dem Cursor." };
        var (first, last, kind) = found.Value;
        var question = CommentText(first, last, kind);
        if (question.Length == 0)
            return new() { Error = "Der Kommentar enthält noch keine Frage an die KI." };

        var indent = Regex.Match(Line(first), @"^[ \t]*").Value;
        var all = Lines();
        var code = string.Join("\n",
            all.Take(last).Append(indent + "/*>>> HIER EINFÜGEN <<<*/").Concat(all.Skip(last)));
        var withoutPrompt = string.Join("\n", all.Take(first - 1).Concat(all.Skip(last)));

        // Removes any preview left from an earlier request before the target moves to this
        // comment.
        ClearPreview();
        // The anchor sits at the start of the last comment line. AfterInsertion keeps it on that
        // line when text is inserted right at that offset. SurviveDeletion false marks it deleted
        // once its offset is removed, and InsertAnswer then refuses to insert.
        _answerAnchor = Doc.CreateAnchor(Doc.GetLineByNumber(last).Offset);
        _answerAnchor.MovementType = AnchorMovementType.AfterInsertion;
        _answerAnchor.SurviveDeletion = false;
        return new() { Prompt = question, Code = code, Indent = indent, CodeWithoutPrompt = withoutPrompt };
    }

    public bool SelectionIsComment() => _editor.SelectionLength > 0 && FindPromptComment() != null;

    /// <summary>
    /// The dotnet commands in the selected comment, one per line ("dotnet add package X", "package add X",
    /// "dotnet remove …" with or without the file argument).
    /// </summary>
    public string[] SelectedDotnetCommands()
    {
        // Without a selection, the caret's comment is never used here.
        var found = _editor.SelectionLength > 0 ? FindPromptComment() : null;
        if (found == null) return Array.Empty<string>();
        var (first, last, kind) = found.Value;
        var lines = CommentText(first, last, kind).Split('\n').Select(l => l.Trim());
        return lines.Where(l => DotnetCommand.IsMatch(l)).ToArray();
    }

    /// <summary>Writes a follow-up question right above the given line (indented, with //).</summary>
    public void InsertQuestion(int line, string text)
    {
        var l = line >= 1 && line <= Doc.LineCount ? line : 1;
        var indent = Regex.Match(Line(l), @"^[ \t]*").Value;
        // Whitespace, line breaks included, collapses to single spaces, so the question stays on
        // one comment line.
        var comment = indent + "// " + Regex.Replace(text, @"\s+", " ").Trim();
        var at = Doc.GetLineByNumber(l).Offset;
        Doc.Insert(at, comment + NewLine);
        // Selects the new comment without its line break, so it counts as a selected prompt right
        // away.
        _editor.Select(at, comment.Length);
        _editor.ScrollToLine(l);
        _editor.TextArea.Focus();
    }

    private string NewLine => Doc.LineCount > 0 && Doc.GetLineByNumber(1).DelimiterLength == 1 ? "\n" : "\r\n";

    /// <summary>Inserts the answer right after the marked comment line. Returns false when the target is gone.</summary>
    public bool InsertAnswer(string text)
    {
        ClearPreview();
        var anchor = _answerAnchor;
        _answerAnchor = null;
        if (anchor == null || anchor.IsDeleted) return false;

        var target = Doc.GetLineByNumber(anchor.Line);
        var inserted = NewLine + text.Replace("\r\n", "\n").Replace("\n", NewLine);
        Doc.Insert(target.EndOffset, inserted);

        // Offset and length skip the leading line break, so only the answer's own text is
        // highlighted. With NewLine "\r\n" and the answer "a\nb", inserted is "\r\na\r\nb" (7
        // chars), and the highlight starts 2 after the line end with length 5.
        var offset = target.EndOffset + NewLine.Length;
        var length = inserted.Length - NewLine.Length;
        _markers.ShowAiInserted(offset, length);
        // Scrolls to the end first, then to the start, so as much of the answer as fits is shown
        // with its first line visible.
        _editor.ScrollTo(Doc.GetLineByOffset(offset + length).LineNumber, 1);
        _editor.ScrollTo(Doc.GetLineByOffset(offset).LineNumber, 1);
        _editor.TextArea.Focus();
        return true;
    }

    public void ClearMarker()
    {
        ClearPreview();
        _answerAnchor = null;
    }

    // ---------------- live preview of the answer's tail while streaming ----------------

    /// <summary>
    /// Shows the last lines of the answer in a faint box below the target line, together with an
    /// "Esc = Abbrechen" note. Rendering is timer-driven, so the flood of tokens never leads to constant repainting.
    /// </summary>
    public void ShowPreview(string text, string label)
    {
        _previewText = text ?? "";
        _previewLabel = label ?? "";
        // The text is stored first, so a pending tick renders the latest text. This gives at most
        // one render per 100 ms.
        if (_previewTimer != null) return;      // a render tick is already pending
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer?.Stop();
            // One-shot timer: clearing it lets the next ShowPreview schedule a new tick.
            _previewTimer = null;
            RenderPreview();
        };
        _previewTimer.Start();
    }

    private void RenderPreview()
    {
        // With no live target, nothing is previewed.
        if (_answerAnchor == null || _answerAnchor.IsDeleted) return;
        var view = _editor.TextArea.TextView;
        if (_preview == null)
        {
            var layer = AdornerLayer.GetAdornerLayer(view);
            if (layer == null) return;
            _preview = new PreviewAdorner(view);
            layer.Add(_preview);
        }
        var lines = _previewText.Replace("\r", "").Split('\n');
        _preview.Update(_answerAnchor.Line,
            _previewLabel + " schreibt … (Esc = Abbrechen)",
            string.Join("\n", lines.Skip(Math.Max(0, lines.Length - PreviewMaxLines))),
            _editor.FontSize, _editor.FontFamily);
    }

    private void ClearPreview()
    {
        _previewTimer?.Stop();
        _previewTimer = null;
        _previewText = "";
        if (_preview != null)
        {
            // Detach unhooks the view events, which would otherwise keep rearranging a removed
            // adorner.
            AdornerLayer.GetAdornerLayer(_editor.TextArea.TextView)?.Remove(_preview);
            _preview.Detach();
            _preview = null;
        }
    }

    /// <summary>A faint box with a lilac left edge, placed below the target line. Does no hit testing.</summary>
    private sealed class PreviewAdorner : Adorner
    {
        private readonly TextView _view;
        private readonly Border _box;
        private readonly TextBlock _head;
        private readonly TextBlock _text;
        private int _line;

        public PreviewAdorner(TextView view) : base(view)
        {
            _view = view;
            IsHitTestVisible = false;
            _head = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x5C, 0xF6)), FontStyle = FontStyles.Italic };
            _text = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x6A)) };
            var stack = new StackPanel();
            stack.Children.Add(_head);
            stack.Children.Add(_text);
            _box = new Border
            {
                Child = stack,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x5C, 0xF6)),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xF6, 0xF3, 0xFD)),
                Padding = new Thickness(6, 0, 6, 2)
            };
            AddVisualChild(_box);
            // Rearranges on scroll and relayout, so the box follows its line.
            view.ScrollOffsetChanged += OnViewChanged;
            view.VisualLinesChanged += OnViewChanged;
        }

        public void Detach()
        {
            _view.ScrollOffsetChanged -= OnViewChanged;
            _view.VisualLinesChanged -= OnViewChanged;
        }

        private void OnViewChanged(object? sender, EventArgs e) => InvalidateArrange();

        public void Update(int line, string head, string text, double fontSize, FontFamily font)
        {
            _line = line;
            _head.Text = head;
            _text.Text = text;
            _head.FontFamily = _text.FontFamily = font;
            _head.FontSize = _text.FontSize = fontSize;
            InvalidateMeasure();
            InvalidateArrange();
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _box;

        protected override Size MeasureOverride(Size constraint)
        {
            _box.Measure(new Size(Math.Max(0, _view.ActualWidth), double.PositiveInfinity));
            return new Size(_view.ActualWidth, _view.ActualHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var y = -10000d;    // far away when the target line doesn't exist
            if (_view.Document != null && _line >= 1 && _line <= _view.Document.LineCount)
                y = _view.GetVisualTopByDocumentLine(_line) + _view.DefaultLineHeight - _view.ScrollOffset.Y;
            _box.Arrange(new Rect(0, y, Math.Max(0, _view.ActualWidth), _box.DesiredSize.Height));
            return finalSize;
        }
    }
}
