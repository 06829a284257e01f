/*
 * Lets the user pick or enter a stream id and a target cell, then writes an =XLS.LISTEN formula
 * for that id into the cell. On first show the list fills from the hub's cached status, and
 * fetches a fresh status first only if none is cached yet. Refresh and Find a stream reload it
 * from the hub. Picking a row copies its id into the id box. Listen then checks both boxes, asks
 * before overwriting a non-empty cell, writes the formula and closes with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using KeyHoleDataModel;

namespace KeyHole3.Forms
{
    /// <summary>
    /// Put a table of a stream's data into a cell, and have it catch up as the
    /// stream changes. Either a stream you own ("send me back my data") or someone
    /// else's stream you've been given access to — by the owner's stream id, or by
    /// finding them by user name and channel (the owner still has to approve first).
    /// </summary>
    internal sealed class ListenForm : Form
    {
        /// <summary>
        /// Two columns are added in the constructor: channel name, then stream id. The selection
        /// handler reads the id back from SubItems[1].
        /// </summary>
        private readonly ListView _streams = new()
        {
            View = View.Details, FullRowSelect = true, HideSelection = false,
            MultiSelect = false, Height = 150
        };
        private readonly TextBox _id = new() { PlaceholderText = "Paste the stream id you were given" };
        private readonly TextBox _cell = new();
        /// <summary>
        /// Starts in the error colour. LoadAsync switches it to grey for its empty-list hint, and
        /// Listen switches it back before checking the input.
        /// </summary>
        private readonly Label _message = FormLayout.Note("", Color.Firebrick);
        private readonly Button _listen = new() { Text = "Listen" };
        private readonly Button _refresh = new() { Text = "Refresh list" };
        private readonly Button _find = new() { Text = "Find a stream..." };
        private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public ListenForm() : this(null)
        {
        }

        /// <summary>
        /// A non-null streamId is pre-filled into the id box; the parameterless constructor passes
        /// null and leaves the box blank.
        /// </summary>
        public ListenForm(Guid? streamId)
        {
            FormLayout.Dialog(this, "Listen to a stream", 520, 420);
            var grid = FormLayout.Grid(2);

            _streams.Columns.Add("Channel", 170);
            _streams.Columns.Add("Stream id", 290);

            FormLayout.Span(grid, FormLayout.Note(
                "Streams you can listen to (yours and ones you have been given access to). " +
                "For someone else's stream, paste the id they gave you, or use Find a stream to " +
                "look it up by the owner's user name - either way the owner must approve you " +
                "before any data is shown."));
            FormLayout.Span(grid, _streams);
            _streams.Dock = DockStyle.Fill;
            FormLayout.Row(grid, "Stream id", _id);
            FormLayout.Row(grid, "Put the table at", _cell);
            FormLayout.Span(grid, FormLayout.Note(
                "The table spills down and right from this cell (Excel 365). " +
                "In older Excel use =XLS.LISTENCELL(id, row, column)."));
            FormLayout.Span(grid, _message);

            Controls.Add(grid);
            // Buttons adds them in reverse to a right-to-left bar, so they read Listen, Find,
            // Refresh, Cancel from left to right.
            Controls.Add(FormLayout.Buttons(_listen, _find, _refresh, _cancel));
            AcceptButton = _listen;
            CancelButton = _cancel;

            _cell.Text = ExcelOps.ActiveCellAddress();
            if (streamId.HasValue) _id.Text = streamId.Value.ToString();

            // The id box changes only when the find dialog returns OK with an id; otherwise it
            // keeps its text.
            _find.Click += async (s, e) =>
            {
                using var find = new FindStreamForm();
                if (find.ShowDialog(this) == DialogResult.OK && find.StreamId.HasValue)
                    _id.Text = find.StreamId.Value.ToString();
                await LoadAsync(refresh: true);   // pick up the new request either way
            };
            _streams.SelectedIndexChanged += (s, e) =>
            {
                if (_streams.SelectedItems.Count == 1)
                    _id.Text = _streams.SelectedItems[0].SubItems[1].Text;
            };
            _refresh.Click += async (s, e) => await LoadAsync(refresh: true);
            _listen.Click += (s, e) => Listen();
            // The hub status is fetched on first show only if none is cached yet; otherwise the
            // cached list appears at once.
            Shown += async (s, e) => await LoadAsync(refresh: EvlaRen.Hub.LastStatus == null);
        }

        /// <summary>
        /// Refresh stays disabled while loading, so clicks cannot start overlapping loads. The
        /// finally block re-enables it even if the hub call throws.
        /// </summary>
        private async Task LoadAsync(bool refresh)
        {
            _refresh.Enabled = false;
            try
            {
                if (refresh) await EvlaRen.Hub.RefreshStatusAsync();
                _streams.Items.Clear();
                var streams = EvlaRen.Hub.LastStatus?.available_streams ?? new List<StreamGroup>();
                // Entries that share a stream id collapse to the first one seen, and the rows are
                // then sorted by channel name. For example, one id listed under two channels gives
                // a single row with the first channel.
                foreach (var g in streams
                    .GroupBy(g => g.stream_id).Select(x => x.First())
                    .OrderBy(g => g.channel_name))
                {
                    _streams.Items.Add(new ListViewItem(new[] { g.channel_name, g.stream_id.ToString() }));
                }
                if (_streams.Items.Count == 0)
                {
                    _message.Text = "No streams yet - paste a stream id someone shared with you.";
                    _message.ForeColor = SystemColors.GrayText;
                }
            }
            finally { _refresh.Enabled = true; }
        }

        private void Listen()
        {
            _message.ForeColor = Color.Firebrick;
            var idText = _id.Text.Trim();
            // Dollar signs are stripped, so an absolute reference such as $C$4 is passed on as C4.
            var cell = _cell.Text.Trim().Replace("$", "");
            // Only the id's format is checked here; the trimmed text as typed, not a re-formatted
            // Guid, goes into the formula.
            if (!Guid.TryParse(idText, out _))
            {
                _message.Text = "That is not a stream id (it looks like 1b4e28ba-2fa1-11d2-883f-0016d3cca427).";
                return;
            }
            if (cell.Length == 0)
            {
                _message.Text = "Choose a cell for the table.";
                return;
            }
            try
            {
                // Choosing Cancel in the prompt returns with the dialog still open, so another
                // cell can be entered.
                if (!ExcelOps.IsEmpty(cell) &&
                    MessageBox.Show(this, cell + " is not empty. Replace its contents?",
                        "Listen", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

                ExcelOps.SetFormula(cell, "=XLS.LISTEN(" + ExcelOps.Quote(idText) + ")");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A failure from any of the Excel calls, including the emptiness check, lands here
                // and leaves the dialog open.
                _message.Text = "Could not write the formula: " + ex.Message;
            }
        }
    }
}
