/*
 * Checks the table model. KeyHoleTableCodec encodes cells, builds diffs and compares format lists.
 * LiveTable applies diffs and shapes to keep a listener's copy of a table and its formats.
 * TableOfData has its own diff, update, growth and JSON form. A codec diff carries only changed
 * cells, so applying it to the old table must give the new one, and cells that leave the table are
 * sent as empty. Tables are limited to 1000 rows and 100 columns: the codec throws past that, and
 * LiveTable drops or clamps.
 */
namespace KeyHoleDataModel.Tests;

public class TableCodecTests
{
    [Fact]
    public void CellsEncodeByKind()
    {
        var when = new DateTime(2026, 3, 1);
        // Numbers and dates go as kind f, a date as its OLE Automation number; a boolean goes as
        // the text TRUE with kind s, and null is kind e with no value.
        Assert.Equal(("f", (object)3.0), Pair(KeyHoleTableCodec.Cell(0, 0, 3)));
        Assert.Equal(("f", (object)when.ToOADate()), Pair(KeyHoleTableCodec.Cell(0, 0, when)));
        Assert.Equal(("s", (object)"TRUE"), Pair(KeyHoleTableCodec.Cell(0, 0, true)));
        Assert.Equal(("s", (object)"x"), Pair(KeyHoleTableCodec.Cell(0, 0, "x")));
        Assert.Equal(("e", (object)null), Pair(KeyHoleTableCodec.Cell(0, 0, null)));
        // SameValue treats int 1 and double 1.0 as equal but an empty string as different from
        // null.
        Assert.True(KeyHoleTableCodec.SameValue(1, 1.0));
        Assert.False(KeyHoleTableCodec.SameValue("", null));
    }

    static (string, object) Pair(TableElement e) => (e.t, e.v);

    [Fact]
    public void DiffAppliedToTheListenersTableGivesThePublishersTable()
    {
        var first = new object[,] { { "a", 1.0, null }, { "b", 2.0, 3.0 } };
        var second = new object[,] { { "a", 5.0 }, { null, 2.0 }, { "c", null } };
        var table = new LiveTable();

        // From null, every non-empty cell is sent: 6 cells minus the one null gives 5.
        var all = KeyHoleTableCodec.Diff(null, first);
        Assert.Equal(5, all.Count);   // empty cells of a first table are not sent
        table.Apply(new TableData { nm = "t", els = all, shape = new() { 2, 3 } });
        // Empty cells read back as empty strings, so the null at (0,2) shows as "".
        Assert.Equal(new object[,] { { "a", 1.0, "" }, { "b", 2.0, 3.0 } }, table.ToArray());

        var diff = KeyHoleTableCodec.Diff(first, second);
        // (0,1) and (1,0) changed, (2,0) is new, (1,2) fell outside the table
        Assert.Equal(new[] { (0, 1), (1, 0), (2, 0), (1, 2) }, diff.Select(e => (e.r, e.c)));
        // The cell outside the new shape goes out last, as kind e, so the listener clears it.
        Assert.Equal("e", diff.Last().t);
        table.Apply(new TableData { nm = "t", els = diff, shape = new() { 3, 2 } });
        Assert.Equal(new object[,] { { "a", 5.0 }, { "", 2.0 }, { "c", "" } }, table.ToArray());
        // Identical contents in separate arrays give an empty diff.
        Assert.Empty(KeyHoleTableCodec.Diff(second, (object[,])second.Clone()));
    }

    [Fact]
    public void TablesPastTheLimitsAreRefused()
    {
        // 1001 rows or 101 columns is one past the limit and throws.
        Assert.Throws<ArgumentException>(() => KeyHoleTableCodec.Diff(null, new object[1001, 1]));
        Assert.Throws<ArgumentException>(() => KeyHoleTableCodec.Diff(null, new object[1, 101]));
    }

