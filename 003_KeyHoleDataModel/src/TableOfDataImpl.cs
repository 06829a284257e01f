/*
 * Holds a row-major grid of TableElement cells tagged by t: "s" cells compare as text, "f" cells
 * as numbers, and "e" is the filler this code creates for blank cells. Cells are addressed by row
 * and column or by a flat index where row = idx / Cols. UpdateTable grows the grid as needed and
 * never shrinks it. Diff lists the elements that, replayed through UpdateTable, write the other
 * table's cells into this one. The grid round-trips through JSON via the public Rows, Cols and
 * Data properties, and converts to and from object[,] ranges.
 */
using System.Globalization;
using KeyHoleDataModel;
using Newtonsoft.Json;

public class TableOfDataImpl
{
    public int Rows { get; set; }
    public int Cols { get; set; }

    public bool IsEmpty()
    {
        if ((Rows == 0) || (Cols == 0)) { return true; }
        return false;
    }
    private TableElement[][] _data;
    public TableElement[][] Data { get { return _data; } set { _data = value; } }
    /// <summary>
    /// Leaves Rows and Cols at zero and _data unset; Newtonsoft uses this constructor on
    /// deserialization, then fills Rows, Cols and Data through their setters.
    /// </summary>
    public TableOfDataImpl()
    {
    }
    /// <summary>
    /// Builds new row arrays but copies element references, so both grids share TableElement
    /// objects; a later UpdateTable replaces a slot in one grid only.
    /// </summary>
    public TableOfDataImpl(TableOfDataImpl e)
    {
        Rows = e.Rows;
        Cols = e.Cols;
        _data = new TableElement[Rows][];
        for (int i = 0; i < Rows; i++)
        {
            _data[i] = new TableElement[Cols];
        }
        // Walks the flat index from 0 to Rows*Cols-1 and splits it back into row and column; with
        // 3 columns, index 7 lands at row 2, column 1.
        for (int i = 0; i < e.MaxIndex(); i++)
        {
            int row = IndexToRow(i, Rows, Cols);
            int col = IndexToCol(i, Rows, Cols);
            _data[row][col] = e._data[row][col];
        }
    }

    public TableOfDataImpl(TableOfData e)
    {
        Rows = e.Rows;
        Cols = e.Cols;
        _data = new TableElement[Rows][];
        for (int i = 0; i < Rows; i++)
        {
            _data[i] = new TableElement[Cols];
            for (int j = 0; j < Cols; j++)
            {
                _data[i][j] = e.Value(i, j);
            }
        }
    }

    public TableOfDataImpl(int rows, int columns)
    {
        Rows = rows;
        Cols = columns;
        _data = new TableElement[Rows][];
        for (int i = 0; i < Rows; i++)
        {
            _data[i] = new TableElement[Cols];
            for (int j = 0; j < Cols; j++)
            {
                _data[i][j] = new TableElement();
            }
        }
    }

    /// <summary>
    /// Only grows: a smaller count returns at once, and an equal count rebuilds the same rows.
    /// Existing references move over unchanged, and each new row gets fresh TableElement objects.
    /// </summary>
    public void AddRows(int new_row_count)
    {
        if (new_row_count < Rows)
        {
            return;
        }
        TableElement[][] new_data = new TableElement[new_row_count][];
        for (int i = 0; i < Rows; i++)
        {
            new_data[i] = new TableElement[Cols];
            for (int j = 0; j < Cols; j++)
            {
                new_data[i][j] = _data[i][j];
            }
        }
        for (int i = Rows; i < new_row_count; i++)
        {
            new_data[i] = new TableElement[Cols];
            for (int j = 0; j < Cols; j++)
            {
                new_data[i][j] = new TableElement();
            }
        }
        _data = new_data;
        Rows = new_row_count;
    }

    /// <summary>
    /// Same as AddRows for columns: each row is rebuilt at the new width, old cells first and fresh
    /// TableElement objects after them.
    /// </summary>
    public void AddCols(int new_col_count)
    {
        if (new_col_count < Cols)
        {
            return;
        }
        TableElement[][] new_data = new TableElement[Rows][];
        for (int i = 0; i < Rows; i++)
        {
            new_data[i] = new TableElement[new_col_count];
            for (int j = 0; j < Cols; j++)
            {
                new_data[i][j] = _data[i][j];
            }
            for (int j = Cols; j < new_col_count; j++)
            {
                new_data[i][j] = new TableElement();

            }
        }
        _data = new_data;
        Cols = new_col_count;
    }
    public int MaxIndex()
    {
        return Rows * Cols;
    }

    // The rows that only one of the two tables has: other's cells where other has them, and
    // empty cells where only this table does.
    public List<TableElement> MakeEmptyCellDifferencesByRows(TableOfDataImpl other)
    {
        List<TableElement> diffs = new List<TableElement>();
        // Example: this table 2 by 3 and other 4 by 2 give rows 2 and 3 taken from other, two
        // cells each.
        for (int row = Math.Min(Rows, other.Rows); row < Math.Max(Rows, other.Rows); row++)
        {
            for (int col = 0; col < (row < other.Rows ? other.Cols : Cols); col++)
            {
                diffs.Add(row < other.Rows ? other.Value(row, col) : make_TableElement(row, col, "", "e"));
            }
        }
        return diffs;
    }

