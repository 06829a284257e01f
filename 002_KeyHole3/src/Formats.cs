using System.Collections.Concurrent;
using ExcelDna.Integration;
using KeyHoleDataModel;

namespace KeyHole3;

/// <summary>
/// Reads the number formats used by an Excel range, and applies them again.
/// </summary>
static class Formats
{
    public sealed record Place(string BookSheet, int Row, int Column, int Rows, int Columns);

    static readonly TimeSpan ReadEvery = TimeSpan.FromSeconds(5);
    static readonly ConcurrentDictionary<string, DateTime> _lastRead = new();

    /// <summary>
    /// The most cells whose formats are read one at a time; past this the rest are skipped.
    /// </summary>
    const int MaxCellReads = 20000;

    /// <summary>
    /// Every check does a COM round-trip on the Excel main thread, so the slowest
    /// readers are checked proportionately less often instead - up to this interval.
    /// </summary>
    static readonly TimeSpan SlowestCheck = TimeSpan.FromSeconds(60);
    static readonly ConcurrentDictionary<string, Place> _published = new();
    static readonly ConcurrentDictionary<string, TimeSpan> _checkEvery = new();
    static readonly ConcurrentDictionary<string, string> _lastError = new();

    static System.Threading.Timer? _checker;
    static int _checkQueued;

    /// <summary>Where a reference is: its book and sheet, its first row and column, and its size.</summary>
    public static Place? PlaceOf(ExcelReference reference)
    {
        try
        {
            return new Place(
                (string)XlCall.Excel(XlCall.xlSheetNm, reference),
                reference.RowFirst, reference.ColumnFirst,
                reference.RowLast - reference.RowFirst + 1,
                reference.ColumnLast - reference.ColumnFirst + 1);
        }
        catch (Exception)
        {
            // A null result means the sheet name could not be obtained for this reference.
            return null;
        }
    }

