namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Where an anchor goes when text is inserted exactly at its offset.</summary>
public enum AnchorMovementType
{
    /// <summary>Like BeforeInsertion.</summary>
    Default,
    /// <summary>The anchor stays before the inserted text.</summary>
    BeforeInsertion,
    /// <summary>The anchor moves behind the inserted text.</summary>
    AfterInsertion
}

/// <summary>
/// A position in a <see cref="TextDocument"/> that moves with edits. When the text on both sides of
/// it is removed, it is deleted (IsDeleted) unless SurviveDeletion is set; a deleted anchor keeps the
/// offset where its text was removed and no longer moves.
/// </summary>
public sealed class TextAnchor
{
    readonly TextDocument _document;
    int _offset;

    internal TextAnchor(TextDocument document, int offset)
    {
        _document = document;
        _offset = offset;
    }

    public int Offset => _offset;
    public int Line => _document.GetLocation(Math.Min(_offset, _document.TextLength)).Line;
    public bool IsDeleted { get; private set; }
    public AnchorMovementType MovementType { get; set; }
    public bool SurviveDeletion { get; set; }

    /// <summary>Follows the replacement of removed characters at offset by inserted ones.</summary>
    internal void Update(int offset, int removed, int inserted)
    {
        if (IsDeleted || _offset < offset) return;
        if (_offset > offset && _offset < offset + removed)
        {
            if (!SurviveDeletion)
            {
                IsDeleted = true;
                _offset = offset;
                return;
            }
            _offset = offset;
        }
        if (_offset == offset)
        {
            if (MovementType == AnchorMovementType.AfterInsertion) _offset += inserted;
        }
        else _offset += inserted - removed;
    }
}
