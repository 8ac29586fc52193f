using ICSharpCode.AvalonEdit.Document;
using Xunit;

namespace Tests;

/// <summary>The document rules of the AvalonEdit stand-in that the Coder's editor relies on.</summary>
public class AvalonEditTests
{
    // "\r\n", "\n" and "\r" mixed; the text ends with a break, so the last line is empty.
    const string Mixed = "ab\r\ncd\nef\rg\n";

    [Fact]
    public void Lines_AreFoundByNumberAndOffset_WithMixedLineEnds()
    {
        TextDocument doc = new(Mixed);
        Assert.Equal(5, doc.LineCount);
        var lines = doc.Lines.Select(l => (l.LineNumber, l.Offset, l.Length, l.DelimiterLength)).ToArray();
        Assert.Equal(new[] { (1, 0, 2, 2), (2, 4, 2, 1), (3, 7, 2, 1), (4, 10, 1, 1), (5, 12, 0, 0) }, lines);
        Assert.Equal(6, doc.GetLineByNumber(2).EndOffset);
        Assert.Equal("ef", doc.GetText(doc.GetLineByNumber(3)));
        // An offset inside a line break (also between "\r" and "\n") belongs to that break's line.
        int[] lineOfOffset = Enumerable.Range(0, doc.TextLength + 1).Select(o => doc.GetLineByOffset(o).LineNumber).ToArray();
        Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 3, 3, 3, 4, 4, 5 }, lineOfOffset);
        Assert.Equal(1, new TextDocument("").LineCount);
        Assert.Throws<ArgumentOutOfRangeException>(() => doc.GetLineByNumber(6));
        Assert.Throws<ArgumentOutOfRangeException>(() => doc.GetLineByOffset(doc.TextLength + 1));
    }

    [Fact]
    public void Locations_AreOneBased_AndRoundTrip()
    {
        TextDocument doc = new(Mixed);
        Assert.Equal(new TextLocation(1, 1), doc.GetLocation(0));
        Assert.Equal(new TextLocation(2, 3), doc.GetLocation(6));
        Assert.Equal(new TextLocation(5, 1), doc.GetLocation(doc.TextLength));
        foreach (DocumentLine line in doc.Lines)
            for (int o = line.Offset; o <= line.EndOffset; o++)
                Assert.Equal(o, doc.GetOffset(doc.GetLocation(o)));
        // A column past the line's end gives the end of the line, not the next line.
        Assert.Equal(6, doc.GetOffset(new TextLocation(2, 40)));
        Assert.Equal(4, doc.GetOffset(2, 0));
    }

    [Fact]
    public void Edits_UpdateTextLinesAndRaiseChanged()
    {
        TextDocument doc = new("one\ntwo");
        DocumentChangeEventArgs seen = null;
        doc.Changed += (_, e) => seen = e;
        doc.Insert(4, "new\r\n");
        Assert.Equal("one\nnew\r\ntwo", doc.Text);
        Assert.Equal(3, doc.LineCount);
        Assert.Equal(9, doc.GetLineByNumber(3).Offset);
        doc.Replace(new TextSegment { StartOffset = 0, Length = 3 }, "1");
        Assert.Equal((0, "one", "1"), (seen.Offset, seen.RemovedText, seen.InsertedText));
        Assert.Equal('n', doc.GetCharAt(2));
        Assert.Equal("new", doc.GetText(2, 3));
        doc.Replace(1, 5, "");
        Assert.Equal(2, doc.LineCount);
        Assert.Throws<ArgumentOutOfRangeException>(() => doc.Replace(5, 10, "x"));
    }

    static TextAnchor Anchor(TextDocument doc, int offset, AnchorMovementType type, bool survive = false)
    {
        TextAnchor a = doc.CreateAnchor(offset);
        a.MovementType = type;
        a.SurviveDeletion = survive;
        return a;
    }

    [Fact]
    public void Anchors_MoveWithInsertions_ByMovementType()
    {
        TextDocument doc = new("a\nbreak here\nc");
        TextAnchor after = Anchor(doc, 2, AnchorMovementType.AfterInsertion);
        TextAnchor before = Anchor(doc, 2, AnchorMovementType.BeforeInsertion);
        TextAnchor later = Anchor(doc, 8, AnchorMovementType.Default);
        // A line break typed at the line start: the breakpoint stays with its text.
        doc.Insert(2, "\n");
        Assert.Equal((3, 3), (after.Offset, after.Line));
        Assert.Equal((2, 2), (before.Offset, before.Line));
        Assert.Equal(9, later.Offset);
        doc.Insert(9, "XY");
        Assert.Equal(9, later.Offset);
        doc.Insert(0, "//");
        Assert.Equal((5, 4, 11), (after.Offset, before.Offset, later.Offset));
        // Joining the line with the one above moves the anchor to that line.
        doc.Remove(4, 1);
        Assert.Equal((4, 2), (after.Offset, after.Line));
        Assert.False(after.IsDeleted);
    }

    [Fact]
    public void Anchors_AreDeleted_WhenTheTextAroundThemIsRemoved()
    {
        TextDocument doc = new("keep\nline two\nend");
        TextAnchor gone = Anchor(doc, 7, AnchorMovementType.AfterInsertion);
        TextAnchor survivor = Anchor(doc, 7, AnchorMovementType.AfterInsertion, survive: true);
        TextAnchor atStart = Anchor(doc, 5, AnchorMovementType.BeforeInsertion);
        TextAnchor atEnd = Anchor(doc, 14, AnchorMovementType.BeforeInsertion);
        doc.Replace(5, 9, "X");     // "line two\n" -> "X"
        Assert.True(gone.IsDeleted);
        Assert.False(survivor.IsDeleted);
        Assert.Equal(6, survivor.Offset);   // moved to the edit, then behind the inserted "X"
        Assert.Equal((5, false), (atStart.Offset, atStart.IsDeleted));
        Assert.Equal((6, 2), (atEnd.Offset, atEnd.Line));
        // A deleted anchor no longer moves.
        doc.Insert(0, "more ");
        Assert.Equal(5, gone.Offset);
        Assert.Equal(11, survivor.Offset);
    }
}
