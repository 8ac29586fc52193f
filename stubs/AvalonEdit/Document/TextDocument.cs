namespace ICSharpCode.AvalonEdit.Document;

// No WPF type is used in this namespace, so the document runs without WPF.

/// <summary>A span of the text: Offset, Length and EndOffset = Offset + Length.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A plain segment with settable numbers; it does not move with edits.</summary>
public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset => StartOffset + Length;
    int ISegment.Offset => StartOffset;
}

/// <summary>A 1-based line and column.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>
/// One line of the document as it was when the line was looked up: Length excludes the line break,
/// DelimiterLength is 0 (last line), 1 ("\n" or "\r") or 2 ("\r\n").
/// </summary>
public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int number, int offset, int length, int delimiterLength)
    {
        LineNumber = number; Offset = offset; Length = length; DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;
    public int DelimiterLength { get; }
}

/// <summary>Describes one change: at Offset, RemovedText was replaced by InsertedText.</summary>
public sealed class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;
    public string RemovedText { get; } = removedText;
    public string InsertedText { get; } = insertedText;
    public int RemovalLength => RemovedText.Length;
    public int InsertionLength => InsertedText.Length;
}

/// <summary>
/// The editor's text with its lines, locations and anchors. Line breaks may be "\n", "\r\n" or "\r",
/// mixed in one text. Lines are rebuilt after each change (scripts are small).
/// </summary>
public sealed class TextDocument
{
    string _text = "";
    DocumentLine[] _lines = [];
    readonly List<WeakReference<TextAnchor>> _anchors = [];

    public TextDocument() => BuildLines();

    public string Text => _text;

    public int TextLength => _text.Length;
    public int LineCount => _lines.Length;

    /// <summary>The lines in order (LineNumber 1 at index 0).</summary>
    public IList<DocumentLine> Lines => Array.AsReadOnly(_lines);

    /// <summary>Raised after every change, with what was replaced.</summary>
    public event EventHandler<DocumentChangeEventArgs>? Changed;

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount)
            throw new ArgumentOutOfRangeException(nameof(number), number, $"Valid lines are 1 to {LineCount}.");
        return _lines[number - 1];
    }

    /// <summary>The line holding offset; an offset inside a line break belongs to that break's line.</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset);
        int lo = 0, hi = _lines.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (_lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return _lines[lo];
    }

    public TextLocation GetLocation(int offset)
    {
        DocumentLine line = GetLineByOffset(offset);
        return new(line.LineNumber, offset - line.Offset + 1);
    }

    /// <summary>The offset of a location; a column past the line's end gives the line's end.</summary>
    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    public int GetOffset(int line, int column)
    {
        DocumentLine l = GetLineByNumber(line);
        return l.Offset + Math.Clamp(column - 1, 0, l.Length);
    }

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Valid offsets are 0 to {_text.Length - 1}.");
        return _text[offset];
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    /// <summary>
    /// Replaces length characters at offset. Anchors strictly inside the removed text are deleted
    /// (or, with SurviveDeletion, moved to offset); anchors at offset follow their movement type;
    /// anchors at or after the removed text's end move with the text after it.
    /// </summary>
    public void Replace(int offset, int length, string text)
    {
        text ??= "";
        CheckRange(offset, length);
        if (length == 0 && text.Length == 0) return;
        string removed = _text.Substring(offset, length);
        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        BuildLines();
        _anchors.RemoveAll(w => !w.TryGetTarget(out TextAnchor? a) || a.IsDeleted);
        foreach (WeakReference<TextAnchor> w in _anchors)
            if (w.TryGetTarget(out TextAnchor? a)) a.Update(offset, length, text.Length);
        DocumentChangeEventArgs args = new(offset, removed, text);
        Changed?.Invoke(this, args);
    }

    /// <summary>An anchor at offset that moves with later edits (see <see cref="Replace(int,int,string)"/>).</summary>
    public TextAnchor CreateAnchor(int offset)
    {
        CheckOffset(offset);
        TextAnchor anchor = new(this, offset);
        _anchors.Add(new(anchor));
        return anchor;
    }

    void BuildLines()
    {
        List<DocumentLine> lines = [];
        int start = 0, i = 0;
        while (i < _text.Length)
        {
            char c = _text[i];
            if (c != '\n' && c != '\r') { i++; continue; }
            int delimiter = c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2 : 1;
            lines.Add(new(lines.Count + 1, start, i - start, delimiter));
            i += delimiter;
            start = i;
        }
        lines.Add(new(lines.Count + 1, start, _text.Length - start, 0));
        _lines = [.. lines];
    }

    void CheckOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Valid offsets are 0 to {_text.Length}.");
    }

    void CheckRange(int offset, int length)
    {
        CheckOffset(offset);
        if (length < 0 || offset + length > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(length), length, $"The range {offset}+{length} is outside the text of length {_text.Length}.");
    }
}