    [Fact]
    public void FormatsCompareInOrder()
    {
        var a = new CellFormat { r = 0, c = 0, f = "0.00" };
        var b = new CellFormat { c = 1, f = "@" };
        Assert.True(KeyHoleTableCodec.SameFormats(new() { a, b }, new() { a, b }));
        // Order counts, so the same formats swapped compare unequal; null equals only null, not an
        // empty list.
        Assert.False(KeyHoleTableCodec.SameFormats(new() { a, b }, new() { b, a }));
        Assert.False(KeyHoleTableCodec.SameFormats(null, new()));
        Assert.True(KeyHoleTableCodec.SameFormats(null, null));
    }
}

public class LiveTableTests
{
    static TableElement Cell(int r, int c, object v) => KeyHoleTableCodec.Cell(r, c, v);

    [Fact]
    public void BoundsFollowTheCellsUnlessAShapeHoldsThem()
    {
        var table = new LiveTable();
        // Bounds are one past the highest cell kept, so (4,3) gives 5 by 4; the cells at row 1000
        // and at column -1 are dropped.
        table.Apply(new[] { Cell(0, 0, 1.0), Cell(4, 3, "far"), Cell(1000, 0, "dropped"), Cell(0, -1, "dropped") });
        Assert.Equal((5, 4), (table.Rows, table.Cols));
        // Emptying the far cell shrinks the bounds to the last non-empty cell, (0,0), giving 1 by
        // 1; emptying that gives 0 by 0, yet ToArray still returns one empty cell.
        table.Apply(new[] { Cell(4, 3, null) });
        Assert.Equal((1, 1), (table.Rows, table.Cols));
        table.Apply(new[] { Cell(0, 0, null) });
        Assert.Equal((0, 0), (table.Rows, table.Cols));
        Assert.Equal(new object[,] { { "" } }, table.ToArray());

        // A shape overrides the bounds the cells imply, and a shape above the limits is clamped to
        // 1000 by 100.
        table.Apply(new TableData { nm = "t", els = new() { Cell(0, 0, "x") }, shape = new() { 3, 2 } });
        Assert.Equal((3, 2), (table.Rows, table.Cols));
        table.Apply(new TableData { nm = "t", els = new(), shape = new() { 5000, 5000 } });
        Assert.Equal((1000, 100), (table.Rows, table.Cols));
    }

    [Fact]
    public void FormatsChangeOnlyWhenSentAndStayInTheColumns()
    {
        var table = new LiveTable();
        // The format at column 100 is past the 100-column limit and is dropped, leaving one, and
        // FormatVersion rises to 1 for the formats received.
        table.Apply(new TableData { nm = "t", els = new(), fmt = new() { new CellFormat { c = 0, f = "0.0" }, new CellFormat { c = 100, f = "@" } } });
        Assert.Equal(1, table.FormatVersion);
        Assert.Equal("0.0", Assert.Single(table.Formats).f);
        table.Formats.Clear();
        // Clearing the list returned by Formats does not lose the table's format: after an update
        // with no fmt, one format is still there and FormatVersion stays 1.
        table.Apply(new TableData { nm = "t", els = new() { Cell(0, 0, 1.0) } });
        Assert.Equal(1, table.FormatVersion);
        Assert.Single(table.Formats);
    }

    [Fact]
    public void ACacheCopyRestoresCellsShapeAndFormats()
    {
        var table = new LiveTable();
        table.Apply(new TableData { nm = "t", els = new() { Cell(0, 0, "a"), Cell(1, 1, 2.0) }, shape = new() { 4, 3 }, fmt = new() { new CellFormat { c = 1, f = "0%" } } });
        var asOf = new DateTime(2026, 1, 2, 3, 4, 5);
        var copy = table.ToCache(asOf);
        Assert.Equal(asOf, copy.AsOf);

        var restored = new LiveTable();
        // The target starts with other cells and a larger shape, so LoadCache must replace them
        // all for the arrays to match.
        restored.Apply(new TableData { nm = "old", els = new() { Cell(9, 9, "old") }, shape = new() { 20, 20 } });
        restored.LoadCache(copy);
        Assert.Equal(table.ToArray(), restored.ToArray());
        Assert.Equal("0%", Assert.Single(restored.Formats).f);
    }
}

