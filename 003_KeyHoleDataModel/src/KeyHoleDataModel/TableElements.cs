/*
 * Encodes cell values into typed TableElement records, decodes them back, works out which elements
 * changed between two grid snapshots, and keeps a live in-memory grid that applies those elements.
 * KeyHoleTableCodec.Cell picks the type tag "f", "s" or "e". Diff and SameValue use it to compare
 * snapshots, and LiveTable.Apply reads elements back through Value. LiveTable changes its cells,
 * bounds, shape and formats under one lock. Its reported size is the larger of the declared shape
 * and the highest filled cell.
 */
using Newtonsoft.Json;

namespace KeyHoleDataModel;
public static class KeyHoleTableCodec
{
    /// <summary>Streamed tables never grow past these bounds.</summary>
    public const int MaxRows = 1000;
    public const int MaxColumns = 100;

    /// <summary>
    /// All numbers and DateTime become "f" doubles, with dates stored as OLE Automation dates.
    /// Bools become the strings "TRUE" and "FALSE" under "s", so Value hands them back as strings.
    /// Null becomes "e".
    /// </summary>
    public static TableElement Cell(int row, int col, object value) => value switch
    {
        null => new TableElement { r = row, c = col, t = "e", v = null },
        double d => new TableElement { r = row, c = col, t = "f", v = d },
        float or int or long or short or byte or decimal or uint or ulong => new TableElement { r = row, c = col, t = "f", v = Convert.ToDouble(value) },
        bool b => new TableElement { r = row, c = col, t = "s", v = b ? "TRUE" : "FALSE" },
        DateTime dt => new TableElement { r = row, c = col, t = "f", v = dt.ToOADate() },
        string s => new TableElement { r = row, c = col, t = "s", v = s },
        _ => new TableElement { r = row, c = col, t = "s", v = value.ToString() ?? string.Empty },
    };

    /// <summary>Cells that changed between snapshots, plus cells that are no longer there. Rectangular arrays.</summary>
    public static List<TableElement> Diff(object[,] previous, object[,] current)
    {
        var rows = current.GetLength(0);
        var cols = current.GetLength(1);
        // Only the current array is checked against the limits; the previous array's bounds are
        // used as they are.
        if (rows > MaxRows || cols > MaxColumns)
            throw new ArgumentException($"Range is {rows} x {cols}; the most that can be streamed is {MaxRows} rows x {MaxColumns} columns");

        var els = new List<TableElement>();
        var pRows = previous?.GetLength(0) ?? 0;
        var pCols = previous?.GetLength(1) ?? 0;
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
            {
                var v = current[r, c];
                // Inside the previous bounds, a cell is sent when its encoded value differs.
                // Outside them, or with no previous snapshot, only non-null cells are sent. For
                // example, going from 2x2 to 3x2 sends the filled cells of row 2.
                if (previous != null && r < pRows && c < pCols ? !SameValue(previous[r, c], v) : v != null) els.Add(Cell(r, c, v));
            }
        // Cleared cells: were filled, but now lie outside the bounds.
        for (var r = 0; r < pRows; r++)
            for (var c = 0; c < pCols; c++)
                if ((r >= rows || c >= cols) && previous[r, c] != null) els.Add(Cell(r, c, null));
        // The second loop has added "e" elements for filled cells that fell outside the new
        // bounds. Shrinking from 3x3 to 2x3 clears the filled cells of row 2.
        return els;
    }

    public static bool SameFormats(List<CellFormat> a, List<CellFormat> b)
    {
        // A null list matches only another null list.
        if (a == null || b == null) return a == null && b == null;
        // The comparison is order-sensitive: the same formats in a different order count as
        // different.
        return a.Count == b.Count && a.Zip(b).All(p => p.First.r == p.Second.r && p.First.c == p.Second.c && p.First.f == p.Second.f);
    }

    /// <summary>True when two values encode to the same type and value.</summary>
    public static bool SameValue(object a, object b)
    {
        if (a == null || b == null) return a == null && b == null;
        var ea = Cell(0, 0, a);
        var eb = Cell(0, 0, b);
        // Comparing encoded forms makes int 1 equal to double 1.0, and true equal to the string
        // "TRUE".
        return ea.t == eb.t && Equals(ea.v, eb.v);
    }

    /// <summary>The cell value an element holds.</summary>
    public static object Value(TableElement el) => el.t switch
    {
        "f" => el.v == null ? null : Convert.ToDouble(el.v, System.Globalization.CultureInfo.InvariantCulture),
        "e" => null,
        _ => el.v?.ToString() ?? string.Empty,
    };
}

