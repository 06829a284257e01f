// Stand-in for Excel itself: a plain in-memory Excel with the members an add-in reaches through
// ExcelDnaUtil.Application (dynamic), and what a host program needs to play Excel: load an add-in,
// put values and formulas into cells, calculate them.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ExcelDna.Integration.CustomUI;

namespace ExcelDna.Integration;

public sealed class ExcelApp
{
    /// <summary>The Excel that ExcelDnaUtil.Application answers; Start makes a new one.</summary>
    public static ExcelApp Current { get; private set; } = new();

    /// <summary>The cell whose formula is being calculated, for xlfCaller.</summary>
    [ThreadStatic] internal static ExcelReference? Caller;

    private readonly Dictionary<string, MethodInfo> _functions = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IExcelAddIn> _addIns = new();

    public static ExcelApp Start()
    {
        Current = new ExcelApp();
        return Current;
    }

    private ExcelApp()
    {
        Workbooks.Add(new Workbook(this, "Book1"));
        Selection = Workbooks["Book1"].Worksheets["Sheet1"].Range["A1"];
    }

    public Items<Workbook> Workbooks { get; } = new(b => b.Name);
    public Range Selection { get; internal set; }
    public Range ActiveCell => Selection[1, 1];
    public Worksheet ActiveSheet => Selection.Worksheet;
    public RtdSettings RTD { get; } = new();

    /// <summary>An Excel with no window is neither visible nor interactive.</summary>
    public bool Visible => false;
    public bool Interactive => false;

    public Range RangeOf(ExcelReference reference)
    {
        var close = reference.SheetName.IndexOf(']');
        var sheet = Workbooks[reference.SheetName[1..close]].Worksheets[reference.SheetName[(close + 1)..]];
        return new Range(sheet, reference.RowFirst + 1, reference.ColumnFirst + 1,
            reference.RowLast - reference.RowFirst + 1, reference.ColumnLast - reference.ColumnFirst + 1);
    }

    /// <summary>
    /// Loads an add-in as Excel-DNA does: registers its worksheet functions, opens its IExcelAddIn
    /// classes, and answers its ribbon, if it has one.
    /// </summary>
    public ExcelRibbon? Load(Assembly addIn)
    {
        Type[] types;
        // Types that cannot load on this machine (Windows Forms dialogs) are left out.
        try { types = addIn.GetTypes(); }
        catch (ReflectionTypeLoadException partly) { types = partly.Types.OfType<Type>().ToArray(); }
        foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            if (method.GetCustomAttribute<ExcelFunctionAttribute>() is { } function)
                _functions[function.Name ?? method.Name] = method;
        foreach (var type in types.Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var opened = (IExcelAddIn)Activator.CreateInstance(type)!;
            _addIns.Add(opened);
            opened.AutoOpen();
        }
        var ribbon = types.FirstOrDefault(t => t.IsSubclassOf(typeof(ExcelRibbon)) && !t.IsAbstract);
        return ribbon == null ? null : (ExcelRibbon)Activator.CreateInstance(ribbon)!;
    }

    /// <summary>Closes the add-ins after dropping every observable their formulas hold.</summary>
    public void Unload()
    {
        ExcelAsyncUtil.Disconnect(all: true);
        foreach (var addIn in _addIns) addIn.AutoClose();
        _addIns.Clear();
    }

    /// <summary>
    /// Calculates every formula once; observables that no formula asked for are dropped, as Excel
    /// drops the topics of formulas that went away.
    /// </summary>
    public void Calculate()
    {
        ExcelAsyncUtil.BeginCalculation();
        // Every formula is evaluated once per call, in the order the sheet's dictionary gives its
        // cells, not by dependencies as in Excel. A formula that reads another formula's cell may
        // therefore see the value from the previous call.
        foreach (var book in Workbooks)
            foreach (var sheet in book.Worksheets)
                foreach (var (at, cell) in sheet.Stored())
                    if (cell.Formula.StartsWith('='))
                        sheet.Spill(at, Evaluate(sheet, at, cell.Formula));
        ExcelAsyncUtil.Disconnect(all: false);
    }

    /// <summary>
    /// Only a formula that is one function call is understood; anything else, such as =1+2, gives
    /// #NAME? here, whereas Excel evaluates it.
    /// </summary>
    private static readonly Regex Call = new(@"^=\s*([\w.]+)\s*\((.*)\)\s*$", RegexOptions.Singleline);

    private object Evaluate(Worksheet sheet, (int Row, int Column) at, string formula)
    {
        var call = Call.Match(formula);
        if (!call.Success || !_functions.TryGetValue(call.Groups[1].Value, out var method)) return ExcelError.ExcelErrorName;
        var texts = SplitArguments(call.Groups[2].Value);
        var parameters = method.GetParameters();
        var arguments = new object?[parameters.Length];
        try
        {
            for (var i = 0; i < parameters.Length; i++)
                arguments[i] = Argument(sheet, i < texts.Count ? texts[i] : "", parameters[i]);
            Caller = new ExcelReference(at.Row - 1, at.Row - 1, at.Column - 1, at.Column - 1, sheet.SheetName);
            return method.Invoke(null, arguments) ?? ExcelEmpty.Value;
        }
        catch (Exception) { return ExcelError.ExcelErrorValue; }
        finally { Caller = null; }
    }

