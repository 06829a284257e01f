/*
 * Builds a modal message dialog with a bold title, the body text, a home page link and one button
 * per (id, text) pair, and records the id of the button pressed. Ask shows it over the Excel
 * window, waits for it to close and returns that id. The id stays "" if the window is closed
 * without pressing a button.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using KeyHoleDataModel;

namespace KeyHole3.Forms
{
    /// <summary>
    /// Our own message dialog, replacing MessageBox: a bold title, the text,
    /// a link to the home page and one button per choice.
    /// </summary>
    internal sealed class NoticeForm : Form
    {
        /// <summary>The button pressed, or "" if the dialog was just closed.</summary>
        public string Choice { get; private set; } = "";

        public NoticeForm(string title, string text, params (string id, string text)[] buttons)
        {
            FormLayout.Dialog(this, "EvlaRen", 460, 200);
            // Growing and shrinking with the content lets long text make the dialog taller. The
            // grid's maximum width and the labels' 430-pixel limit make the text wrap instead of
            // widening the dialog.
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;

            var grid = FormLayout.Grid(1);
            grid.MaximumSize = new Size(470, 0);

            var titleLabel = new Label
            {
                Text = title, AutoSize = true, MaximumSize = new Size(430, 0),
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };
            grid.Controls.Add(titleLabel);
            grid.Controls.Add(new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(430, 0),
                Margin = new Padding(0, 0, 0, 10)
            });

            var home = new LinkLabel
            {
                Text = "Visit the EvlaRen home page (product-site.example)",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            home.LinkClicked += (s, e) => AccountSite.Open("https://product-site.example/");
            grid.Controls.Add(home);

            var buttonControls = new List<Button>();
            // With no buttons passed, a single OK button with id "ok" is used, so buttonControls
            // always has a first entry for AcceptButton and initial focus.
            foreach (var (id, buttonText) in buttons.Length == 0
                                               ? new[] { ("ok", "OK") }
                                               : buttons)
            {
                var button = new Button { Text = buttonText };
                // Each foreach iteration has its own id variable, so every lambda records its own
                // button's id.
                button.Click += (s, e) => { Choice = id; DialogResult = DialogResult.OK; Close(); };
                buttonControls.Add(button);
            }
            var bar = FormLayout.Buttons(buttonControls.ToArray());
            // Undocked and anchored right, the bar sits at the right edge of the grid's last row
            // instead of docking to the bottom of the form.
            bar.Dock = DockStyle.None;
            bar.Anchor = AnchorStyles.Right;
            grid.Controls.Add(bar);

            Controls.Add(grid);
            AcceptButton = buttonControls[0];
            Shown += (s, e) => buttonControls[0].Focus();
        }

        /// <summary>Show the notice parented to the Excel window and return the choice.</summary>
        public static string Ask(string title, string text, params (string id, string text)[] buttons)
        {
            using var form = new NoticeForm(title, text, buttons);
            form.ShowDialog(EvlaRen.ExcelWindow);
            return form.Choice;
        }
    }
}
