namespace KeyHole3;

using System;
using System.Collections.Generic;
using System.Threading;
using ExcelDna.Integration;
using static KeyHole3.EvlaRen;
using KeyHoleDataModel;
using KeyHole3.Forms;

/// <summary>
/// Worksheet functions for live data streaming (Excel 365):
///
///   =XLS.VERSION()             -> the add-in's version
///   =XLS.PUBLISH(channel, rng) -> publish a range; collaborators see it live
///   =XLS.LISTEN(stream [,apply_formats]) -> the live table from a collaborator's stream (spills)
///   =XLS.LISTENCELL(stream, row, column) -> one live value from a stream
///   =XLS.STREAMID(channel)     -> the stream id to give the collaborators who listen
///   =XLS.LASTUPDATE(stream)    -> when the publisher last sent data for a stream
///   =XLS.STREAMSTATE(stream)   -> Live / Stale / Cached / Waiting for approval
///   =XLS.STATUS()              -> sign-in and connection summary
/// </summary>
public static class EvlaRenFunctions
{
    private const string Category = "EvlaRen";

    [ExcelFunction(
        Name = "XLS.VERSION",
        Category = Category,
        IsThreadSafe = true,
        Description = "The EvlaRen add-in's version and build date, e.g. \"EvlaRen add-in 1.0.0 (built 2026-10-08 14:05 UTC)\".")]
    public static object Version(
        [ExcelArgument(Name = "[part]", Description = "Optional: \"version\" (e.g. 1.0.0), \"built\" (the build date/time in UTC as an Excel date - format the cell to see it) or \"model\" (the data model version)")] object part)
    {
        // Non-text arguments, including a missing argument, become the empty string and give the
        // full summary.
        string which = (part as string)?.Trim().ToLowerInvariant() ?? "";
        switch (which)
        {
            case "": return AddInInfo.Summary;
            case "version": return AddInInfo.Version;
            // The build time is returned as an Excel serial date (OADate), so the cell needs a
            // date format to read; #N/A when no build time is known.
            case "built": case "build": case "date": return AddInInfo.BuildTimeUtc.HasValue ? AddInInfo.BuildTimeUtc.Value.ToOADate() : (object)ExcelError.ExcelErrorNA;
            case "model": return "1.4";
            default: return "Error: part must be \"version\", \"built\" or \"model\" (or leave it out)";
        }
    }

    [ExcelFunction(
        Name = "XLS.PUBLISH",
        Category = Category,
        Description = "Publishes a range as a live stream. Every change to the range is sent to the listeners you have approved. Returns the publishing status.")]
    public static object Publish(
        [ExcelArgument(Name = "channel", Description = "Your name for the stream (1-64 characters). The same name keeps the same stream.")] string channel,
        [ExcelArgument(Name = "range", Description = "The cells to publish (at most 1000 rows x 100 columns)", AllowReference = true)] object range)
    {
        if (string.IsNullOrWhiteSpace(channel)) return "Error: give the stream a channel name";
        Formats.Place published = null;
        object[,] values;
        if (range is ExcelReference reference)
        {
            object v = reference.GetValue();
            // A single cell reads back as a scalar, not an array, so it is wrapped into a 1x1
            // table to give every stream a two-dimensional shape.
            values = ToPlainValues(v as object[,] ?? new object[,] { { v } });
            published = Formats.PlaceOf(reference);
        }
        else
        {
            values = ToPlainValues(range as object[,] ?? new object[,] { { range } });
        }
        string report = Hub.Publish(channel, values);
        // Format reading is requested only for a reference whose publish did not fail; a literal
        // array has no cells to read formats from.
        if (published != null && !report.StartsWith("Error")) Formats.RequestRead(channel.Trim(), published);
        if (report.StartsWith("Error")) return report;

        string key = channel.Trim();
        // Keyed on the trimmed channel alone, so every cell with the same channel shares one
        // observable and publishing stops only when the last of them is disposed.
        return ExcelAsyncUtil.Observe("XLS.PUBLISH", key, delegate
        {
            return new HubTextObservable(
                () => Hub.PublisherStatus(key),
                // The worksheet function leaves the screen: stop publishing.
                onDispose: () => { Formats.Forget(key); TaskHelpers.SafeFireAndForget(EvlaRen.Hub.StopPublishingAsync(key), "StopPublishing " + key); });
        });
    }