/// <summary>
/// A table held in memory as changes arrive. It grows and shrinks with the cells it holds.
/// </summary>
public class LiveTable
{
    /// <summary>
    /// Holds only non-null values. Cleared cells are removed rather than stored.
    /// </summary>
    private readonly Dictionary<(int, int), object> _cells = new();
    private readonly object _lock = new();
    private int _shapeRows;
    private int _shapeCols;
    /// <summary>
    /// These are the highest filled row and column, or -1 when the grid is empty.
    /// </summary>
    private int _maxRow = -1;
    private int _maxCol = -1;

    public int Rows { get; private set; }
    public int Cols { get; private set; }
    public long Updates { get; private set; }

    private List<CellFormat> _formats = new();
    public List<CellFormat> Formats { get { lock (_lock) return _formats.ToList(); } }
    public long FormatVersion { get; private set; }

    public void Apply(TableData td)
    {
        lock (_lock)
        {
            // The shape is only replaced when it has exactly two entries; otherwise the earlier
            // shape stays.
            if (td.shape != null && td.shape.Count == 2)
            {
                _shapeRows = Math.Clamp(td.shape[0], 0, KeyHoleTableCodec.MaxRows);
                _shapeCols = Math.Clamp(td.shape[1], 0, KeyHoleTableCodec.MaxColumns);
            }
            if (td.fmt != null)
            {
                // Formats are replaced as a whole and filtered by column only. The version bump
                // lets readers detect the change.
                _formats = td.fmt.Where(f => f.c >= 0 && f.c < KeyHoleTableCodec.MaxColumns).ToList();
                FormatVersion++;
            }
            Apply(td.els);
        }
    }

    public void Apply(IEnumerable<TableElement> elements)
    {
        lock (_lock)
        {
            var shrank = false;
            foreach (var e in elements)
            {
                // Elements outside the streaming limits are dropped without error.
                if (e.r < 0 || e.c < 0 || e.r >= KeyHoleTableCodec.MaxRows || e.c >= KeyHoleTableCodec.MaxColumns) continue;
                var value = KeyHoleTableCodec.Value(e);
                if (value == null)
                {
                    // Growth is tracked as cells arrive. A removal on the current max row or
                    // column may lower the bounds, so a full rescan is flagged.
                    if (_cells.Remove((e.r, e.c)) && (e.r == _maxRow || e.c == _maxCol)) shrank = true;
                    continue;
                }
                _cells[(e.r, e.c)] = value;
                if (e.r > _maxRow) _maxRow = e.r;
                if (e.c > _maxCol) _maxCol = e.c;
            }
            if (_cells.Count == 0)
            {
                _maxRow = _maxCol = -1;
            }
            else if (shrank)
            {
                RecomputeBounds();
            }
            // With a shape of 5 rows and a highest filled row of 9, Rows is 10. If row 9 is
            // cleared and row 3 is then the highest, Rows falls back to 5.
            Rows = Math.Max(_shapeRows, _maxRow + 1);
            Cols = Math.Max(_shapeCols, _maxCol + 1);
            // This counts every Apply call, including calls that change nothing.
            Updates++;
        }
    }

    private void RecomputeBounds()
    {
        var maxRow = -1;
        var maxCol = -1;
        foreach (var (r, c) in _cells.Keys)
        {
            if (r > maxRow) maxRow = r;
            if (c > maxCol) maxCol = c;
        }
        _maxRow = maxRow;
        _maxCol = maxCol;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _cells.Clear();
            _maxRow = _maxCol = -1;
            Rows = Cols = 0;
            _shapeRows = _shapeCols = 0;
            _formats = new();
            FormatVersion++;
        }
    }

    /// <summary>
    /// Rows and Cols are saved as the shape, so a reload keeps any trailing empty extent.
    /// </summary>
    public CachedTable ToCache(DateTime? asOf) { lock (_lock) return new CachedTable
    {
        Rows = Rows, Cols = Cols, AsOf = asOf, SavedAt = DateTime.UtcNow,
        Formats = _formats.ToList(),
        Cells = _cells.Select(kv => KeyHoleTableCodec.Cell(kv.Key.Item1, kv.Key.Item2, kv.Value)).ToList(),
    }; }

    public void LoadCache(CachedTable cached)
    {
        // Clearing first ensures cells missing from the cache do not survive the reload.
        Clear();
        Apply(new TableData { nm = "cache", els = cached.Cells, fmt = cached.Formats, shape = new() { cached.Rows, cached.Cols } });
    }

    public object Get(int row, int col) { lock (_lock) return _cells.TryGetValue((row, col), out var v) ? v : null; }

    /// <summary>The grid as a rectangular array. Empty cells are empty strings.</summary>
    public object[,] ToArray() { lock (_lock)
    {
        // The array is at least 1x1, even for an empty table.
        var rows = Math.Max(Rows, 1);
        var cols = Math.Max(Cols, 1);
        var arr = new object[rows, cols];
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                arr[r, c] = _cells.TryGetValue((r, c), out var v) ? v : string.Empty;
        return arr;
    } }
}