public class TableOfDataTests
{
    static TableOfData Range(object[,] values) => TableOfDataImpl.MakeTableOfData(values);

    [Fact]
    public void ARangeBecomesTypedCells()
    {
        var table = Range(new object[,] { { 1.5, "x", true } });
        Assert.Equal((1, 3), (table.Rows, table.Cols));
        Assert.Equal(("f", (object)1.5), (table.Value(0, 0).t, table.Value(0, 0).v));
        Assert.Equal(("s", (object)"x"), (table.Value(0, 1).t, table.Value(0, 1).v));
        // The boolean reads back as "Dunno", and index 3 is past the 3 cells.
        Assert.Equal("Dunno", table.ValueAtIndex(2).v);
        Assert.Throws<IndexOutOfRangeException>(() => table.ValueAtIndex(3));
    }

    [Theory]
    [InlineData(2, 3)]
    [InlineData(3, 2)]
    [InlineData(3, 3)]
    public void ADiffUpdatesOneTableIntoTheOther(int rows, int cols)
    {
        // The 2 by 2 start is grown to each shape with new cells r*10+c, and one old cell changes,
        // so all but the 3 unchanged cells differ: for 3 by 3, 9 - 3 = 6.
        var start = new object[,] { { 1.0, "x" }, { 2.0, "y" } };
        var values = new object[rows, cols];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                values[r, c] = r < 2 && c < 2 ? start[r, c] : r * 10.0 + c;
        values[0, 1] = "changed";
        var before = Range(start);
        var after = Range(values);

        var diff = before.Diff(after);
        Assert.Equal(rows * cols - 3, diff.Differences().Count);
        // Update applies the diff and takes the new shape, after which no difference remains.
        Assert.True(before.Update(diff));
        Assert.Equal((rows, cols), (before.Rows, before.Cols));
        Assert.True(before.Diff(after).Empty);
    }

    [Fact]
    public void ADiffToASmallerTableEmptiesTheCellsThatAreGone()
    {
        var before = Range(new object[,] { { 1.0, "x", 3.0 }, { 2.0, "y", 4.0 }, { 5.0, "z", 6.0 } });
        var diff = before.Diff(Range(new object[,] { { 1.0, "x" }, { 2.0, "y" } }));
        // Shrinking 3 by 3 to 2 by 2 sends the 5 cells outside as empty; the pairs are sorted
        // here, so any output order passes.
        Assert.Equal(new[] { (0, 2), (1, 2), (2, 0), (2, 1), (2, 2) }, diff.Differences().Select(e => (e.r, e.c)).OrderBy(p => p));
        Assert.All(diff.Differences(), e => Assert.Equal("e", e.t));
    }

    [Fact]
    public void AGrownTableHasEmptyCells()
    {
        var table = Range(new object[,] { { 1.0 } });
        // Growing to 2 by 2 fills the new cells as kind e, so against a full 2 by 2 table three
        // cells differ: (0,1), (1,0) and (1,1).
        table.Modify_table(2, 2);
        Assert.Equal("e", table.Value(1, 1).t);
        Assert.Equal(3, table.Diff(Range(new object[,] { { 1.0, "x" }, { 2.0, "y" } })).Differences().Count);
    }

    [Fact]
    public void JsonRoundTripKeepsTheCells()
    {
        var table = Range(new object[,] { { 1.0, "x" }, { 2.0, "y" } });
        // The constructor taking serialised JSON rebuilds the table so that no diff remains and a
        // second serialisation gives the same text.
        var copy = new TableOfData(table.SerializeJson());
        Assert.True(table.Diff(copy).Empty);
        Assert.Equal(2.0, copy.Value(1, 0).v);
        Assert.Equal(table.SerializeJson(), copy.SerializeJson());
    }
}