    [ExcelFunction(
        Name = "XLS.LISTEN",
        Category = Category,
        Description = "The live table from a stream (by stream id, or the channel name of a stream you can already see). Spills in Excel 365.")]
    public static object Listen(
        [ExcelArgument(Name = "stream", Description = "The stream id the publisher shared with you (or the channel name of one of your streams)")] string stream,
        [ExcelArgument(Name = "apply_formats", Description = "TRUE (default): use the publisher's number formats (currency, %, dates) in the cells the table fills. FALSE: keep your own.")] object applyFormats)
    {
        if (string.IsNullOrWhiteSpace(stream)) return "Error: give a stream id";
        string key = stream.Trim();
        // Where this formula lives (resolved once) - the publisher's formats go there.
        bool wanted = applyFormats is bool b ? b : !(applyFormats is double d) || d != 0;
        Formats.Place caller = null;
        if (wanted)
        {
            // A failed caller lookup leaves caller null, which just skips format copying instead
            // of failing the formula.
            try { caller = XlCall.Excel(XlCall.xlfCaller) as ExcelReference is { } r ? Formats.PlaceOf(r) : null; }
            catch (Exception) { }
        }
        // The cache key also carries the caller, so the identical formula in
        // two places works them out separately.
        string callerKey = caller == null ? "" : caller.BookSheet + "!" + caller.Row + "," + caller.Column;
        // Shared per stream and per where the formula sits: exactly one Hub
        // subscription however many cells use this formula.
        return ExcelAsyncUtil.Observe("XLS.LISTEN", new object[] { key, callerKey }, delegate
        {
            return new ListenObservable(key, v => v, caller);
        });
    }

    [ExcelFunction(
        Name = "XLS.LISTENCELL",
        Category = Category,
        Description = "One live value from a stream (works in every Excel version).")]
    public static object ListenCell(
        [ExcelArgument(Name = "stream", Description = "The stream id (or the channel name of one of your streams)")] string stream,
        [ExcelArgument(Name = "row", Description = "Row in the stream's table, from 1")] int row,
        [ExcelArgument(Name = "column", Description = "Column in the stream's table, from 1")] int column)
    {
        if (string.IsNullOrWhiteSpace(stream) || row < 1 || column < 1) return "Error: give a stream id, and row and column numbers from 1";
        string key = stream.Trim();
        // Row and column are part of the key, so each cell's selection has its own observable.
        return ExcelAsyncUtil.Observe("XLS.LISTENCELL", new object[] { key, row, column }, delegate
        {
            return new ListenObservable(key, v =>
            {
                // A value that is not a table, such as status or error text, passes through
                // unchanged.
                if (!(v is object[,] data)) return v;
                // Positions outside the current table give an empty string rather than an error,
                // so the cell fills in once the table grows.
                if (row > data.GetLength(0) || column > data.GetLength(1)) return string.Empty;
                return data[row - 1, column - 1];
            });
        });
    }

    [ExcelFunction(
        Name = "XLS.STREAMID",
        Category = Category,
        Description = "The stream id of a channel you publish - share it with the people who should listen.")]
    public static object StreamId(
        [ExcelArgument(Name = "channel", Description = "The channel name used in XLS.PUBLISH")] string channel)
    {
        // Unlike the other functions, a blank channel is not rejected here; it shows the
        // not-yet-published text.
        string key = (channel ?? string.Empty).Trim();
        return ExcelAsyncUtil.Observe("XLS.STREAMID", key, delegate
        {
            return new HubTextObservable(() => Hub.PublishedStreamId(key)?.ToString() ?? "Not published yet");
        });
    }

    [ExcelFunction(
        Name = "XLS.LASTUPDATE",
        Category = Category,
        Description = "When the publisher sent the newest data you have for this stream, as an Excel date/time (format the cell as a time). \"No data yet\" before then.")]
    public static object LastUpdate(
        [ExcelArgument(Name = "stream", Description = "The stream id (or the channel name of one of your streams)")] string stream)
    {
        if (string.IsNullOrWhiteSpace(stream)) return "Error: give a stream id";
        string key = stream.Trim();
        return ExcelAsyncUtil.Observe("XLS.LASTUPDATE", key, delegate
        {
            return new StreamStateObservable(key, () => Hub.ListenerAsOf(key) is DateTime t ? (object)t.ToOADate() : "No data yet");
        });
    }

