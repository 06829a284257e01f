using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KeyHole3.Forms;

/// <summary>
/// The log of client activity, shown in a non-modal window so the sheet stays usable behind it.
/// </summary>
internal sealed class ActivityForm : Form
{
    private ActivityForm()
    {
        _status = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(8, 8, 8, 4) };
        _log = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F)
        };
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Starts at -1, which LogVersion never holds, so the first refresh always builds the box.
        _shownVersion = -1;

        FormLayout.Dialog(this, "EvlaRen activity", 640, 360);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;

        var copy = new Button { Text = "Copy" };
        var clear = new Button { Text = "Clear" };
        copy.Click += (_, _) => { if (_log.Text.Length > 0) { Clipboard.SetText(_log.Text); } };
        clear.Click += (_, _) => { EvlaRen.ClearLog(); RefreshView(); };

        Controls.Add(_log);
        Controls.Add(_status);
        Controls.Add(FormLayout.Buttons(copy, clear));

        _timer.Tick += (_, _) => RefreshView();
        EvlaRen.LogChanged += OnLogChanged;

        Shown += (_, _) => { RefreshView(); _timer.Start(); };
        // Unsubscribing on close stops the static event from keeping a closed form alive and
        // calling into it.
        FormClosed += (_, _) => { _timer.Dispose(); EvlaRen.LogChanged -= OnLogChanged; };
    }

    private const int MaxShownLines = 1000;

    private readonly Label _status;
    private readonly TextBox _log;
    private readonly System.Windows.Forms.Timer _timer;
    private long _shownVersion;
    /// <summary>Number of log lines the text box currently reflects.</summary>
    private int _shownCount;

    /// <summary>Opens the activity window, or brings the existing one to the front if it is already open.</summary>
    public static void ShowSingle()
    {
        // Only one window exists at a time; a closed and disposed one is replaced by a new
        // instance.
        if (_open == null || _open.IsDisposed)
        {
            _open = new ActivityForm();
            _open.Show(EvlaRen.ExcelWindow);
        }
        _open.Activate();
    }

    private static ActivityForm? _open;

    /// <summary>Rewrites the text box only when the log has changed.</summary>
    private void RefreshView()
    {
        _status.Text = EvlaRen.Hub.StatusText;
        var version = EvlaRen.LogVersion;
        if (version != _shownVersion)
        {
            _shownVersion = version;
            var lines = EvlaRen.LogLines();
            _shownCount = lines.Length;
            // The queue holds oldest first, so it is reversed to show newest at the top.
            _log.Lines = lines.Reverse().ToArray();
        }
    }

    /// <summary>
    /// A new log line, from any thread. The new lines are put at the top - the log is shown
    /// newest-first - and the shown count and version are updated so the timer does not rebuild
    /// the box afterwards. Calls from other threads are marshalled with BeginInvoke.
    /// </summary>
    /// <remarks>When the log is full its line count stops growing, so new lines are then picked
    /// up by the timer's rebuild instead.</remarks>
    private void OnLogChanged()
    {
        try
        {
            // BeginInvoke rather than Invoke, so a logging thread never blocks on the UI thread.
            if (InvokeRequired) { BeginInvoke(OnLogChanged); return; }
            var lines = EvlaRen.LogLines();
            var count = lines.Length;
            // Once the log is capped, or after a clear, the count no longer grows, so the
            // version-based rebuild in the timer takes over.
            if (count <= _shownCount) { return; }

            // Newest-first, so the new lines go at the front
            var added = lines.Skip(_shownCount).Reverse().ToArray();
            var current = _log.Lines?.ToList() ?? [];
            var combined = added.Concat(current).ToArray();
            // Cut at 1000 lines, keeping the newest since they sit at the front.
            if (combined.Length > MaxShownLines) { combined = combined.Take(MaxShownLines).ToArray(); }
            _log.Lines = combined;
            _shownCount = count;
            // Recording the version stops the next tick from rebuilding what was just shown.
            _shownVersion = EvlaRen.LogVersion;
        }
        catch { /* the window is closing; the 1s timer catches it up if it is still open */ }
    }
}
