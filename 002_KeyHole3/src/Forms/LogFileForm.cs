/*
 * Shows the log file's state as reported by Logger: a coloured status line, the active path and
 * every folder attempt in order. ShowStatus reads Logger's current values and redraws all of
 * these. It runs at construction, after Try again, and whenever Logger raises its status-changed
 * event while the form is open. The buttons copy the path, open the folder or file through the
 * shell, or ask Logger to retry opening a log file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using KeyHoleDataModel;

namespace KeyHole3.Forms
{
    /// <summary>
    /// Shows what EvlaRen is writing to on disk: the resolved log file path, the
    /// folders tried in order, and the most recent failure (if any) - so someone
    /// knows exactly where to look, and can retry or copy the path without digging
    /// through AppData.
    /// </summary>
    internal sealed class LogFileForm : Form
    {
        /// <summary>
        /// Its colour and text show which of three states ShowStatus found: no log file, a file
        /// with a write error, or a file being written.
        /// </summary>
        private readonly Label _state;
        private readonly TextBox _path;
        private readonly TextBox _tried;
        private readonly Button _copy;
        private readonly Button _openFolder;
        private readonly Button _openFile;
        private readonly Button _retry;
        private readonly Button _close;
        private readonly Label _note;

        public LogFileForm()
        {
            _state = new Label { AutoSize = true, MaximumSize = new Size(520, 0),
                                 Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            // The box is read-only but still selectable, and it selects its whole text on focus,
            // so the path can be copied by hand.
            _path = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                                  Font = new Font("Consolas", 9.5F) };
            _tried = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 110,
                                   BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9F) };
            _copy = new Button { Text = "Copy path" };
            _openFolder = new Button { Text = "Open folder" };
            _openFile = new Button { Text = "Open log file" };
            _retry = new Button { Text = "Try again" };
            _close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
            _note = FormLayout.Note("");

            FormLayout.Dialog(this, "EvlaRen log file", 560, 360);

            var grid = FormLayout.Grid(1);
            grid.Controls.Add(_state);
            grid.Controls.Add(FormLayout.Label("Log file (select and copy, or use Copy path):"));
            _path.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _path.Width = 520;
            grid.Controls.Add(_path);

            var actions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 6) };
            foreach (var b in new[] { _copy, _openFolder, _openFile, _retry })
            {
                b.AutoSize = true;
                b.MinimumSize = new Size(96, 28);
                actions.Controls.Add(b);
            }
            grid.Controls.Add(actions);

            grid.Controls.Add(FormLayout.Label("Folders tried, in order:"));
            _tried.Width = 520;
            grid.Controls.Add(_tried);

            grid.Controls.Add(_note);
            Controls.Add(grid);
            Controls.Add(FormLayout.Buttons(_close));
            CancelButton = _close;

            _copy.Click += (s, e) =>
            {
                // Clipboard.SetText rejects an empty string, so nothing is copied while no log
                // file is active.
                if (_path.Text.Length == 0) return;
                // Clipboard access can fail while another program holds the clipboard open; the
                // error appears in the note instead of being thrown.
                try { Clipboard.SetText(_path.Text); _note.Text = "Path copied."; }
                catch (Exception ex) { _note.Text = "Couldn't copy: " + ex.Message; }
            };
            // The /n, switch makes Explorer open the folder in a new window, while the file itself
            // is opened through its shell association.
            _openFolder.Click += (s, e) => Open(Logger.LogFolder, explorerPrefix: "/n,");
            _openFile.Click += (s, e) => Open(Logger.LogFilePath, explorerPrefix: "");
            _retry.Click += (s, e) =>
            {
                // The status is redrawn at once after the retry, and the note reports whether a
                // log file is now active.
                Logger.RetryLogFile();
                ShowStatus();
                _note.Text = Logger.LogFileActive ? "Log file opened." : "Still no folder works - see the list above.";
            };
            _path.GotFocus += (s, e) => _path.SelectAll();

            // Removing the handler when the form closes stops Logger's event from redrawing the
            // closed form or keeping it referenced.
            Logger.LogFileStatusChanged += OnChanged;
            FormClosed += (s, e) => Logger.LogFileStatusChanged -= OnChanged;

            ShowStatus();
        }

        private void OnChanged()
        {
            // BeginInvoke queues the redraw on the form's UI thread, so the event can be raised
            // from any thread. The call is skipped before the window handle exists or after
            // disposal, when BeginInvoke would throw.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowStatus));
        }

        private void ShowStatus()
        {
            var attempts = Logger.LogFileAttempts;
            var active = Logger.LogFilePath;

            // A null path means no folder could be written. The path box is cleared, and the Copy,
            // Open folder and Open file buttons are disabled below.
            if (active == null)
            {
                _state.ForeColor = Color.Firebrick;
                _state.Text = "✖  No log file: none of the folders below could be written to. "
                            + "EvlaRen keeps working; messages still appear in the Activity window. "
                            + "To choose a folder, set the EVLAREN_LOG_DIR environment variable and restart Excel.";
                _path.Text = "";
            }
            else if (Logger.LogFileWriteError != null)
            {
                _state.ForeColor = Color.DarkOrange;
                _state.Text = "!  The log file was opened, but writing to it failed since: " + Logger.LogFileWriteError;
                _path.Text = active;
            }
            else
            {
                _state.ForeColor = Color.SeaGreen;
                // A count above one is reported as a fallback: with three attempts the text says
                // the first 2 could not be used.
                _state.Text = attempts.Count > 1
                    ? $"✔  Writing to the log file below (fallback folder - the first {attempts.Count - 1} could not be used)."
                    : "✔  Writing to the log file below.";
                _path.Text = active;
            }

            _copy.Enabled = _openFolder.Enabled = _openFile.Enabled = active != null;

            // Each attempt is numbered from 1, with the status padded to a fixed width. A failed
            // attempt reads "2. FAILED" followed by the folder and its error; a working one reads
            // "1. OK" followed by the folder alone.
            _tried.Text = string.Join(Environment.NewLine, attempts.Select((a, i) =>
                $"{i + 1}. {(a.Ok ? "OK    " : "FAILED")}  {a.Folder}{(a.Ok ? "" : "  - " + a.Error)}"));
        }

        private void Open(string target, string explorerPrefix)
        {
            if (string.IsNullOrEmpty(target)) return;
            try
            {
                // Quotes around the target keep a path that contains spaces together as a single
                // Explorer argument.
                if (explorerPrefix.Length > 0)
                    Process.Start(new ProcessStartInfo("explorer.exe", explorerPrefix + "\"" + target + "\"") { UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex) { _note.Text = "Couldn't open it: " + ex.Message; }
        }

        /// <summary>Show the form on the Excel window.</summary>
        public static void ShowDialogOnExcel()
        {
            using var form = new LogFileForm();
            form.ShowDialog(EvlaRen.ExcelWindow);
        }
    }
}
