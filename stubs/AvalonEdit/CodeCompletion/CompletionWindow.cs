/*
 * Shows the editor's completion list and parameter hints as popups placed at a text offset.
 * CompletionWindowBase hooks the text area's keys, caret, document changes and focus in Show,
 * unhooks them when it closes, and hands each event to the subclasses through its virtual methods.
 * CompletionWindow sends the text from its start offset to the caret to CompletionList, which
 * filters the entries and selects the best one; committing replaces that span with the selected
 * entry. OverloadInsightWindow shows the provider's current overload and switches between
 * overloads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

/// <summary>An entry of a <see cref="CompletionWindow"/>.</summary>
public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    /// <summary>What the list shows (a string or an element).</summary>
    object Content { get; }
    /// <summary>What is shown beside the list while the entry is selected.</summary>
    object Description { get; }
    double Priority { get; }
    /// <summary>Puts the entry into the text in place of completionSegment.</summary>
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

/// <summary>The overloads shown by an <see cref="OverloadInsightWindow"/>.</summary>
public interface IOverloadProvider : INotifyPropertyChanged
{
    int SelectedIndex { get; set; }
    int Count { get; }
    string CurrentIndexText { get; }
    object CurrentHeader { get; }
    object CurrentContent { get; }
}

/// <summary>
/// A popup at a text offset of a <see cref="TextArea"/>. It takes no focus: while open it reads the
/// text area's keys, follows its caret, and closes when the text area loses the keyboard focus.
/// </summary>
public abstract class CompletionWindowBase : Popup
{
    /// <summary>
    /// In this stub the window is a WPF Popup that never takes the focus, unlike AvalonEdit, where
    /// CompletionWindowBase is a Window.
    /// </summary>
    protected CompletionWindowBase(TextArea textArea)
    {
        TextArea = textArea;
        StartOffset = textArea.Caret.Offset;
        PlacementTarget = textArea.TextView;
        Placement = PlacementMode.Bottom;
        StaysOpen = true;
    }

    public TextArea TextArea { get; }
    public int StartOffset { get; set; }

    public void Show()
    {
        if (IsOpen) return;
        PlacementRectangle = TextArea.TextView.GetCharRect(StartOffset);
        if (Child is FrameworkElement child) child.MinWidth = MinWidth;
        TextArea.PreviewKeyDown += OnTextAreaKeyDown;
        TextArea.Caret.PositionChanged += OnCaretChanged;
        TextArea.Document.Changed += OnDocumentChanged;
        TextArea.LostKeyboardFocus += OnLostFocus;
        IsOpen = true;
        OnShown();
    }

    public void Close() => IsOpen = false;

    protected override void OnClosed(EventArgs e)
    {
        TextArea.PreviewKeyDown -= OnTextAreaKeyDown;
        TextArea.Caret.PositionChanged -= OnCaretChanged;
        TextArea.Document.Changed -= OnDocumentChanged;
        TextArea.LostKeyboardFocus -= OnLostFocus;
        base.OnClosed(e);
    }

    protected virtual void OnShown() { }
    protected virtual void OnTextAreaKey(KeyEventArgs e) { }
    protected virtual void OnCaretMoved() { }

    void OnTextAreaKeyDown(object sender, KeyEventArgs e)
    {
        if (!e.Handled) OnTextAreaKey(e);
    }

    void OnCaretChanged(object? sender, EventArgs e) => OnCaretMoved();

    // Text changed before the start offset moves it.
    void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (e.Offset >= StartOffset) return;
        StartOffset = StartOffset >= e.Offset + e.RemovalLength
            ? StartOffset + e.InsertionLength - e.RemovalLength : e.Offset + e.InsertionLength;
    }

    void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not DependencyObject d || !TextArea.IsAncestorOf(d)) Close();
    }
}

/// <summary>
/// The list of a <see cref="CompletionWindow"/>: the entries whose text contains the typed text,
/// and the selected entry's description beside them.
/// </summary>
public sealed class CompletionList : DockPanel
{
    readonly ObservableCollection<ICompletionData> _data = [];
    readonly ListCollectionView _view;
    readonly ContentControl _description = new() { MaxWidth = 520, Margin = new Thickness(8, 4, 8, 4) };
    string _filter = "";

    public CompletionList()
    {
        _view = new(_data) { Filter = o => ((ICompletionData)o).Text.Contains(_filter, StringComparison.OrdinalIgnoreCase) };
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty,
            new Binding { Path = new PropertyPath("(0)", typeof(ICompletionData).GetProperty(nameof(ICompletionData.Content))) });
        Style itemStyle = new(typeof(ListBoxItem));
        itemStyle.Setters.Add(new Setter(FocusableProperty, false));
        ListBox = new ListBox
        {
            ItemsSource = _view, ItemTemplate = new DataTemplate { VisualTree = presenter }, ItemContainerStyle = itemStyle,
            MaxHeight = 220, Focusable = false, BorderThickness = new Thickness(0)
        };
        ListBox.SelectionChanged += (_, _) =>
        {
            _description.Content = SelectedItem?.Description;
            _description.Visibility = _description.Content == null ? Visibility.Collapsed : Visibility.Visible;
        };
        SetDock(ListBox, Dock.Left);
        Children.Add(ListBox);
        Children.Add(_description);
    }

    public IList<ICompletionData> CompletionData => _data;
    public ListBox ListBox { get; }

    public ICompletionData? SelectedItem => ListBox.SelectedItem as ICompletionData;

    /// <summary>Shows only the entries containing text and selects the best: exact, then same start, then higher priority.</summary>
    public void SelectItem(string text)
    {
        _filter = text ?? "";
        _view.Refresh();
        ICompletionData? best = null;
        int bestRank = -1;
        foreach (ICompletionData data in _view)
        {
            int rank = data.Text == _filter ? 3
                : data.Text.StartsWith(_filter, StringComparison.Ordinal) ? 2
                : data.Text.StartsWith(_filter, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (rank > bestRank || rank == bestRank && data.Priority > best!.Priority) { best = data; bestRank = rank; }
        }
        Select(best);
    }

    internal void Select(ICompletionData? data)
    {
        ListBox.SelectedItem = data;
        if (data != null) ListBox.ScrollIntoView(data);
    }
}

/// <summary>
/// The completion popup below StartOffset. Typing filters it (the text from StartOffset to the caret);
/// Up/Down/PageUp/PageDown choose, Enter, Tab or a double click completes, Esc closes.
/// </summary>
public sealed class CompletionWindow : CompletionWindowBase
{
    public CompletionWindow(TextArea textArea) : base(textArea)
    {
        CompletionList = new CompletionList();
        CompletionList.ListBox.MouseDoubleClick += (_, e) => Commit(e);
        Child = new Border
        {
            Child = CompletionList, Background = Brushes.White,
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1)
        };
    }

    public CompletionList CompletionList { get; }

    /// <summary>Close when the caret comes back to StartOffset.</summary>
    public bool CloseWhenCaretAtBeginning { get; set; }

    protected override void OnShown()
    {
        if (CompletionList.SelectedItem == null && CompletionList.ListBox.HasItems)
            CompletionList.Select(CompletionList.ListBox.Items[0] as ICompletionData);
    }

    protected override void OnCaretMoved()
    {
        int caret = TextArea.Caret.Offset;
        if (caret < StartOffset || caret == StartOffset && CloseWhenCaretAtBeginning || caret > TextArea.Document.TextLength)
        {
            Close();
            return;
        }
        CompletionList.SelectItem(TextArea.Document.GetText(StartOffset, caret - StartOffset));
    }

    protected override void OnTextAreaKey(KeyEventArgs e)
    {
        ListBox list = CompletionList.ListBox;
        int step = e.Key switch { Key.Down => 1, Key.Up => -1, Key.PageDown => 8, Key.PageUp => -8, _ => 0 };
        if (step != 0 && list.Items.Count > 0)
        {
            CompletionList.Select(list.Items[Math.Clamp(list.SelectedIndex + step, 0, list.Items.Count - 1)] as ICompletionData);
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Tab) Commit(e);
        else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }

    void Commit(RoutedEventArgs e)
    {
        ICompletionData? data = CompletionList.SelectedItem;
        if (data == null) return;
        e.Handled = true;
        Close();
        int end = Math.Clamp(TextArea.Caret.Offset, StartOffset, TextArea.Document.TextLength);
        data.Complete(TextArea, new TextSegment { StartOffset = StartOffset, Length = end - StartOffset }, e);
    }
}

/// <summary>
/// The parameter hint above the caret: the provider's index text (when there are several overloads),
/// header and content. Up/Down switch overloads, Esc closes.
/// </summary>
public sealed class OverloadInsightWindow : CompletionWindowBase
{
    readonly TextBlock _index = new() { Margin = new Thickness(0, 0, 6, 0), Foreground = Brushes.Gray };
    readonly ContentControl _header = new(), _content = new();
    IOverloadProvider? _provider;

    public OverloadInsightWindow(TextArea textArea) : base(textArea)
    {
        Placement = PlacementMode.Top;
        StackPanel top = new() { Orientation = Orientation.Horizontal };
        top.Children.Add(_index);
        top.Children.Add(_header);
        StackPanel panel = new();
        panel.Children.Add(top);
        panel.Children.Add(_content);
        Child = new Border
        {
            Child = panel, Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3)),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(6, 3, 6, 3)
        };
    }

    /// <summary>Close when the caret moves before StartOffset.</summary>
    public bool CloseAutomatically { get; set; } = true;

    public IOverloadProvider? Provider
    {
        get => _provider;
        set
        {
            if (_provider != null) _provider.PropertyChanged -= OnProviderChanged;
            _provider = value;
            if (_provider != null) _provider.PropertyChanged += OnProviderChanged;
            Refresh(null);
        }
    }

    void OnProviderChanged(object? sender, PropertyChangedEventArgs e) => Refresh(e.PropertyName);

    // Reads only what changed: the provider builds new elements on every read.
    void Refresh(string? property)
    {
        if (_provider == null) return;
        bool all = string.IsNullOrEmpty(property);
        if (all || property is nameof(IOverloadProvider.CurrentIndexText) or nameof(IOverloadProvider.Count))
        {
            _index.Text = "▲ " + _provider.CurrentIndexText + " ▼";
            _index.Visibility = _provider.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (all || property == nameof(IOverloadProvider.CurrentHeader)) _header.Content = _provider.CurrentHeader;
        if (all || property == nameof(IOverloadProvider.CurrentContent)) _content.Content = _provider.CurrentContent;
    }

    protected override void OnCaretMoved()
    {
        if (CloseAutomatically && TextArea.Caret.Offset < StartOffset) Close();
    }

    protected override void OnTextAreaKey(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        else if (_provider is { Count: > 1 } p && e.Key is Key.Up or Key.Down)
        {
            p.SelectedIndex = (p.SelectedIndex + (e.Key == Key.Down ? 1 : -1) + p.Count) % p.Count;
            e.Handled = true;
        }
    }
}
