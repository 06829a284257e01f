// Stand-in for the Excel-DNA runtime (ExcelDna.Integration), which NuGet does not serve here: only the
// members the add-in calls, working against the in-memory Excel in ExcelApp.cs.
using System.Collections.Concurrent;

namespace ExcelDna.Integration;

[AttributeUsage(AttributeTargets.Method)]
public sealed class ExcelFunctionAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public bool IsThreadSafe { get; set; }
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ExcelArgumentAttribute : Attribute
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool AllowReference { get; set; }
}

/// <summary>Excel's error values, as a worksheet function receives and returns them.</summary>
public enum ExcelError
{
    ExcelErrorNull = 0,
    ExcelErrorDiv0 = 7,
    ExcelErrorValue = 15,
    ExcelErrorRef = 23,
    ExcelErrorName = 29,
    ExcelErrorNum = 36,
    ExcelErrorNA = 42,
}

/// <summary>A blank cell.</summary>
public sealed class ExcelEmpty
{
    public static readonly ExcelEmpty Value = new();
    private ExcelEmpty() { }
}

/// <summary>An argument left out of the formula.</summary>
public sealed class ExcelMissing
{
    public static readonly ExcelMissing Value = new();
    private ExcelMissing() { }
}

public interface IExcelAddIn
{
    void AutoOpen();
    void AutoClose();
}

public interface IExcelObserver
{
    void OnNext(object value);
}

public interface IExcelObservable
{
    IDisposable Subscribe(IExcelObserver observer);
}

public delegate IExcelObservable ExcelObservableSource();
public delegate void ExcelAction();

/// <summary>A block of cells on a sheet; rows and columns count from 0.</summary>
public sealed class ExcelReference
{
    public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, string sheetName)
    {
        RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast;
        SheetName = sheetName;
    }

    public int RowFirst { get; }
    public int RowLast { get; }
    public int ColumnFirst { get; }
    public int ColumnLast { get; }

    /// <summary>"[Book]Sheet", as xlSheetNm gives it.</summary>
    public string SheetName { get; }

    /// <summary>One cell's value, or an array for a block; blank cells are ExcelEmpty.</summary>
    public object GetValue()
    {
        var range = ExcelApp.Current.RangeOf(this);
        var values = new object[RowLast - RowFirst + 1, ColumnLast - ColumnFirst + 1];
        for (var r = 0; r < values.GetLength(0); r++)
            for (var c = 0; c < values.GetLength(1); c++)
                values[r, c] = range[r + 1, c + 1].Value ?? ExcelEmpty.Value;
        return values.Length == 1 ? values[0, 0] : values;
    }
}

public static class XlCall
{
    public const int xlfCaller = 89;
    public const int xlSheetNm = 16389;

    /// <summary>xlfCaller: the cell being calculated; xlSheetNm: a reference's "[Book]Sheet".</summary>
    public static object Excel(int xlFunction, params object[] parameters) => xlFunction switch
    {
        xlfCaller => ExcelApp.Caller ?? (object)ExcelError.ExcelErrorRef,
        xlSheetNm => ((ExcelReference)parameters[0]).SheetName,
        _ => throw new NotSupportedException("The stand-in does not run Excel function " + xlFunction),
    };
}

public static class ExcelDnaUtil
{
    /// <summary>Excel's Application object, reached through dynamic: here the in-memory Excel.</summary>
    public static object Application => ExcelApp.Current;

    /// <summary>Excel's main window; the stand-in has none.</summary>
    public static IntPtr WindowHandle => IntPtr.Zero;
}

public static class ExcelAsyncUtil
{
    private static readonly BlockingCollection<ExcelAction> Macros = new();
    private static readonly ConcurrentDictionary<string, Topic> Topics = new();

    static ExcelAsyncUtil()
    {
        new Thread(() =>
        {
            foreach (var macro in Macros.GetConsumingEnumerable())
            {
                try { macro(); }
                catch (Exception e) { Console.Error.WriteLine("Macro failed: " + e); }
            }
        }) { IsBackground = true, Name = "Excel" }.Start();
    }

    /// <summary>Runs the action later on Excel's one macro thread, after those queued before it.</summary>
    public static void QueueAsMacro(ExcelAction action) => Macros.Add(action);

    /// <summary>
    /// One observable per function name and parameters, subscribed on first use and kept while
    /// formulas still ask for it; answers its newest value, #N/A before the first.
    /// </summary>
    public static object Observe(string callerFunctionName, object callerParameters, ExcelObservableSource observableSource)
    {
        var key = callerFunctionName + "|" + (callerParameters is object[] list ? string.Join("|", list) : callerParameters);
        var topic = Topics.GetOrAdd(key, _ => new Topic());
        lock (topic)
        {
            topic.Used = true;
            topic.Subscription ??= observableSource().Subscribe(topic);
            return topic.Value;
        }
    }

    /// <summary>Marks every observable unused before Excel calculates its formulas.</summary>
    internal static void BeginCalculation()
    {
        foreach (var topic in Topics.Values) lock (topic) topic.Used = false;
    }

    /// <summary>Drops the observables that no formula asked for (all of them when unloading).</summary>
    internal static void Disconnect(bool all)
    {
        foreach (var (key, topic) in Topics.ToArray())
        {
            lock (topic) if (topic.Used && !all) continue;
            if (Topics.TryRemove(key, out _)) topic.Subscription?.Dispose();
        }
    }

    private sealed class Topic : IExcelObserver
    {
        public bool Used;
        public IDisposable? Subscription;
        public object Value = ExcelError.ExcelErrorNA;

        public void OnNext(object value) { lock (this) Value = value; }
    }
}