    // The same for the columns that only one of the two tables has, in the rows both have.
    public List<TableElement> MakeEmptyCellDifferencesByCols(TableOfDataImpl other)
    {
        List<TableElement> diffs = new List<TableElement>();
        // For the same pair, column 2 exists only here, so rows 0 and 1 each get an "e" element at
        // column 2.
        for (int col = Math.Min(Cols, other.Cols); col < Math.Max(Cols, other.Cols); col++)
        {
            for (int row = 0; row < Math.Min(Rows, other.Rows); row++)
            {
                diffs.Add(col < other.Cols ? other.Value(row, col) : make_TableElement(row, col, "", "e"));
            }
        }
        return diffs;
    }




    /// <summary>
    /// Rows and Cols are taken from the JSON as given; nothing here checks them against the Data
    /// arrays.
    /// </summary>
    public static TableOfDataImpl MakeTableOfDataImplFromJson(string json_string)
    {
        return JsonConvert.DeserializeObject<TableOfDataImpl>(json_string);
    }

    /// <summary>
    /// Integer division, so cols must be non-zero; idx 9 with 4 columns gives row 2.
    /// </summary>
    public static int IndexToRow(int idx, int rows, int cols)
    {
        return idx / cols;
    }
    /// <summary>
    /// The remainder of idx by cols; idx 9 with 4 columns gives column 1.
    /// </summary>
    public static int IndexToCol(int idx, int rows, int cols)
    {
        int row = IndexToRow(idx, rows, cols);
        return idx - (row * cols);
    }

    public TableElement ValueAtIndex(int idx)
    {
        int row = IndexToRow(idx, Rows, Cols);
        int col = IndexToCol(idx, Rows, Cols);
        if ((row >= Rows) || (col >= Cols))
        {
            throw new IndexOutOfRangeException();
        }
        // A null slot gets an "e" element that is stored back, so later reads return the same
        // object.
        TableElement? return_value = _data[row][col];
        if (return_value == null)
        {
            return_value = make_TableElement(row, col, "", "e");
            _data[row][col] = return_value;
        }
        return return_value;
    }

    /// <summary>
    /// Returns the stored element as it is, including null, without the filling that ValueAtIndex
    /// does.
    /// </summary>
    public TableElement Value(int row, int col)
    {
        if ((row >= Rows) || (col >= Cols))
        {
            throw new IndexOutOfRangeException();
        }
        return _data[row][col];
    }

    public bool IsShorter(TableOfDataImpl other)
    {
        return Rows < other.Rows;
    }
    /// <summary>
    /// A missing t counts as "e". Cells of different types always differ; two "s" cells compare as
    /// invariant-culture text, two "f" cells as doubles, and any other matching type never differs.
    /// </summary>
    public static bool IsDiff(TableElement v1, TableElement v2)
    {
        string t1 = v1.t ?? "e";
        string t2 = v2.t ?? "e";
        if (t1 != t2)
        {
            return true;
        }
        switch (t1)
        {
            case "s":
                return !string.Equals(
                    Convert.ToString(v1.v, CultureInfo.InvariantCulture),
                    Convert.ToString(v2.v, CultureInfo.InvariantCulture),
                    StringComparison.Ordinal);
            case "f":
                return !NumbersEqual(v1.v, v2.v);
            default:
                return false;
        }
    }

    /// <summary>
    /// Two nulls are equal, and one null is not; otherwise both values convert to double and must
    /// match exactly, so 1 and 1.0 are equal but no tolerance applies.
    /// </summary>
    private static bool NumbersEqual(object? a, object? b)
    {
        if (a == null || b == null)
        {
            return a == null && b == null;
        }
        return Convert.ToDouble(a, CultureInfo.InvariantCulture) == Convert.ToDouble(b, CultureInfo.InvariantCulture);
    }

    public bool IsNarrower(TableOfDataImpl other)
    {
        return Cols < other.Cols;
    }

    /// <summary>
    /// Example: this 2 by 3 table against other 4 by 2 yields the changed cells in rows 0–1,
    /// columns 0–1, then other's rows 2 and 3, then "e" cells at (0,2) and (1,2).
    /// </summary>
    public TableOfDataImplDifference Diff(TableOfDataImpl other)
    {
        TableOfDataImplDifference cellDifference = new TableOfDataImplDifference();
        List<TableElement> diffs = new List<TableElement>();

        for (int row = 0; row < Math.Min(other.Rows, Rows); row++)
        {
            for (int col = 0; col < Math.Min(other.Cols, Cols); col++)
            {
                // Records other's element, not this one's, so that replaying the list writes
                // other's values here.
                if (IsDiff(other.Value(row, col), Value(row, col)))
                {
                    diffs.Add(other.Value(row, col));
                }
            }

        }
        diffs.AddRange(MakeEmptyCellDifferencesByRows(other));
        diffs.AddRange(MakeEmptyCellDifferencesByCols(other));
        cellDifference.AddDifferences(diffs);
        return cellDifference;
    }

