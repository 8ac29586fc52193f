// A plain stand-in for the AvalonEdit editor control (NuGet does not serve it here), written from
// the members that Coder calls and nothing more. TextDocument (namespace Document) does the real
// text work; TextEditor shows and edits it through a WPF TextBox, draws background renderers under
// the text and hosts left margins; completion and overload hints are simple popups. No syntax
// highlighting, folding or search.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit;

/// <summary>A position in the text view, as a line/column location.</summary>
public readonly record struct TextViewPosition(TextLocation Location);

/// <summary>The editor control: a <see cref="TextArea"/> editing a <see cref="TextDocument"/>.</summary>
public class TextEditor : ContentControl
{
    public static readonly RoutedEvent MouseHoverEvent = EventManager.RegisterRoutedEvent(
        nameof(MouseHover), RoutingStrategy.Bubble, typeof(MouseEventHandler), typeof(TextEditor));
    public static readonly RoutedEvent MouseHoverStoppedEvent = EventManager.RegisterRoutedEvent(
        nameof(MouseHoverStopped), RoutingStrategy.Bubble, typeof(MouseEventHandler), typeof(TextEditor));

    readonly DispatcherTimer _hoverTimer;
    Point _hoverStart;
    bool _hovering;

    public TextEditor()
    {
        TextArea = new TextArea();
        TextArea.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Content = TextArea;
        Background = Brushes.White;
        FontFamily = new FontFamily("Consolas");
        FontSize = 13;
        IsTabStop = false;
        _hoverTimer = new(DispatcherPriority.Normal) { Interval = SystemParameters.MouseHoverTime };
        _hoverTimer.Tick += OnHoverTick;
        AddHandler(MouseMoveEvent, new MouseEventHandler(OnMouseMoveForHover), true);
        MouseLeave += (_, e) => StopHover(e);
    }

    public TextArea TextArea { get; }

    public TextDocument Document => TextArea.Document;
    public string Text => Document.Text;
    public bool IsReadOnly => TextArea.Box.IsReadOnly;
    public int CaretOffset => TextArea.Caret.Offset;
    public int SelectionStart => TextArea.Box.SelectionStart;
    public int SelectionLength => TextArea.Box.SelectionLength;

    public void Select(int start, int length) => TextArea.Box.Select(start, length);

    /// <summary>Raised when the mouse rests over the editor for the system's hover time.</summary>
    public event MouseEventHandler MouseHover
    {
        add => AddHandler(MouseHoverEvent, value);
        remove => RemoveHandler(MouseHoverEvent, value);
    }

    /// <summary>Raised when the mouse moves or leaves after a MouseHover.</summary>
    public event MouseEventHandler MouseHoverStopped
    {
        add => AddHandler(MouseHoverStoppedEvent, value);
        remove => RemoveHandler(MouseHoverStoppedEvent, value);
    }

    /// <summary>The text position under a point relative to this editor, or null when no character is there.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        TextBox box = TextArea.Box;
        int offset = box.GetCharacterIndexFromPoint(TranslatePoint(point, box), false);
        if (offset < 0 || offset > Document.TextLength) return null;
        return new TextViewPosition(Document.GetLocation(offset));
    }

    public void ScrollToLine(int line) => ScrollTo(line, -1);

    /// <summary>Scrolls the least needed to show the line (and the column, when it is 1 or more).</summary>
    public void ScrollTo(int line, int column)
    {
        TextBox box = TextArea.Box;
        line = Math.Clamp(line, 1, Document.LineCount);
        box.UpdateLayout();
        double h = TextArea.TextView.DefaultLineHeight, top = (line - 1) * h;
        if (top < box.VerticalOffset) box.ScrollToVerticalOffset(top);
        else if (top + h > box.VerticalOffset + box.ViewportHeight) box.ScrollToVerticalOffset(top + h - box.ViewportHeight);
        if (column == 1) box.ScrollToHorizontalOffset(0);
        else if (column > 1)
        {
            Rect r = box.GetRectFromCharacterIndex(Document.GetOffset(line, column));
            if (!r.IsEmpty && r.X < 0) box.ScrollToHorizontalOffset(box.HorizontalOffset + r.X);
            else if (!r.IsEmpty && r.X > box.ViewportWidth) box.ScrollToHorizontalOffset(box.HorizontalOffset + r.X - box.ViewportWidth + h);
        }
        box.UpdateLayout();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.Box.Focus();
    }

    void OnMouseMoveForHover(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        bool near = Math.Abs(p.X - _hoverStart.X) <= SystemParameters.MouseHoverWidth
                    && Math.Abs(p.Y - _hoverStart.Y) <= SystemParameters.MouseHoverHeight;
        if (near && (_hovering || _hoverTimer.IsEnabled)) return;
        StopHover(e);
        _hoverStart = p;
        _hoverTimer.Start();
    }

    void OnHoverTick(object? sender, EventArgs e)
    {
        _hoverTimer.Stop();
        if (!IsMouseOver) return;
        _hovering = true;
        RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = MouseHoverEvent });
    }

    void StopHover(MouseEventArgs e)
    {
        _hoverTimer.Stop();
        if (!_hovering) return;
        _hovering = false;
        RaiseEvent(new MouseEventArgs(e.MouseDevice, e.Timestamp) { RoutedEvent = MouseHoverStoppedEvent });
    }
}
