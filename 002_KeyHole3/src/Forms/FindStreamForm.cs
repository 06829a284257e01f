/*
 * Searches for streams by the publisher's user name and a channel name, lists the scored matches,
 * and sends an access request for the chosen one. SearchAsync fills the list with rows whose Tag
 * holds the match, and UpdateRequestButton reads that match's state to set the request button.
 * RequestAsync sends the request for the selected row and rewrites that row's status text. If the
 * reply says the user is already a member and carries a stream id, it sets StreamId and closes
 * with OK. SetBusy disables the inputs while a call is out, and each call's finally re-enables
 * them and recomputes the request button.
 */
using System.Drawing;
using System.Windows.Forms;

using KeyHoleDataModel;

namespace KeyHole3.Forms;

/// <summary>
/// Finds a stream by who publishes it and its channel name, and lets the user request access to a
/// match.
/// </summary>
internal sealed class FindStreamForm : Form
{
    public FindStreamForm()
    {
        _user = new TextBox { PlaceholderText = "exact user name, e.g. jane.doe" };
        _user.MaxLength = 32;
        _channel = new TextBox { PlaceholderText = "channel name, as best you remember it" };
        _channel.MaxLength = 128;
        _results = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            Height = 150
        };
        _message = FormLayout.Note("", Color.Firebrick);
        _search = new Button { Text = "Search" };
        _request = new Button { Text = "Request access", Enabled = false };
        _close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };

        FormLayout.Dialog(this, "Find a stream", 540, 430);
        var grid = FormLayout.Grid(2);

        _results.Columns.Add("Channel", 230);
        _results.Columns.Add("Match", 60);
        _results.Columns.Add("Status", 200);

        FormLayout.Span(grid, FormLayout.Note(
            "Know who publishes the stream? Enter their exact user name and the channel name as best you remember it; similar names are listed. Both are required.", null));
        FormLayout.Row(grid, "Owner's user name", _user);
        FormLayout.Row(grid, "Channel name", _channel);
        FormLayout.Span(grid, _results);
        _results.Dock = DockStyle.Fill;
        FormLayout.Span(grid, FormLayout.Note(
            "Approval is required: requesting access tells the stream's owner, in Excel and on their dashboard, "
            + "that you'd like to listen. No data is shown until they approve; once they do, "
            + "the stream appears in Listen to Stream.", null));
        FormLayout.Span(grid, _message);
        Controls.Add(grid);
        Controls.Add(FormLayout.Buttons(_search, _request, _close));
        AcceptButton = _search;
        CancelButton = _close;

        _search.Click += async (_, _) => await SearchAsync();
        _request.Click += async (_, _) => await RequestAsync();
        _results.SelectedIndexChanged += (_, _) => UpdateRequestButton();
        _results.DoubleClick += async (_, _) => { if (_request.Enabled) { await RequestAsync(); } };
        // Editing the owner clears the results because RequestAsync pairs the owner box's current
        // text with the row's channel name, so old rows would be requested under a different
        // owner.
        _user.TextChanged += (_, _) => { _results.Items.Clear(); UpdateRequestButton(); };
    }

    private readonly TextBox _user;
    private readonly TextBox _channel;
    private readonly ListView _results;
    private readonly Label _message;
    private readonly Button _search;
    private readonly Button _request;
    private readonly Button _close;

    /// <summary>
    /// Set when the chosen stream is already listenable - tells the caller which stream it is.
    /// </summary>
    public Guid? StreamId { get; private set; }

    /// <summary>
    /// Keys are the state strings from the server; a state not listed here is shown as its raw
    /// text, and a null state as an empty cell.
    /// </summary>
    private static readonly Dictionary<string, string> StateText = new()
    {
        ["available"] = "Not shared with you yet",
        ["pending"] = "Access requested - waiting for the owner",
        ["member"] = "Already in your Listen list"
    };

    /// <summary>
    /// Null when no row is selected or the row's Tag is not a StreamMatch; MultiSelect is off, so
    /// at most one row can be selected.
    /// </summary>
    private StreamMatch? Selected =>
        _results.SelectedItems.Count == 1 ? _results.SelectedItems[0].Tag as StreamMatch : null;

    private void UpdateRequestButton()
    {
        var match = Selected;
        // Only an "available" match can be requested; with no selection the state is null, so the
        // button is disabled and keeps the label "Request access".
        _request.Enabled = match?.state == "available";
        _request.Text = match?.state == "member" ? "Already yours"
            : match?.state == "pending" ? "Already requested" : "Request access";
    }

    private void Say(string text, bool error)
    {
        _message.Text = text;
        _message.ForeColor = error ? Color.Firebrick : SystemColors.GrayText;
    }

    private async Task SearchAsync()
    {
        var user = _user.Text.Trim();
        var channel = _channel.Text.Trim();
        if (user.Length == 0 || channel.Length == 0)
        {
            Say("Enter both the owner's user name and a channel name.", true);
            return;
        }
        SetBusy(true);
        try
        {
            Say("Searching...", false);
            var found = await EvlaRen.Hub.FindStreamsAsync(user, channel);
            _results.Items.Clear();
            foreach (var match in found.matches)
            {
                // A score of 100 or more shows as "exact", and anything lower as a percentage, so
                // 87 shows "87%".
                var badge = match.score >= 100 ? "exact" : $"{match.score}%";
                var state = StateText.TryGetValue(match.state ?? "", out var text) ? text : match.state ?? "";
                _results.Items.Add(new ListViewItem([match.channel_name, badge, state]) { Tag = match });
            }
            if (_results.Items.Count > 0)
            {
                // Selecting the first row raises SelectedIndexChanged, which updates the button
                // straight away; the finally block updates it again anyway.
                _results.Items[0].Selected = true;
                _results.Focus();
            }
            // An empty result shows the server's message as an error, while any matches show it as
            // a plain note.
            Say(found.message ?? "", found.matches.Count == 0);
        }
        finally { SetBusy(false); UpdateRequestButton(); }
    }

    private async Task RequestAsync()
    {
        var match = Selected;
        if (match == null) { return; }
        // The row is held from here, since the selection can change while the request is out.
        var item = _results.SelectedItems[0];
        SetBusy(true);
        try
        {
            var r = await EvlaRen.Hub.RequestAccessByNameAsync(_user.Text.Trim(), match.channel_name);
            if (!r.success) { Say(r.message ?? "The request failed.", true); return; }
            // Writing the new state onto the Tag object lets UpdateRequestButton relabel the row,
            // so "pending" turns the button into "Already requested".
            match.state = r.state;
            item.SubItems[2].Text =
                StateText.TryGetValue(r.state ?? "", out var text) ? text : r.state ?? "";
            if (r.state == "member" && r.stream_id is Guid id)
            {
                // Already granted - nothing to wait for
                StreamId = id;
                Say("This stream is already yours to listen to - it is in your Listen list.", false);
                // StreamId is set only on this path; a caller that sees OK can then pick up the
                // stream that is already listenable.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            Say(r.message ?? "Access requested.", false);
        }
        finally { SetBusy(false); UpdateRequestButton(); }
    }

    private void SetBusy(bool busy)
    {
        _search.Enabled = !busy;
        _user.Enabled = _channel.Enabled = !busy;
        // Ending a busy spell does not re-enable the request button; the callers' finally blocks
        // leave that to UpdateRequestButton, which decides from the selection.
        if (busy) { _request.Enabled = false; }
        UseWaitCursor = busy;
    }
}
