/*
 * Lists pending requests to listen to the user's streams and approves or declines the chosen ones
 * through Hub. Showing the form and clicking Refresh both refresh the hub status and rebuild the
 * list from Hub.PendingRequests. Each row keeps its AccessRequest in Tag, so the actions need no
 * lookup. Approve and Decline send the chosen requests one at a time, rebuild the list without a
 * new status call, and put a summary for each request in the message line. SetBusy wraps every hub
 * call so Approve, Decline and Refresh cannot start another run while one is in progress.
 */
using KeyHoleDataModel;
using static KeyHole3.EvlaRen;

namespace KeyHole3.Forms;

/// <summary>
/// People asking to listen to your streams. Approving shares the stream with them.
///
/// Several requests can be approved or declined in one go - it is easy to miss
/// somebody when only one is shown at a time.
/// </summary>
internal sealed class RequestsForm : Form
{
    /// <summary>
    /// Check boxes let several rows be chosen at once. HideSelection is false so a highlighted row
    /// stays visible after focus moves to a button, because ActAsync can fall back to that row.
    /// </summary>
    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        CheckBoxes = true,
        Dock = DockStyle.Fill,
    };
    private readonly Label _message = FormLayout.Note();
    private readonly Button _approve = new() { Text = "Approve" };
    private readonly Button _decline = new() { Text = "Decline" };
    private readonly Button _refresh = new() { Text = "Refresh" };
    private readonly Button _close = new() { Text = "Close", DialogResult = DialogResult.Cancel };

    public RequestsForm()
    {
        FormLayout.Dialog(this, "Requests to listen", 560, 340);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(420, 260);

        _list.Columns.Add("Requested by", 210);
        _list.Columns.Add("Stream", 140);
        _list.Columns.Add("Stream id", 170);

        var heading = FormLayout.Note("These people asked to listen to your streams. "
            + "Approved people see the stream live; declined people are not told why. "
            + "Tick one or more, then Approve or Decline.");
        heading.Dock = DockStyle.Top;
        heading.Padding = new Padding(12, 8, 12, 4);

        _message.Dock = DockStyle.Bottom;
        _message.Padding = new Padding(12, 0, 12, 0);

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
        listHost.Controls.Add(_list);

        // The Fill panel is added before the edge-docked controls, so it gets only the space left
        // over by the heading, the message and the buttons.
        Controls.Add(listHost);
        Controls.Add(heading);
        Controls.Add(_message);
        Controls.Add(FormLayout.Buttons(_approve, _decline, _refresh, _close));
        CancelButton = _close;

        _approve.Click += async (s, e) => await ActAsync(true);
        _decline.Click += async (s, e) => await ActAsync(false);
        _refresh.Click += async (s, e) => await LoadAsync(refresh: true);
        Shown += async (s, e) => await LoadAsync(refresh: true);
    }

    private async Task LoadAsync(bool refresh)
    {
        SetBusy(true);
        try
        {
            // True asks the hub for fresh status first; false only redraws from what Hub already
            // holds.
            if (refresh)
                await Hub.RefreshStatusAsync();

            _list.Items.Clear();
            foreach (var r in Hub.PendingRequests)
            {
                _list.Items.Add(new ListViewItem(new[] { r.email, r.channel_name, r.stream_id.ToString() })
                {
                    Tag = r,
                    Checked = false,
                });
            }
            _message.Text = _list.Items.Count == 0
                ? "No one is waiting."
                : $"{_list.Items.Count} waiting.";
            // A single request is clearly the one meant; several need ticking.
            if (_list.Items.Count == 1)
                _list.Items[0].Checked = true;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ActAsync(bool approve)
    {
        // Ticked rows win. With none ticked, a single highlighted row is taken instead, so one
        // click and then Approve still works. Two or more highlighted rows with no ticks count as
        // nothing chosen.
        var chosen = _list.CheckedItems.Cast<ListViewItem>()
            .Select(i => (AccessRequest)i.Tag!).ToList();
        if (chosen.Count == 0 && _list.SelectedItems.Count == 1)
            chosen.Add((AccessRequest)_list.SelectedItems[0].Tag!);
        if (chosen.Count == 0)
        {
            _message.Text = "Tick the requests first.";
            return;
        }

        SetBusy(true);
        var results = new List<string>();
        try
        {
            // Requests are sent one at a time. A failed reply is recorded with the hub's message
            // and the loop moves on, giving for example "Approved A; B: <message>".
            foreach (var r in chosen)
            {
                var result = approve ? await Hub.ApproveAsync(r) : await Hub.DeclineAsync(r);
                results.Add(result.success
                    ? (approve ? "Approved" : "Declined") + " " + r.email
                    : r.email + ": " + result.message);
            }
        }
        finally
        {
            SetBusy(false);
        }

        // The list is rebuilt without another status refresh. The summary is written afterwards
        // because LoadAsync overwrites the message with the waiting count.
        await LoadAsync(refresh: false);
        _message.Text = string.Join("; ", results);
    }

    private void SetBusy(bool busy)
    {
        UseWaitCursor = busy;
        _approve.Enabled = _decline.Enabled = _refresh.Enabled = !busy;
    }
}
