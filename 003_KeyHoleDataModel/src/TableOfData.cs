/*
 * Forwards reads, updates, diffs and JSON output to a TableOfDataImpl, so callers keep one object
 * while the grid underneath can be swapped out. Modify_table resizes by building a new impl from
 * the current one, and Reset swaps in an empty 0 by 0 impl.
 */
using KeyHoleDataModel;
using Newtonsoft.Json;

public class TableOfData
{

    public void Reset()
    {
        _impl = new TableOfDataImpl(rows: 0, columns: 0);
    }
    public int Rows => _impl.Rows;
    public int Cols => _impl.Cols;
    /// <summary>
    /// Each constructor replaces this initial 0 by 0 impl, because field initializers run before
    /// the constructor body.
    /// </summary>
    private TableOfDataImpl _impl = new TableOfDataImpl(rows: 0, columns: 0);

    private List<TableOfDataImpl> _prior_tables = new List<TableOfDataImpl>();

    public TableOfData()
    {
        _impl = new TableOfDataImpl();
    }

    /// <summary>
    /// The grid arrays are new, but the elements are not: both tables share the same TableElement
    /// objects until a slot is replaced.
    /// </summary>
    public TableOfData(TableOfData other)
    {
        _impl = new TableOfDataImpl(other._impl);
    }

    public TableOfData(int rows, int cols)
    {
        _impl = new TableOfDataImpl(rows: rows, columns: cols);
    }

    public TableOfData(string json_data)
    {
        _impl = TableOfDataImpl.MakeTableOfDataImplFromJson(json_data);
    }

    public int IndexToRow(int idx)
    {
        return TableOfDataImpl.IndexToRow(idx, _impl.Rows, _impl.Cols);
    }

    public int IndexToCol(int idx)
    {
        return TableOfDataImpl.IndexToCol(idx, _impl.Rows, _impl.Cols);
    }

    public TableElement Value(int row, int col)
    {
        return _impl.Value(row, col);
    }

    public TableElement ValueAtIndex(int idx)
    {
        int row = TableOfDataImpl.IndexToRow(idx, Rows, Cols);
        int col = TableOfDataImpl.IndexToCol(idx, Rows, Cols);
        if ((row >= Rows) || (col >= Cols))
        {
            throw new IndexOutOfRangeException();
        }
        return _impl.ValueAtIndex(idx);
    }

    /// <summary>
    /// The new impl keeps the overlapping cells and fills the rest with "e" elements; the old impl
    /// is appended to _prior_tables rather than dropped.
    /// </summary>
    public void Modify_table(int new_rows, int new_cols)
    {
        TableOfDataImpl new_impl = new TableOfDataImpl(_impl, new_rows, new_cols);
        _prior_tables.Add(_impl);
        _impl = new_impl;
    }

    public TableOfDataImplDifference Diff(TableOfData other)
    {
        return _impl.Diff(other._impl);

    }

    public bool Update(int row, int column, object value, string t)
    {
        return _impl.UpdateTable(row: row, column: column, value: value, t: t);
    }

    public bool Update(TableElement cd)
    {
        return Update(row: cd.r, column: cd.c, value: cd.v, t: cd.t);
    }

    /// <summary>
    /// Applies the differences in order and returns false at the first one UpdateTable rejects;
    /// earlier ones stay applied.
    /// </summary>
    public bool Update(TableOfDataImplDifference dt)
    {
        foreach (TableElement cd in dt.Differences())
        {
            if (!Update(cd))
            {
                return false;
            }
        }
        return true;
    }

    public string SerializeJson()
    {
        return _impl.SerializeJson();
    }
}