    [ExcelFunction(
        Name = "XLS.STREAMSTATE",
        Category = Category,
        Description = "Whether a stream's values are live: Live / Stale (publisher offline or reconnecting) / Cached / Waiting for approval.")]
    public static object StreamState(
        [ExcelArgument(Name = "stream", Description = "The stream id (or the channel name of one of your streams)")] string stream)
    {
        if (string.IsNullOrWhiteSpace(stream)) return "Error: give a stream id";
        string key = stream.Trim();
        return ExcelAsyncUtil.Observe("XLS.STREAMSTATE", key, delegate
        {
            return new StreamStateObservable(key, () => Hub.ListenerState(key));
        });
    }

    [ExcelFunction(
        Name = "XLS.STATUS",
        Category = Category,
        Description = "EvlaRen sign-in and connection summary.")]
    public static object Status()
    {
        // An empty key gives all XLS.STATUS cells a single shared observable.
        return ExcelAsyncUtil.Observe("XLS.STATUS", Array.Empty<object>(), delegate
        {
            return new HubTextObservable(() => Hub.StatusText);
        });
    }

    /// <summary>
    /// Converts a cell range from its ExcelDNA form: <see cref="ExcelEmpty"/>
    /// becomes null, error cells become error text.
    /// </summary>
    internal static object[,] ToPlainValues(object[,] range)
    {
        object[,] result = new object[range.GetLength(0), range.GetLength(1)];
        for (int row = 0; row < range.GetLength(0); row++)
        {
            for (int column = 0; column < range.GetLength(1); column++)
            {
                // Blank and missing cells become null and errors become their display text, so
                // published values carry no Excel-DNA types.
                result[row, column] = range[row, column] switch
                {
                    ExcelEmpty or ExcelMissing => null,
                    ExcelError err => ErrorText(err),
                    { } value => value
                };
            }
        }

        return result;
    }

    private static string ErrorText(ExcelError err) => err switch
    {
        ExcelError.ExcelErrorDiv0 => "#DIV/0!",
        ExcelError.ExcelErrorNA => "#N/A",
        ExcelError.ExcelErrorName => "#NAME?",
        ExcelError.ExcelErrorNull => "#NULL!",
        ExcelError.ExcelErrorNum => "#NUM!",
        ExcelError.ExcelErrorRef => "#REF!",
        ExcelError.ExcelErrorValue => "#VALUE!",
        _ => "#ERROR"
    };
}

/// <summary>One text value that downstream cells refresh when the hub's status changes.</summary>
internal sealed class HubTextObservable : IExcelObservable
{
    private readonly Func<string> _text;
    private readonly Action _onDispose;

    public HubTextObservable(Func<string> text, Action onDispose = null)
    {
        _text = text;
        _onDispose = onDispose;
    }

    public IDisposable Subscribe(IExcelObserver observer)
    {
        string last = _text();
        // The current text goes out at once, so the cell shows a value before any status event
        // fires.
        observer.OnNext(last);
        object gate = new object();
        Action handler = () =>
        {
            lock (gate)
            {
                // The text is read, compared and sent under one lock, so two status events on
                // different threads cannot both send the same text, nor send an older text last.
                string text = _text();
                if (text == last) return;
                last = text;
                observer.OnNext(text);
            }
        };
        Hub.StatusChanged += handler;
        // The dispose action runs when Excel drops the observable; for XLS.PUBLISH it is what
        // stops publishing the channel.
        return new Unsubscribe(() => { Hub.StatusChanged -= handler; _onDispose?.Invoke(); });
    }
}

/// <summary>
/// Supplies the latest values of a stream to downstream cells as they arrive.
/// </summary>
internal sealed class ListenObservable : IExcelObservable
{
    private readonly string _stream;
    private readonly Func<object, object> _select;
    private readonly Formats.Place _formulaCell;  // where the formula is, when the publisher's formats are wanted
    private int _rows, _cols;
    private long _appliedVersion = -1;
    private readonly object _gate = new object();

    public ListenObservable(string stream, Func<object, object> select, Formats.Place formulaCell = null)
    {
        _stream = stream;
        _select = select;
        _formulaCell = formulaCell;
    }

