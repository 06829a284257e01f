/*
 * Manages the user's own streams through Hub: pick one, see who can read it, share it by email,
 * approve or remove people, rename it and delete it. LoadStreamsAsync fills the stream combo.
 * Choosing an entry raises SelectedIndexChanged, which runs LoadPeopleAsync to list readers,
 * pending people and invited people. Each action calls the hub, keeps the hub's reply in _reply
 * and then reloads, and the reload shows that reply instead of its own note. The combo items are
 * built in the same order as _mine, which is how Current maps the selection back to a
 * StreamSummary.
 */
using KeyHoleDataModel;
using static KeyHole3.EvlaRen;

namespace KeyHole3.Forms;

/// <summary>
/// Share one of your streams, see who can read it, approve or remove them,
/// rename and delete.
/// </summary>
internal sealed class ShareForm : Form
{
    /// <summary>
    /// Kept in each people row's Tag. Kind holds the label text written by LoadPeopleAsync, which
    /// UpdateButtons matches by prefix.
    /// </summary>
    private sealed class Person
    {
        public string Email = "";
        public string Kind = "";
    }

    private readonly ComboBox _stream = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListView _people = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        Height = 170,
    };
    private readonly TextBox _email = new() { PlaceholderText = "name@example.com" };
    private readonly Button _share = new() { Text = "Share" };
    private readonly Button _remove = new() { Text = "Remove" };
    private readonly Button _approve = new() { Text = "Approve" };
    private readonly TextBox _newName = new();
    private readonly Button _rename = new() { Text = "Rename" };
    private readonly Button _delete = new() { Text = "Delete stream..." };
    private readonly Button _close = new() { Text = "Close", DialogResult = DialogResult.Cancel };
    private readonly Label _message = FormLayout.Note();

    /// <summary>
    /// Holds only streams the user owns, sorted by name; entry i matches combo item i.
    /// </summary>
    private List<StreamSummary> _mine = new();
    // The hub's reply to the last action, which the people reload that follows shows in place of
    // its own note.
    private string? _reply;

    public ShareForm()
    {
        FormLayout.Dialog(this, "Share your streams", 560, 470);
        var layout = FormLayout.Grid(3);

        _people.Columns.Add("Email", 300);
        _people.Columns.Add("Access", 180);

        FormLayout.Row(layout, "Stream", _stream);
        layout.SetColumnSpan(_stream, 2);
        FormLayout.Span(layout, _people);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        actions.Controls.AddRange(new Control[] { _approve, _remove });
        FormLayout.Span(layout, actions);

        FormLayout.Row(layout, "Share with", _email);
        layout.Controls.Add(_share);
        FormLayout.Span(layout, FormLayout.Note(
            "People with an EvlaRen account can listen at once and are emailed a link. "
            + "Anyone else is invited to create an account and can listen as soon as they do."));

        FormLayout.Row(layout, "Rename to", _newName);
        layout.Controls.Add(_rename);

        FormLayout.Span(layout, _message);

        Controls.Add(layout);
        Controls.Add(FormLayout.Buttons(_close, _delete));
        CancelButton = _close;

        foreach (var b in new[] { _share, _remove, _approve, _rename })
            b.AutoSize = true;

        // Changing the stream reloads the people list, and LoadStreamsAsync depends on this to
        // fill it.
        _stream.SelectedIndexChanged += async (s, e) => await LoadPeopleAsync();
        _people.SelectedIndexChanged += (s, e) => UpdateButtons();
        _share.Click += async (s, e) => await ShareAsync();
        _remove.Click += async (s, e) => await ChangeAsync(approve: false);
        _approve.Click += async (s, e) => await ChangeAsync(approve: true);
        _rename.Click += async (s, e) => await RenameAsync();
        _delete.Click += async (s, e) => await DeleteAsync();
        Shown += async (s, e) => await LoadStreamsAsync();
    }

    /// <summary>
    /// Null when nothing is selected or the index lies outside _mine.
    /// </summary>
    private StreamSummary? Current => _stream.SelectedIndex >= 0 && _stream.SelectedIndex < _mine.Count
        ? _mine[_stream.SelectedIndex] : null;

    // ----------------------------------------------------------------- data

    private async Task LoadStreamsAsync(Guid? select = null)
    {
        Busy(true);
        try
        {
            var all = await Hub.StreamsAsync();
            _mine = all.Where(x => x.mine).OrderBy(x => x.channel_name).ToList();

            _stream.Items.Clear();
            foreach (var x in _mine)
                _stream.Items.Add($"{x.channel_name}  ({x.readers} reader(s), {x.live_listeners} listening now)");

            // With no streams the combo stays empty and no people load runs, so the message set
            // here is the one left showing.
            if (_mine.Count == 0)
            {
                _message.Text = "You have no streams yet - publish a range first (Publish Selection).";
                _people.Items.Clear();
                return;
            }

            // When given a stream id (after a rename), the combo reselects that stream. FindIndex
            // gives -1 if the stream is gone, and Math.Max turns that into the first entry.
            // Clearing the items above drops the old selection, so this assignment changes the
            // index and the people list reloads.
            var index = select != null ? _mine.FindIndex(x => x.stream_id == select.Value) : 0;
            _stream.SelectedIndex = Math.Max(0, index);
        }
        finally
        {
            Busy(false);
        }
    }

    private async Task LoadPeopleAsync()
    {
        var s = Current;
        // The pending reply is taken and cleared at once. Only this reload shows it; a later
        // stream change shows the normal note.
        var reply = _reply;
        _reply = null;
        _people.Items.Clear();
        if (s == null) return;
        _newName.Text = s.channel_name;

        Busy(true);
        try
        {
            var list = await Hub.ReadersAsync(s.stream_id);
            // A null list means the hub call failed. The people list stays empty and Hub.LastError
            // is shown.
            if (list == null)
            {
                _message.Text = "Could not load the list: " + Hub.LastError;
                return;
            }
            foreach (var r in list.readers) Add(r.email, "Reader");
            foreach (var r in list.pending) Add(r.email, "Waiting for your approval");
            foreach (var r in list.invited) Add(r.email, "Invited (no account yet)");
            // An empty string clears any earlier note when people are listed and no reply is
            // pending.
            _message.Text = reply ?? (_people.Items.Count == 0 ? "Nobody else can see this stream yet." : "");
        }
        finally
        {
            Busy(false);
            // UpdateButtons runs after every reload because clearing the list drops the selection
            // that the buttons depend on.
            UpdateButtons();
        }
    }

    private void Add(string email, string kind)
    {
        _people.Items.Add(new ListViewItem(new[] { email, kind }) { Tag = new Person { Email = email, Kind = kind } });
    }

    private Person? Selected => _people.SelectedItems.Count == 1 ? (Person)_people.SelectedItems[0].Tag! : null;

    private void UpdateButtons()
    {
        var p = Selected;
        _remove.Enabled = p != null;
        // These prefixes must match the labels in LoadPeopleAsync. An invited row offers Cancel
        // invitation, a waiting row offers Decline plus Approve, and a reader or no selection
        // shows Remove.
        _remove.Text = p != null && p.Kind.StartsWith("Invited") ? "Cancel invitation"
            : p != null && p.Kind.StartsWith("Waiting") ? "Decline" : "Remove";
        _approve.Visible = p != null && p.Kind.StartsWith("Waiting");
    }

    // ------------------------------------------------------------- actions

    private async Task ShareAsync()
    {
        var s = Current;
        if (s == null) return;
        var email = _email.Text.Trim();
        // Only the presence of '@' is checked here; the hub judges the rest and its message is
        // shown.
        if (!email.Contains('@'))
        {
            _message.Text = "Enter an email address.";
            return;
        }

        Busy(true);
        try
        {
            var r = await Hub.ShareAsync(s.stream_id, email);
            // The reply is shown now and also kept in _reply, so the reload below keeps it
            // visible. The email box is cleared only on success, so a rejected address can be
            // corrected.
            _message.Text = _reply = r.message;
            if (r.success) _email.Text = string.Empty;
        }
        finally
        {
            Busy(false);
        }
        await LoadPeopleAsync();
    }

    private async Task ChangeAsync(bool approve)
    {
        var s = Current;
        var p = Selected;
        if (s == null || p == null) return;

        Busy(true);
        try
        {
            // Remove, Decline and Cancel invitation all send this request through
            // Hub.DeclineAsync; only Approve uses ApproveAsync.
            var request = new AccessRequest { stream_id = s.stream_id, email = p.Email, channel_name = s.channel_name };
            var r = approve ? await Hub.ApproveAsync(request) : await Hub.DeclineAsync(request);
            _message.Text = _reply = r.message;
        }
        finally
        {
            Busy(false);
        }
        await LoadPeopleAsync();
    }

    private async Task RenameAsync()
    {
        var s = Current;
        if (s == null) return;
        var oldName = s.channel_name;
        var newName = _newName.Text.Trim();
        // An empty name or an unchanged name does nothing and shows no message.
        if (newName.Length == 0 || newName == oldName) return;

        Busy(true);
        try
        {
            var (ok, msg) = await Hub.RenameStreamAsync(s.stream_id, newName);
            _message.Text = msg;
            // On failure the hub's message stays and no reload runs, so the box keeps the name
            // that was typed.
            if (!ok) return;
            _reply = msg;

            // Offer to update the formulas in open workbooks.
            var fix = MessageBox.Show(this,
                $"Update XLS.PUBLISH / XLS.STREAMID formulas in your open workbooks "
                + $"from \"{oldName}\" to \"{newName}\"?",
                "Rename", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Each function prefix followed by the old name (passed through ExcelOps.Quote) is
            // replaced by the same prefix followed by the new name, leaving the rest of each
            // formula as it was.
            if (fix == DialogResult.Yes)
                foreach (var fn in new[] { "XLS.PUBLISH(", "XLS.STREAMID(" })
                    ExcelOps.ReplaceInOpenWorkbooks(fn + ExcelOps.Quote(oldName), fn + ExcelOps.Quote(newName));
        }
        finally
        {
            Busy(false);
        }
        // The renamed stream may move in the name order, so it is found again by id and stays
        // selected.
        await LoadStreamsAsync(s.stream_id);
    }

    private async Task DeleteAsync()
    {
        var s = Current;
        if (s == null) return;
        if (MessageBox.Show(this,
                "Delete the stream \"" + s.channel_name + "\"?\n\nListeners are told it has stopped "
                + "and keep the last values. Remove its XLS.PUBLISH formula too, or publishing the "
                + "name again starts a new stream.",
                "Delete stream", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;

        Busy(true);
        try
        {
            var (ok, msg) = await Hub.DeleteStreamAsync(s.stream_id);
            // On success the stream's name is shown; the hub's message is used only on failure.
            _message.Text = _reply = ok ? "Deleted \"" + s.channel_name + "\"." : msg;
        }
        finally
        {
            Busy(false);
        }
        // No id is passed because the stream is gone, so the first remaining stream is selected.
        await LoadStreamsAsync();
    }

    /// <summary>
    /// Remove and Approve are left out here because UpdateButtons sets them from the selection
    /// after each people reload.
    /// </summary>
    private void Busy(bool busy)
    {
        UseWaitCursor = busy;
        _share.Enabled = _rename.Enabled = _stream.Enabled = !busy;
        _delete.Enabled = !busy;
    }
}