    /// <summary>
    /// Records where a reader's range is, so that the formats used there are rechecked about
    /// every <see cref="ReadEvery"/> - the formats of the same cell might go away, change, or
    /// become newly worth reading, and nothing else would ever look again.
    /// </summary>
    public static void RequestRead(string channel, Place? place)
    {
        _published[channel] = place;
        // The recheck timer is created on the first request and first fires one ReadEvery later.
        _checker ??= new(_ => CheckPublishedFormats(), null, ReadEvery, ReadEvery);

        // Deliberately not at the publish rate - a live sheet publishes for every tick, and
        // every read of the formats is a COM round-trip on the Excel main thread.
        if (_lastRead.TryGetValue(channel, out var last) && DateTime.UtcNow - last < ReadEvery) return;
        // The time is stamped before queueing, so requests that arrive while the read waits for
        // the main thread are throttled too.
        _lastRead[channel] = DateTime.UtcNow;

        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try
            {
                EvlaRen.Hub.SetFormats(channel, Read(place));
            }
            catch (Exception ex)
            {
                EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Could not read the number formats of '{channel}': {ex.Message}");
            }
        });
    }

    public static void Forget(string channel)
    {
        _published.TryRemove(channel, out _);
        _checkEvery.TryRemove(channel, out _);
        _lastError.TryRemove(channel, out _);
    }

    /// <summary>Rechecks the number formats the existing readers are published with - see <see cref="RequestRead"/>.</summary>
    static void CheckPublishedFormats()
    {
        // This allows only one check to be queued on the Excel main thread at a time; if Excel is
        // busy, timer ticks are dropped instead of piling up macros. The flag is cleared in the
        // finally block so a thrown check cannot block later ones.
        if (_published.IsEmpty || Interlocked.Exchange(ref _checkQueued, 1) == 1) return;
        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try
            {
                // This iterates over a snapshot, since Forget or RequestRead may change the
                // dictionary from another thread while the macro runs.
                foreach (var (channel, place) in _published.ToArray())
                {
                    // Each reader checked in proportion to how long its check takes.
                    var every = _checkEvery.GetOrAdd(channel, ReadEvery);
                    if (_lastRead.TryGetValue(channel, out var last) && DateTime.UtcNow - last < every) continue;

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        EvlaRen.Hub.SetFormats(channel, Read(place));
                        _lastError.TryRemove(channel, out _);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged only when its message differs from the last one for
                        // this channel, so a persistent error does not flood the log once per
                        // check.
                        if (!_lastError.TryGetValue(channel, out var seen) || seen != ex.Message)
                        {
                            _lastError[channel] = ex.Message;
                            EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Could not check the number formats of '{channel}': {ex.Message}");
                        }
                    }
                    // This is stamped even when the read failed, so a failing reader waits out its
                    // interval instead of being retried on every timer tick.
                    _lastRead[channel] = DateTime.UtcNow;

                    // The wait before the next check is twenty times as long as this one took,
                    // kept between ReadEvery and SlowestCheck.
                    _checkEvery[channel] = TimeSpan.FromSeconds(Math.Clamp(sw.Elapsed.TotalSeconds * 20, ReadEvery.TotalSeconds, SlowestCheck.TotalSeconds));
                }
            }
            finally
            {
                Interlocked.Exchange(ref _checkQueued, 0);
            }
        });
    }

    static List<CellFormat> Read(Place p)
    {
        var result = new List<CellFormat>();
        var r = RangeAt(p, p.Rows, p.Columns);

        var cellsDone = 0;
        for (var column = 0; column < p.Columns; column++)
        {
            // Every value in a column shares a format unless they were formatted cell by cell,
            // and asking for the cells one at a time is orders of magnitude slower.
            var shared = r.Columns[column + 1].NumberFormat as string;
            // The column's NumberFormat arrives as null when it is not a single string, and only
            // then are the cells read one by one.
            if (shared != null)
            {
                if (shared != "General")
                    result.Add(new CellFormat { r = null, c = column, f = shared });
                continue;
            }

            for (var row = 0; row < p.Rows; row++, cellsDone++)
            {
                // The cap counts cells across all columns, and the break ends only the current
                // column. Later columns with a shared format are still recorded, while later mixed
                // columns are skipped at once.
                if (cellsDone >= MaxCellReads) break;
                var format = r.Cells[row + 1, column + 1].NumberFormat as string;
                if (format != null && format != "General")
                    result.Add(new CellFormat { r = row, c = column, f = format });
            }
        }

        return result;
    }

    public static void Apply(Place formulaCell, List<CellFormat> formats, int rows, int columns)
    {
        // When no data landed, nothing is queued on the main thread.
        if (rows <= 0 || columns <= 0) return;
        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try
            {
                foreach (var f in formats)
                {
                    // Formats that fall outside the rows and columns that actually landed are
                    // skipped.
                    if (f.c >= columns || f.r >= rows) continue;
                    var at = f.r is null
                        ? formulaCell with { Column = formulaCell.Column + f.c }
                        : formulaCell with { Row = formulaCell.Row + f.r.Value, Column = formulaCell.Column + f.c };
                    // A whole-column format, with a null row, is applied to every received row of
                    // that column in one range.
                    dynamic target = RangeAt(at, f.r is null ? rows : 1, 1);
                    target.NumberFormat = f.f;
                }
            }
            catch (Exception ex)
            {
                // Number formats are cosmetic - they do not decide whether the data is there.
                EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Could not apply number formats: {ex.Message}");
            }
        });
    }

    /// <summary>Range with A1 (or [book.xlsx]Sheet1!A1) refs</summary>
    static dynamic RangeAt(Place p, int rows, int columns)
    {
        var bookSheet = p.BookSheet;
        var close = bookSheet.IndexOf(']');
        // The book name is taken only from the "[book]Sheet" form. Without it, the sheet name is
        // ignored and the active sheet is used instead.
        var book = bookSheet.StartsWith("[") && close > 0 ? bookSheet.Substring(1, close - 1) : "";
        var sheet = close > 0 ? bookSheet.Substring(close + 1) : bookSheet;

        dynamic app = ExcelDnaUtil.Application;
        dynamic ws = book.Length > 0 ? app.Workbooks[book].Worksheets[sheet] : app.ActiveSheet;
        // Place is zero-based and A1 is one-based; for example, Row 0, Column 2 with 3 rows and 1
        // column gives C1:C3.
        var address = $"{ExcelOps.ColumnName(p.Column + 1)}{p.Row + 1}:{ExcelOps.ColumnName(p.Column + columns)}{p.Row + rows}";
        return ws.Range[address];
    }
}