    public bool UpdateTableWithTableElement(string json_string)
    {
        TableElement cv = JsonConvert.DeserializeObject<TableElement>(json_string);
        return UpdateTable(cv.r, cv.c, cv.v, cv.t);
    }

    /// <summary>
    /// Applies the els entries in order and returns false at the first one rejected; earlier
    /// entries stay applied.
    /// </summary>
    public bool UpdateTableWithTableData(string json_string)
    {
        TableData vd = JsonConvert.DeserializeObject<TableData>(json_string);
        foreach (TableElement cv in vd.els)
        {
            if (!UpdateTable(cv.r, cv.c, cv.v, cv.t))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Prefills every slot with an "e" element, then copies references from the overlap; a 3 by 2
    /// source resized to 2 by 4 keeps rows 0–1, columns 0–1, and the rest stays empty.
    /// </summary>
    public TableOfDataImpl(TableOfDataImpl source, int new_rows, int new_cols)
    {
        _data = new TableElement[new_rows][];
        for (int i = 0; i < new_rows; i++)
        {
            _data[i] = new TableElement[new_cols];
            for (int j = 0; j < new_cols; j++)
            {
                _data[i][j] = make_TableElement(i, j, "", "e");
            }
        }
        for (int i = 0; i < Math.Min(new_rows, source.Rows); i++)
        {
            for (int j = 0; j < Math.Min(new_cols, source.Cols); j++)
            {
                _data[i][j] = source._data[i][j];
            }
        }
        Rows = new_rows;
        Cols = new_cols;
    }
    /// <summary>
    /// With growing on, a position past the edge first widens the grid to r+1 rows or c+1 columns,
    /// so r = 5 on a 3-row grid makes 6 rows. Negative positions, and out-of-range ones with
    /// growing off, return false.
    /// </summary>
    public bool UpdateTable(TableElement tv, bool grow_as_needed = true)
    {
        if (grow_as_needed)
        {
            if (tv.r >= Rows)
            {
                AddRows(tv.r + 1);
            }
            if (tv.c >= Cols)
            {
                AddCols(tv.c + 1);
            }
        }
        if ((tv.r >= 0) && (tv.r < Rows) && (tv.c >= 0) && (tv.c < Cols))
        {
            // Stores the element object itself, so later changes to that object show up in the
            // grid.
            _data[tv.r][tv.c] = tv;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps "s" to its string, "f" to a double, "e" to the text EMPTY, and any other type to
    /// Unknown.
    /// </summary>
    public static object[,] Make2DObject(TableOfDataImpl inp_table)
    {
        object[,] output = new object[inp_table.Rows, inp_table.Cols];
        for (int row = 0; row < inp_table.Rows; row++)
        {
            for (int col = 0; col < inp_table.Cols; col++)
            {
                TableElement v = inp_table.Value(row, col);
                if (v.t == "s")
                {
                    output[row, col] = (string)v.v;
                }
                else if (v.t == "f")
                {
                    output[row, col] = Convert.ToDouble(v.v, CultureInfo.InvariantCulture);
                }
                else if (v.t == "e")
                {
                    output[row, col] = "EMPTY";
                }
                else
                {
                    output[row, col] = "Unknown";
                }
            }
        }
        return output;
    }
    /// <summary>
    /// Sizes the table from the range, then tags doubles as "f" and strings as "s"; anything else,
    /// null included, becomes an "s" cell holding the fixed text Dunno.
    /// </summary>
    public static TableOfData MakeTableOfData(object[,] inp_range)
    {
        TableOfData td = new TableOfData(inp_range.GetLength(0), inp_range.GetLength(1));

        for (int row = 0; row < inp_range.GetLength(0); row++)
        {
            for (int col = 0; col < inp_range.GetLength(1); col++)
            {
                string t; object v;
                object range_i_j = inp_range[row, col];
                if (range_i_j is double d)
                {
                    t = "f"; v = d;
                }
                else if (range_i_j is string s)
                {
                    t = "s"; v = s;
                }
                else
                {
                    t = "s"; v = "Dunno";
                }
                td.Update(make_TableElement(row, col, v, t));

            }
        }
        return td;
    }

    public static TableElement make_TableElement(int row, int col, object value, string t)
    {
        return new TableElement { r = row, c = col, v = value, t = t };
    }

    public bool UpdateTable(int row, int column, object value, string t)
    {
        return UpdateTable(make_TableElement(row, column, value, t), grow_as_needed: true);
    }

    /// <summary>
    /// Emits the public Rows, Cols and Data properties, which is the shape
    /// MakeTableOfDataImplFromJson reads back.
    /// </summary>
    public string SerializeJson()
    {
        return JsonConvert.SerializeObject(this);

    }
}