    public IDisposable Subscribe(IExcelObserver observer)
    {
        // Both callbacks capture this local: OnFormats bumps it with Interlocked and
        // ApplyCellFormats compares it with _appliedVersion under _gate, so each format event is
        // applied once.
        long version = 0;                          // values and format events arrive on unrelated threads
        IDisposable sub = null;
        void ApplyCellFormats(bool force)
        {
            if (_formulaCell == null) return;
            List<CellFormat> formats = Hub.ListenerFormats(_stream);
            lock (_gate)
            {
                // A forced apply on a shape change always runs, since the formats must cover the
                // new rows and columns; an unforced one is skipped when this version is already
                // applied or there is nothing to apply.
                if (formats.Count == 0 || !force && _appliedVersion == version) return;
                _appliedVersion = version;
            }
            Formats.Apply(_formulaCell, formats, _rows, _cols);
        }
        void OnValue(object value)
        {
            // Only a change of shape re-applies formats here, so a stream of same-sized updates
            // does not rewrite cell formats on every value.
            if (value is object[,] matrix && (matrix.GetLength(0) != _rows || matrix.GetLength(1) != _cols))
            {
                _rows = matrix.GetLength(0);
                _cols = matrix.GetLength(1);
                ApplyCellFormats(force: true);
            }
            observer.OnNext(_select(value));
        }
        void OnFormats(string received)
        {
            // The event carries a stream name, matched without regard to case, so only events for
            // this listener's stream count.
            if (!string.Equals(received, _stream, StringComparison.OrdinalIgnoreCase)) return;
            Interlocked.Increment(ref version);
            ApplyCellFormats(force: false);
        }
        sub = Hub.Subscribe(_stream, OnValue);
        Action<string> onFormats = OnFormats;
        Hub.FormatsChanged += onFormats;
        // The FormatsChanged handler is removed first, so a late format event cannot apply formats
        // after the value subscription is gone.
        return new Unsubscribe(() => { Hub.FormatsChanged -= onFormats; sub.Dispose(); });
    }
}

/// <summary>Recomputes downstream cells from <see cref="EvlaRen.Hub"/> status events.</summary>
internal sealed class StreamStateObservable : IExcelObservable
{
    private readonly string _stream;
    private readonly Func<object> _value;

    public StreamStateObservable(string stream, Func<object> value)
    {
        _stream = stream;
        _value = value;
    }

    public IDisposable Subscribe(IExcelObserver observer)
    {
        object gate = new object();
        object last = null;
        void Emit()
        {
            object value = _value();
            // Equals treats a repeated boxed double or string as unchanged, so a status event that
            // leaves the value the same does not recalculate the cell.
            lock (gate) { if (Equals(value, last)) return; last = value; }
            observer.OnNext(value);
        }
        // The subscription drives the refresh when the publisher's data
        // arrives; the status handler covers the transitions (for instance
        // reconnecting) that send no values.
        IDisposable sub = Hub.Subscribe(_stream, _ => Emit());
        Action onStatus = Emit;
        Hub.StatusChanged += onStatus;
        // Emitted after both handlers are attached, so a change arriving while subscribing is not
        // missed; last starts null, so this first value always goes out.
        Emit();
        return new Unsubscribe(() => { Hub.StatusChanged -= onStatus; sub.Dispose(); });
    }
}

/// <summary>Runs an action once; later calls do nothing.</summary>
internal sealed class Unsubscribe : IDisposable
{
    private Action _action;

    public Unsubscribe(Action action) => _action = action;

    /// <summary>
    /// Exchange takes the action out atomically, so a second Dispose, even on another thread, finds
    /// null and does nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
}

/// <summary>
/// Opens the sign-in and approval windows on the main Excel thread.
/// </summary>
internal static class SignInPrompts
{
    private static int _showing;
    private static string _lastProblem = "";

    /// <summary>The window text shown if someone chooses <b>Not now</b> - where to find sign-in again.</summary>
    private const string LaterText =
        "You can sign in any time: open the EvlaRen tab on Excel's ribbon and click Sign In.\n\n" +
        "No account yet? Use the link in the sign-in window to create one - it's free to try.";