    /// <summary>The arguments' texts: split at the commas outside quotes.</summary>
    private static List<string> SplitArguments(string text)
    {
        var parts = new List<string>();
        var (start, quoted) = (0, false);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '"') quoted = !quoted;
            else if (text[i] == ',' && !quoted) { parts.Add(text[start..i].Trim()); start = i + 1; }
        }
        parts.Add(text[start..].Trim());
        return parts.Count == 1 && parts[0].Length == 0 ? new List<string>() : parts;
    }

    private static object? Argument(Worksheet sheet, string text, ParameterInfo parameter)
    {
        // Each argument is taken as a quoted string, a true or false, a number, or a single A1
        // address. An expression such as A1+1 fails in the address parser, so the formula gives
        // #VALUE!, where Excel would compute it.
        object? value = text.Length == 0 ? ExcelMissing.Value
            : text.StartsWith('"') ? text[1..^1].Replace("\"\"", "\"")
            : bool.TryParse(text, out var flag) ? flag
            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number
            : sheet.Range[text].Reference;
        if (value is ExcelReference reference && parameter.GetCustomAttribute<ExcelArgumentAttribute>()?.AllowReference != true)
            value = reference.GetValue();
        if (parameter.ParameterType == typeof(object)) return value;
        if (value is ExcelMissing or ExcelEmpty) return parameter.ParameterType == typeof(string) ? "" : Activator.CreateInstance(parameter.ParameterType);
        return Convert.ChangeType(value, parameter.ParameterType, CultureInfo.InvariantCulture);
    }
}

public sealed class RtdSettings
{
    /// <summary>How often Excel takes new values from live functions, in ms.</summary>
    public int ThrottleInterval { get; set; } = 2000;
}

/// <summary>Excel's collections: enumerable, and found by name.</summary>
public sealed class Items<T> : IEnumerable<T>
{
    private readonly List<T> _items = new();
    private readonly Func<T, string> _name;

    public Items(Func<T, string> name) => _name = name;

    /// <summary>
    /// A missing name throws InvalidOperationException from First, where Excel raises a COM error.
    /// </summary>
    public T this[string name] => _items.First(i => string.Equals(_name(i), name, StringComparison.OrdinalIgnoreCase));
    public void Add(T item) => _items.Add(item);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Workbook
{
    public Workbook(ExcelApp application, string name)
    {
        Application = application;
        Name = name;
        Worksheets.Add(new Worksheet(this, "Sheet1"));
    }

    public ExcelApp Application { get; }
    public string Name { get; }
    public Items<Worksheet> Worksheets { get; } = new(s => s.Name);
}

public sealed class Worksheet
{
    public Worksheet(Workbook workbook, string name)
    {
        Workbook = workbook;
        Name = name;
        Range = new Ranges(this);
    }

    public Workbook Workbook { get; }
    public string Name { get; }

    /// <summary>"[Book]Sheet".</summary>
    public string SheetName => $"[{Workbook.Name}]{Name}";

    /// <summary>Range["A1"] or Range["B2:C4"].</summary>
    public Ranges Range { get; }

    /// <summary>Every cell of the sheet, as one range.</summary>
    public Range Cells => new(this, 1, 1, 1048576, 16384);

    private readonly Dictionary<(int Row, int Column), Cell> _cells = new();

    internal Cell CellAt(int row, int column)
    {
        lock (_cells)
        {
            if (!_cells.TryGetValue((row, column), out var cell)) _cells[(row, column)] = cell = new Cell();
            return cell;
        }
    }

    internal KeyValuePair<(int Row, int Column), Cell>[] Stored() { lock (_cells) return _cells.ToArray(); }

    /// <summary>Writes a formula's result: an array spills down and right from its cell.</summary>
    internal void Spill((int Row, int Column) at, object result)
    {
        // The old spill area is cleared, and the new result then overwrites whatever lies in its
        // way. Excel would show #SPILL! instead when cells in the way are not blank.
        var anchor = CellAt(at.Row, at.Column);
        for (var r = 0; r < anchor.SpillRows; r++)
            for (var c = 0; c < anchor.SpillColumns; c++)
                if (r + c > 0) CellAt(at.Row + r, at.Column + c).Value = null;
        var values = result as object[,] ?? new[,] { { result } };
        (anchor.SpillRows, anchor.SpillColumns) = (values.GetLength(0), values.GetLength(1));
        for (var r = 0; r < values.GetLength(0); r++)
            for (var c = 0; c < values.GetLength(1); c++)
                CellAt(at.Row + r, at.Column + c).Value = values[r, c] is ExcelEmpty ? null : values[r, c];
    }

