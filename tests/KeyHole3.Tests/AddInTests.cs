/*
 * Each test loads the add-in into a new Excel, then checks what its worksheet functions, settings
 * and ribbon labels answer. Load overwrites the saved settings file before starting Excel, so the
 * add-in reads those settings as it loads. Every test unloads Excel in a finally block. The xUnit
 * collection runs these tests one at a time, because they share the settings file and static state
 * such as EvlaRen.Hub and Logger.Level.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using KeyHoleDataModel;
using Newtonsoft.Json;

namespace KeyHole3.Tests;

/// <summary>The add-in as Excel runs it: loaded through its IExcelAddIn class, formulas calculated.</summary>
[Collection("add-in")]
public class AddInTests
{
    /// <summary>
    /// Load overwrites this file, so running the tests replaces the current user's saved settings.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen", "settings.json");
    /// <summary>
    /// A stream id that gets past the functions' argument checks, so the theory rows below reach
    /// the signed-out answers rather than the argument errors.
    /// </summary>
    const string Id = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";

    /// <summary>Starts a new Excel and loads the add-in with these saved settings.</summary>
    internal static (ExcelApp Excel, ExcelDna.Integration.CustomUI.ExcelRibbon Ribbon) Load(SessionStore.Settings settings)
    {
        // The folder may not exist yet on a fresh machine, and WriteAllText would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(settings));
        var excel = ExcelApp.Start();
        return (excel, excel.Load(typeof(AddIn).Assembly));
    }

    /// <summary>Waits until the macros queued so far have run on Excel's thread.</summary>
    internal static void AfterMacros()
    {
        using var done = new ManualResetEventSlim();
        ExcelAsyncUtil.QueueAsMacro(() => done.Set());
        // A macro that has not run within 5 seconds fails the test instead of hanging it.
        Assert.True(done.Wait(5000));
    }

    static object Calculate(ExcelApp excel, string formula)
    {
        // Z100 lies outside every range the formulas here refer to (A1, A1:B2, A1:A1001), so a
        // formula never refers to its own cell.
        var cell = excel.ActiveSheet.Range["Z100"];
        cell.Formula = formula;
        excel.Calculate();
        return cell.Value;
    }

    [Fact]
    public void TheAddInStartsWithItsSavedSettingsAndStops()
    {
        var (excel, _) = Load(new SessionStore.Settings { Server = "http://localhost:1/evlaren", LoggingLevel = "Warning", UpdateIntervalMs = 500, Welcomed = true });
        try
        {
            Assert.Equal("http://localhost:1/evlaren", EvlaRen.Hub.Manager.Server.BaseURL);
            Assert.Equal(LogLevel.Warning, Logger.Level);
            // The settings above are asserted straight after Load, but the RTD throttle is checked
            // only after the macros queued so far have run.
            AfterMacros();
            Assert.Equal(500, excel.RTD.ThrottleInterval);
            Assert.IsType<FileStreamCache>(EvlaRen.Hub.Cache);

            var sheet = excel.ActiveSheet;
            sheet.Range["A1"].Formula = "=XLS.STATUS()";
            sheet.Range["A2"].Formula = "=XLS.PUBLISH(\"prices\", C1:D2)";
            excel.Calculate();
            Assert.Equal("Not signed in", sheet.Range["A1"].Value);
            // PUBLISH records its channel even while nobody is signed in.
            Assert.Equal(new[] { "prices" }, EvlaRen.Hub.PublishedChannels);
        }
        finally
        {
            excel.Unload();
            // Logger.Level is static, so without this reset Warning would carry over into later
            // tests.
            Logger.Level = LogLevel.Info;
        }
        // After unloading, no published channel remains.
        Assert.Empty(EvlaRen.Hub.PublishedChannels);
    }

    [Fact]
    public void VersionAnswersEachPart()
    {
        var (excel, _) = Load(new SessionStore.Settings { Welcomed = true });
        try
        {
            Assert.Matches(@"^EvlaRen add-in 1\.0\.0 \(built \d{4}-\d\d-\d\d \d\d:\d\d UTC\)$", (string)Calculate(excel, "=XLS.VERSION()"));
            // The trailing space and the capital letter still select the version part.
            Assert.Equal("1.0.0", Calculate(excel, "=XLS.VERSION(\"Version \")"));
            Assert.Equal("1.4", Calculate(excel, "=XLS.VERSION(\"model\")"));
            // The build time comes back as an OLE Automation date, which is checked to fall within
            // the last day.
            var built = DateTime.FromOADate((double)Calculate(excel, "=XLS.VERSION(\"built\")"));
            Assert.InRange(built, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.StartsWith("Error: part must be", (string)Calculate(excel, "=XLS.VERSION(\"size\")"));
        }
        finally { excel.Unload(); }
    }

    /// <summary>
    /// Each row loads Excel without a signed-in session; A1:A1001 is 1001 rows, one more than the
    /// 1000-row limit.
    /// </summary>
    [Theory]
    [InlineData("=XLS.PUBLISH(\"\", A1)", "Error: give the stream a channel name")]
    [InlineData("=XLS.PUBLISH(\"big\", A1:A1001)", "Error: at most 1000 rows x 100 columns can be published")]
    [InlineData("=XLS.PUBLISH(\"prices\", A1:B2)", "Sign in to EvlaRen to publish")]
    [InlineData("=XLS.STREAMID(\"prices\")", "Not published yet")]
    [InlineData("=XLS.LISTEN(\" \")", "Error: give a stream id")]
    [InlineData("=XLS.LISTEN(\"" + Id + "\")", "Sign in to EvlaRen to listen")]
    [InlineData("=XLS.LISTENCELL(\"" + Id + "\", 0, 1)", "Error: give a stream id, and row and column numbers from 1")]
    [InlineData("=XLS.LISTENCELL(\"" + Id + "\", 2, 3)", "Sign in to EvlaRen to listen")]
    [InlineData("=XLS.LASTUPDATE(\"\")", "Error: give a stream id")]
    [InlineData("=XLS.LASTUPDATE(\"" + Id + "\")", "No data yet")]
    [InlineData("=XLS.STREAMSTATE(\"\")", "Error: give a stream id")]
    [InlineData("=XLS.STREAMSTATE(\"" + Id + "\")", "Signed out")]
    public void WorksheetFunctionsAnswerTheirErrorsAndSignedOutStates(string formula, string answer)
    {
        var (excel, _) = Load(new SessionStore.Settings { Welcomed = true });
        try { Assert.Equal(answer, Calculate(excel, formula)); }
        finally { excel.Unload(); }
    }

    /// <summary>
    /// A fake ribbon UI that counts Invalidate calls, so a test can wait until the ribbon asks for
    /// new labels.
    /// </summary>
    sealed class RibbonUI : IRibbonUI
    {
        public readonly SemaphoreSlim Invalidated = new(0);
        public void Invalidate() => Invalidated.Release();
    }

    sealed record Control(string Id) : IRibbonControl;

    [Fact]
    public void RibbonLabelsFollowTheSnapshot()
    {
        // The server setting "dev" shows in the label below as "Dev (this PC)".
        var (excel, loaded) = Load(new SessionStore.Settings { Server = "dev", Welcomed = true });
        var ribbon = Assert.IsType<Ribbon>(loaded);
        var ui = new RibbonUI();
        try
        {
            // OnLoad hands the ribbon the fake UI, so its later Invalidate calls release the
            // semaphore.
            ribbon.OnLoad(ui);
            Assert.Contains("onLoad=\"OnLoad\"", ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            Assert.Equal("Sign In", ribbon.GetLabel(new Control("signIn")));
            Assert.Equal("Not signed in - Dev (this PC)", ribbon.GetLabel(new Control("who")));
            Assert.Equal("Requests", ribbon.GetLabel(new Control("requests")));
            Assert.Equal("Publishing 0, listening 0", ribbon.GetLabel(new Control("streaming")));
            Assert.Equal("0 live listener(s), 0 B sent", ribbon.GetLabel(new Control("listeners")));

            // A log folder that cannot hold a log file makes the ribbon invalidate and report "(no
            // log file)".
            Logger.UseLogFolders(new[] { "/proc/no-log-here" });
            Assert.True(ui.Invalidated.Wait(5000));
            Assert.Equal("Settings (no log file)", ribbon.GetLabel(new Control("settings")));
        }
        finally
        {
            // This restores the default log folders, which is why the settings label is plain
            // "Settings" again after unloading.
            Logger.UseLogFolders(null);
            excel.Unload();
        }
        Assert.Equal("Settings", ribbon.GetLabel(new Control("settings")));
    }
}
