using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The caret of a <see cref="TextArea"/> (the TextBox's caret).</summary>
public sealed class Caret
{
    readonly TextArea _area;
    int _last;

    internal Caret(TextArea area) => _area = area;

    /// <summary>Setting it moves the caret and clears the selection.</summary>
    public int Offset
    {
        get => _area.Box.CaretIndex;
        set { _area.Box.CaretIndex = Math.Clamp(value, 0, _area.Document.TextLength); Check(); }
    }

    public int Line => _area.Document.GetLocation(Math.Min(Offset, _area.Document.TextLength)).Line;

    public event EventHandler? PositionChanged;

    /// <summary>Raises PositionChanged if the caret moved since the last call.</summary>
    internal void Check()
    {
        int offset = Offset;
        if (offset == _last) return;
        _last = offset;
        PositionChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A margin left of the text; it is given the <see cref="Rendering.TextView"/> when added to LeftMargins.</summary>
public abstract class AbstractMargin : FrameworkElement
{
    TextView? _textView;

    public TextView? TextView
    {
        get => _textView;
        internal set
        {
            if (_textView == value) return;
            TextView? old = _textView;
            _textView = value;
            OnTextViewChanged(old, value);
        }
    }

    protected virtual void OnTextViewChanged(TextView? oldTextView, TextView? newTextView) { }
}

/// <summary>
/// The editing area: left margins beside the <see cref="Rendering.TextView"/>, which holds a TextBox.
/// The TextBox and the <see cref="TextDocument"/> are kept equal in both directions: typing becomes
/// a document change (so anchors move), and a document change is applied to the TextBox with the
/// caret and selection moved along.
/// </summary>
public sealed class TextArea : Border
{
    readonly StackPanel _margins = new() { Orientation = Orientation.Horizontal };
    readonly TextDocument _document = new();
    bool _syncing, _entering;
    int _changes, _changesAtEntering;

    internal TextArea()
    {
        Box = new TextBox
        {
            AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsReadOnlyCaretVisible = true, FocusVisualStyle = null
        };
        TextView = new TextView(Box) { Document = _document };
        Caret = new Caret(this);
        DockPanel root = new();
        DockPanel.SetDock(_margins, Dock.Left);
        root.Children.Add(_margins);
        root.Children.Add(new AdornerDecorator { Child = TextView, ClipToBounds = true });
        Child = root;
        Focusable = true;

        ObservableCollection<UIElement> margins = [];
        margins.CollectionChanged += OnMarginsChanged;
        LeftMargins = margins;
        _document.Changed += OnDocumentChanged;
        Box.TextChanged += OnBoxTextChanged;
        Box.SelectionChanged += (_, _) => { if (!_syncing) Caret.Check(); };
        Box.PreviewTextInput += OnPreviewTextInput;
        Box.AddHandler(TextInputEvent, new TextCompositionEventHandler(OnTextInput), true);
    }

    internal TextBox Box { get; }
    public TextView TextView { get; }
    public Caret Caret { get; }
    public IList<UIElement> LeftMargins { get; }

    /// <summary>Raised before typed text goes in; setting Handled stops it.</summary>
    public event TextCompositionEventHandler? TextEntering;
    /// <summary>Raised after typed text went in (document and caret already updated).</summary>
    public event TextCompositionEventHandler? TextEntered;

    public TextDocument Document => _document;

    void OnMarginsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (UIElement old in _margins.Children)
            if (old is AbstractMargin m && !LeftMargins.Contains(old)) m.TextView = null;
        _margins.Children.Clear();
        foreach (UIElement margin in LeftMargins)
        {
            _margins.Children.Add(margin);
            if (margin is AbstractMargin m) m.TextView = TextView;
        }
    }

    // Typing: the TextBox changed, the document follows with the same change.
    void OnBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        string text = Box.Text;
        _syncing = true;
        try
        {
            if (e.Changes.Count == 1)
            {
                TextChange c = e.Changes.First();
                if (c.Offset + c.RemovedLength <= _document.TextLength && c.Offset + c.AddedLength <= text.Length)
                    _document.Replace(c.Offset, c.RemovedLength, text.Substring(c.Offset, c.AddedLength));
            }
            if (_document.Text != text)
            {
                // Several changes at once: replace what differs between common start and end.
                string old = _document.Text;
                int max = Math.Min(old.Length, text.Length), p = 0, s = 0;
                while (p < max && old[p] == text[p]) p++;
                while (s < max - p && old[^(s + 1)] == text[^(s + 1)]) s++;
                _document.Replace(p, old.Length - p - s, text.Substring(p, text.Length - p - s));
            }
        }
        finally { _syncing = false; }
        Caret.Check();
    }

    // A document change made through the API goes into the TextBox; caret and selection move along.
    void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        _changes++;
        TextView.InvalidateVisualLines();
        if (_syncing) return;
        int Map(int p) => p <= e.Offset ? p
            : p >= e.Offset + e.RemovalLength ? p + e.InsertionLength - e.RemovalLength
            : e.Offset + e.InsertionLength;
        int caret = Box.CaretIndex, start = Box.SelectionStart, end = start + Box.SelectionLength;
        bool readOnly = Box.IsReadOnly;
        _syncing = true;
        try
        {
            Box.IsReadOnly = false;
            Box.Select(e.Offset, e.RemovalLength);
            Box.SelectedText = e.InsertedText;
            if (Box.Text != _document.Text) Box.Text = _document.Text;
            if (end > start) Box.Select(Map(start), Map(end) - Map(start));
            else Box.CaretIndex = Map(caret);
        }
        finally
        {
            Box.IsReadOnly = readOnly;
            _syncing = false;
        }
        Caret.Check();
    }

    void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        _entering = false;
        if (Box.IsReadOnly || string.IsNullOrEmpty(e.Text)) return;
        TextEntering?.Invoke(this, e);
        _entering = !e.Handled;
        _changesAtEntering = _changes;
    }

    // Runs after the TextBox inserted the text (its class handler comes first); should the TextBox
    // have queued the insertion instead, TextEntered waits until the queue has run.
    void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_entering) return;
        _entering = false;
        if (_changes != _changesAtEntering) Entered();
        else Dispatcher.BeginInvoke(DispatcherPriority.Background, Entered);

        void Entered()
        {
            Caret.Check();
            TextEntered?.Invoke(this, e);
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) Box.Focus();
    }
}