    public sealed class Ranges
    {
        private readonly Worksheet _sheet;
        internal Ranges(Worksheet sheet) => _sheet = sheet;

        public Range this[string address]
        {
            get
            {
                // Only single A1-style cells and two-corner blocks are read; defined names or
                // whole columns such as A:A throw ArgumentException, though Excel accepts them.
                var corners = address.Replace("$", "").Split(':');
                var (row, column) = Parse(corners[0]);
                var (lastRow, lastColumn) = corners.Length > 1 ? Parse(corners[1]) : (row, column);
                return new Range(_sheet, row, column, lastRow - row + 1, lastColumn - column + 1);
            }
        }

        private static (int Row, int Column) Parse(string cell)
        {
            var letters = cell.TakeWhile(char.IsLetter).Count();
            if (letters == 0 || !int.TryParse(cell[letters..], out var row)) throw new ArgumentException("Not a cell address: " + cell);
            return (row, cell[..letters].ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1));
        }
    }
}

internal sealed class Cell
{
    public object? Value;
    public string Formula = "";
    public string NumberFormat = "General";
    public int SpillRows, SpillColumns;
}

/// <summary>A block of cells; Row and Column count from 1, as Excel's do.</summary>
public sealed class Range
{
    internal Range(Worksheet sheet, int row, int column, int rows, int columns)
    {
        Worksheet = sheet; Row = row; Column = column; _rows = rows; _columns = columns;
    }

    private readonly int _rows, _columns;

    public Worksheet Worksheet { get; }
    public int Row { get; }
    public int Column { get; }

    /// <summary>"$A$1" or "$A$1:$C$4".</summary>
    public string Address => Corner(Row, Column) + (_rows * _columns == 1 ? "" : ":" + Corner(Row + _rows - 1, Column + _columns - 1));

    public Lines Rows => new(_rows, i => new Range(Worksheet, Row + i - 1, Column, 1, _columns));
    public Lines Columns => new(_columns, i => new Range(Worksheet, Row, Column + i - 1, _rows, 1));
    public Lines Areas => new(1, _ => this);
    public Range Cells => this;
    public Range this[int row, int column] => new(Worksheet, Row + row - 1, Column + column - 1, 1, 1);
    public ExcelReference Reference => new(Row - 1, Row + _rows - 2, Column - 1, Column + _columns - 2, Worksheet.SheetName);

    /// <summary>The first cell's value.</summary>
    public object? Value => Worksheet.CellAt(Row, Column).Value;

    /// <summary>The first cell's formula, or its constant as text; text starting with = is a formula.</summary>
    public string Formula
    {
        get { var cell = Worksheet.CellAt(Row, Column); return cell.Formula.Length > 0 ? cell.Formula : Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? ""; }
        set
        {
            foreach (var cell in All())
            {
                cell.Formula = value.StartsWith('=') ? value : "";
                cell.Value = value.StartsWith('=') || value.Length == 0 ? null
                    : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : value;
            }
        }
    }

    /// <summary>The formula of Excel 365, which reserves a spill range.</summary>
    public string Formula2 { get => Formula; set => Formula = value; }

    /// <summary>The cells' shared format, null when they differ.</summary>
    public object? NumberFormat
    {
        get { var formats = All().Select(c => c.NumberFormat).Distinct().ToList(); return formats.Count == 1 ? formats[0] : null; }
        set { foreach (var cell in All()) cell.NumberFormat = (string)value!; }
    }

    public void Select() => Worksheet.Workbook.Application.Selection = this;

    /// <summary>Replaces text in the formulas of the range's cells; true when anything changed.</summary>
    public bool Replace(string what, string replacement, int lookAt, int searchOrder, bool matchCase)
    {
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var changed = false;
        foreach (var ((row, column), cell) in Worksheet.Stored())
        {
            if (row < Row || row >= Row + _rows || column < Column || column >= Column + _columns || cell.Formula.Length == 0) continue;
            var updated = lookAt == 1 ? (string.Equals(cell.Formula, what, comparison) ? replacement : cell.Formula)
                : cell.Formula.Replace(what, replacement, comparison);
            changed |= updated != cell.Formula;
            cell.Formula = updated;
        }
        return changed;
    }

    private IEnumerable<Cell> All()
    {
        for (var r = 0; r < _rows; r++)
            for (var c = 0; c < _columns; c++)
                yield return Worksheet.CellAt(Row + r, Column + c);
    }

    private static string Corner(int row, int column)
    {
        var name = "";
        for (; column > 0; column = (column - 1) / 26) name = (char)('A' + (column - 1) % 26) + name;
        return "$" + name + "$" + row;
    }

    public sealed class Lines
    {
        private readonly Func<int, Range> _item;
        internal Lines(int count, Func<int, Range> item) { Count = count; _item = item; }
        public int Count { get; }
        public Range this[int index] => _item(index);
    }
}
