/*
 * A modal sign-in dialog that lays out server, custom-address, email, password and keep-signed-in
 * fields in a two-column grid and pre-fills them from saved settings and the hub's current server.
 * On Sign In it validates the fields, awaits EvlaRen.SignInAsync, and closes with DialogResult.OK
 * on success or shows help text on failure. The chosen server is read through SelectedServer by
 * both the sign-in path and, via ServerOrDefault, the create-account and reset links.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KeyHoleDataModel;

namespace KeyHole3.Forms
{
    /// <summary>Sign in to EvlaRen: pick a server, enter your email (or username) and password.</summary>
    internal sealed class SignInForm : Form
    {
        /// <summary>
        /// Used both as the last combo entry and as the endpoint name that marks a custom server
        /// when pre-filling.
        /// </summary>
        private const string CustomServer = "Custom";

        private readonly ComboBox _server = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _custom = new TextBox { PlaceholderText = "e.g. myserver.example.com or http://localhost:8088" };
        private readonly TextBox _email = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly CheckBox _keep = new CheckBox { Text = "Keep me signed in on this computer", AutoSize = true, Checked = true };
        private readonly Label _message = FormLayout.Note("", Color.Firebrick);
        private readonly Button _signIn = new Button { Text = "Sign In" };
        private readonly Button _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly LinkLabel _reset = new LinkLabel { Text = "Forgotten your password? Reset it on the web site", AutoSize = true, Margin = new Padding(0, 2, 0, 0) };

        public SignInForm(string intro = null)
        {
            // The height grows from 380 to 460 when an intro is given, to make room for the intro
            // label and its link.
            FormLayout.Dialog(this, "Sign in to EvlaRen", 460, intro == null ? 380 : 460);

            var form = FormLayout.Grid(2);
            if (intro != null)
            {
                // A maximum width of 420 with height 0 lets a long intro wrap onto more lines
                // instead of widening the dialog.
                FormLayout.Span(form, new Label { Text = intro, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 6), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
                var about = new LinkLabel { Text = "About EvlaRen: evlaren.com", AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
                about.LinkClicked += (s, e) => AccountSite.Open("https://evlaren.com/");
                FormLayout.Span(form, about);
            }

            // Presets come first and Custom last; pre-filling later selects by name, so these
            // names must match the server's Name.
            foreach (var server in KeyHoleServerEndpoint.Presets) _server.Items.Add(server.Name);
            _server.Items.Add(CustomServer);
            FormLayout.Row(form, "Server", _server);
            FormLayout.Row(form, "", _custom);
            FormLayout.Row(form, "Email", _email);
            FormLayout.Row(form, "Password", _password);
            FormLayout.Span(form, _keep);

            var create = new LinkLabel { Text = "No account yet? Create one on the EvlaRen web site", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            create.LinkClicked += (s, e) => AccountSite.Open(AccountSite.CreateAccount(ServerOrDefault()));
            FormLayout.Span(form, create);

            _reset.LinkClicked += (s, e) => AccountSite.Open(AccountSite.ResetPassword(ServerOrDefault()));
            FormLayout.Span(form, _reset);

            FormLayout.Span(form, _message);
            Controls.Add(form);
            Controls.Add(FormLayout.Buttons(_signIn, _cancel));
            AcceptButton = _signIn;
            CancelButton = _cancel;

            // Pre-fill from the saved settings.
            var settings = EvlaRen.Store.LoadSettings();
            var current = EvlaRen.Hub.Manager.Server;
            if (current.Name == CustomServer) { _server.SelectedItem = CustomServer; _custom.Text = current.BaseURL; }
            else _server.SelectedItem = current.Name;
            _email.Text = settings.Email ?? string.Empty;
            _keep.Checked = settings.KeepSignedIn;

            // The handler is attached after pre-filling, so the next line sets the initial enabled
            // state that the handler would otherwise miss.
            _server.SelectedIndexChanged += (s, e) => _custom.Enabled = IsCustom;
            _custom.Enabled = IsCustom;
            _signIn.Click += async (s, e) => await SignInAsync();
            // With a remembered email, focus goes straight to the password box.
            Shown += (s, e) => (_email.Text.Length == 0 ? _email : _password).Focus();
        }

        /// <summary>
        /// The "as string" cast yields null when nothing is selected, which counts as not custom.
        /// </summary>
        private bool IsCustom => _server.SelectedItem as string == CustomServer;

        /// <summary>
        /// Parse can throw ArgumentException for unusable text; both callers catch it.
        /// </summary>
        private KeyHoleServerEndpoint SelectedServer() => IsCustom ? KeyHoleServerEndpoint.Parse(_custom.Text) : KeyHoleServerEndpoint.Parse(_server.SelectedItem as string);

        private async Task SignInAsync()
        {
            _message.Text = string.Empty;
            KeyHoleServerEndpoint server;
            try { server = SelectedServer(); }
            catch (ArgumentException error) { _message.Text = error.Message; return; }
            // The email is trimmed both here and when sent, but the password is taken as typed, so
            // a password of spaces passes this check.
            if (_email.Text.Trim().Length == 0 || _password.Text.Length == 0) { _message.Text = "Enter your email (or username) and password."; return; }

            UseWaitCursor = true;
            // Disabling the button stops a second sign-in from starting during the await; the
            // finally block restores it even when sign-in throws.
            _signIn.Enabled = false;
            try
            {
                var result = await EvlaRen.SignInAsync(server, _email.Text.Trim(), _password.Text, _keep.Checked);
                // The password is cleared after every completed attempt, whether it succeeded or
                // not.
                _password.Text = string.Empty;
                if (result.success) { DialogResult = DialogResult.OK; Close(); return; }
                // The help result can still ask for the reset offer, which bolds the reset link
                // below; otherwise the link returns to regular weight.
                var help = LoginHelp.Describe(result.code, result.message, offerReset: false);
                _message.Text = help.Title + ". " + help.Text;
                _reset.Font = new Font(_reset.Font, help.OfferReset ? FontStyle.Bold : FontStyle.Regular);
                (result.code == "invalid_credentials" ? _password : _email).Focus();
            }
            catch (Exception error) { _message.Text = "Sign-in didn't work: " + error.Message; }
            finally { UseWaitCursor = false; _signIn.Enabled = true; }
        }

        /// <summary>
        /// When the custom address can't be parsed, the links fall back to the hub's current server
        /// so they still open a page.
        /// </summary>
        private KeyHoleServerEndpoint ServerOrDefault()
        {
            try { return SelectedServer(); } catch (ArgumentException) { return EvlaRen.Hub.Manager.Server; }
        }
    }
}
