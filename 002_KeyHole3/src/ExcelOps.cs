using ExcelDna.Integration;
using System;
using System.Windows.Forms;

namespace KeyHole3;

/// <summary>
/// Thin wrappers around the Excel COM object model.
/// All calls are late-bound (dynamic).
/// </summary>
internal static class ExcelOps
{
    public sealed class Selection
    {
        public int Row;          // 1-based, top row of selection
        public int Column;       // 1-based, left column of selection
        public int Rows;         // size of the selection in rows
        public int Columns;      // size of the selection in columns
        public string Sheet = "";
        public string Address = "";  // A1-style
    }

    /// <summary>The current cell or range selection; null if nothing valid is selected.</summary>
    public static Selection? CurrentSelection()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application!;
            dynamic sel = app.Selection;
            // Only the first area of a multi-area selection is described.
            dynamic area = sel.Areas[1];

            // Row and Column describe the first area only, not the whole selection.
            return new Selection
            {
                Sheet = (string)area.Worksheet.Name,
                Address = (string)area.Address,
                Row = (int)area.Row,
                Column = (int)area.Column,
                Rows = (int)area.Rows.Count,
                Columns = (int)area.Columns.Count
            };
        }
        catch (Exception)
        {
            return null;  // chart selected, nothing selected, etc.
        }
    }

    public static string ActiveCellAddress()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application!;
            // Removing the "$" signs turns an absolute address such as "$B$3" into "B3"; "A1" is
            // the fallback when there is no active cell.
            return ((string)app.ActiveCell.Address).Replace("$", "");
        }
        catch (Exception) { return "A1"; }
    }

    /// <summary>1-based column number to letters: 1 -> A, 26 -> Z, 27 -> AA.</summary>
    public static string ColumnName(int column)
    {
        var name = "";
        while (column > 0)
        {
            var rem = (column - 1) % 26;
            name = (char)('A' + rem) + name;
            // Subtracting rem + 1 before dividing handles the missing zero digit: 52 -> rem 25
            // gives Z, then (52 - 26) / 26 = 1 gives A, so "AZ".
            column = (column - rem - 1) / 26;
        }
        return name;
    }

    public static bool IsEmpty(string cellAddress)
    {
        dynamic app = ExcelDnaUtil.Application!;
        dynamic cell = app.ActiveSheet.Range[cellAddress];
        object? formula = cell.Formula;
        // A cell holding a constant or formula yields a non-empty string, so only a zero-length
        // Formula counts as empty; a non-string result is treated as not empty.
        return formula is string s && s.Length == 0;
    }

    public static void SetFormula(string cellAddress, string formula)
    {
        dynamic app = ExcelDnaUtil.Application!;
        dynamic cell = app.ActiveSheet.Range[cellAddress];
        try
        {
            // Formula2 understands dynamic-array functions (reserves the spill range).
            cell.Formula2 = formula;
        }
        catch (Exception)
        {
            // Older Excel without Formula2: fall back to Formula.
            cell.Formula = formula;
        }
        // Selecting the written cell moves the active cell to it.
        cell.Select();
    }

    /// <summary>Applies the same replacement across every open workbook (best-effort).</summary>
    public static bool ReplaceInOpenWorkbooks(string what, string replacement)
    {
        const int xlPart = 2, xlByRows = 1;
        var any = false;
        dynamic app = ExcelDnaUtil.Application!;
        foreach (dynamic wb in app.Workbooks)
            foreach (dynamic ws in wb.Worksheets)
            {
                try
                {
                    // The arguments are positional: xlPart matches any substring of a cell,
                    // xlByRows sets the search order, and false makes the match case-insensitive.
                    if ((bool)ws.Cells.Replace(what, replacement, xlPart, xlByRows, false))
                        any = true;
                }
                catch (Exception) { }   // protected sheet, no used range, etc.
            }
        return any;
    }

    /// <summary>
    /// Excel's own RTD publishing-throttle interval in ms (null if it cannot be read).
    /// </summary>
    public static int? RtdThrottleInterval()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application!;
            return (int)app.RTD.ThrottleInterval;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Writes Excel's own RTD publishing-throttle interval (in ms) when it differs
    /// from the current one.
    /// Returns false when the interval cannot be set.
    /// </summary>
    public static bool SetRtdThrottleInterval(int milliseconds)
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application!;
            // Writing only on a change leaves the application property untouched when the value
            // already matches; the method still returns true in that case.
            if ((int)app.RTD.ThrottleInterval != milliseconds)
                app.RTD.ThrottleInterval = milliseconds;
            return true;
        }
        catch (Exception e)
        {
            EvlaRen.AddLog($"Could not set Excel's update speed to {milliseconds} ms: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Inner quotes are doubled and the whole text is wrapped, so He said "hi" becomes "He said
    /// ""hi""" for use as a formula string literal.
    /// </summary>
    public static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}