    /// <summary>
    /// Runs <paramref name="show"/> on Excel's main thread, at most one at a
    /// time, when Excel can take a dialog.
    /// </summary>
    private static void RunOnExcel(string what, Action show)
    {
        ExcelAsyncUtil.QueueAsMacro(delegate
        {
            if (!ExcelIsInteractive()) return;
            // Only one prompt at a time; a request arriving while another window is open is
            // dropped, not queued.
            if (Interlocked.Exchange(ref _showing, 1) == 1) return;
            try { show(); }
            catch (Exception ex) { EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Could not show the {what} window: {ex.Message}"); }
            finally { Interlocked.Exchange(ref _showing, 0); }
        });
    }

    /// <summary>Offers sign-in the first time the add-in runs on this computer.</summary>
    public static void FirstUse()
    {
        RunOnExcel("first use", delegate
        {
            // Marked before the window opens, so closing it or a failure still counts as welcomed.
            EvlaRen.MarkWelcomed();                // asked once

            using SignInForm dialog = new SignInForm("Welcome to EvlaRen! Sign in to publish ranges live and to listen to streams shared with you. New here? Create a free account on the web site.");
            if (dialog.ShowDialog(EvlaRen.ExcelWindow) == System.Windows.Forms.DialogResult.OK) return;
            // First-time user chose "Not now": branded window that points
            // back at the ribbon's Sign In button, so they can always get
            // back in later.
            NoticeForm.Ask("You're not signed in yet",
                LaterText,
                ("ok", "OK"));
        });
    }

    /// <summary>
    /// A sign-in problem: offers sign-in again and the password reset page.
    /// </summary>
    public static void SessionProblem(string code, string message, bool clearedStoredSession)
    {
        string key = code ?? "";
        // The same problem code is not queued again while a window is up; _lastProblem is updated
        // even when the request is later dropped.
        if (key == _lastProblem && _showing == 1) return;      // already being shown
        _lastProblem = key;

        RunOnExcel("session problem", delegate
        {
            // The check runs on Excel's thread when the window would open, since sign-in may have
            // succeeded while this waited in the queue.
            if (Hub.SignedIn) return;                        // signed in again in the meantime
            var advice = LoginHelp.Describe(code, message, clearedStoredSession);

            // Branded window rather than MessageBox, with a "Not now" choice
            // and a path back to sign-in later via the ribbon.
            var buttons = new List<(string Tag, string Caption)>();
            if (advice.OfferSignIn) buttons.Add(("signin", "Sign in again"));
            if (advice.OfferReset) buttons.Add(("reset", "Reset password"));
            // With no other choice the single button reads OK rather than Not now.
            buttons.Add(("later", buttons.Count == 0 ? "OK" : "Not now"));

            string advisory = advice.Text + (advice.OfferSignIn ? "\n\nIf you choose Not now, use Sign In on the EvlaRen ribbon tab later." : "");
            string result = NoticeForm.Ask(advice.Title, advisory, buttons.ToArray());
            if (result == "signin")
            {
                using SignInForm dialog = new SignInForm(null);
                dialog.ShowDialog(EvlaRen.ExcelWindow);
            }
            else if (result == "reset")
            {
                AccountSite.Open(AccountSite.ResetPassword(Hub.Manager.Server));
                NoticeForm.Ask("Check your email",
                    "We've opened the EvlaRen password page in your browser. Enter your email there and we'll send a reset link.\n\nWhen you've chosen a new password, click Sign In on the EvlaRen ribbon tab.",
                    ("ok", "OK"));
            }
            EvlaRen.RefreshUi();
        });
    }

    /// <summary>
    /// Another instance publishing the same channel took it over.
    /// <paramref name="reason"/> says whether it was another window here or
    /// another computer.
    /// </summary>
    public static void PublishingStopped(string channel, string reason)
    {
        RunOnExcel("publishing stopped", delegate
        {
            // The reason is matched as exact text, so any other wording counts as publishing moved
            // elsewhere.
            bool here = reason == "this channel is already published by another Excel on this computer";
            string advisory =
                (here
                    ? $"'{channel}' is already being published by another Excel window on this computer, so this one hasn't started publishing it."
                    : $"'{channel}' is now being published from another Excel window or computer, so publishing from this one has stopped.") +
                "\n\nA stream has one publisher at a time - the most recent one wins. Listeners see the values from that one only.\n\n" +
                "Publish from here instead? The other one will stop. (You can also do this later with Retry Now on the EvlaRen tab.)";

            string choice = NoticeForm.Ask(
                here ? "Already published on this computer" : "Publishing moved elsewhere",
                advisory,
                ("here", "Publish from here"),
                ("leave", "Leave it"));
            if (choice == "here") Hub.TakeOverPublishing(channel);
            EvlaRen.RefreshUi();
        });
    }

    /// <summary>True when Excel can take a dialog right now.</summary>
    private static bool ExcelIsInteractive()
    {
        try
        {
            dynamic application = ExcelDnaUtil.Application;
            return (bool)application.Visible && (bool)application.Interactive;
        }
        catch { return true; }   // when unsure, show
    }
}
