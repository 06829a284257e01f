/*
 * Collects a channel name, a range and a target cell, pre-filled from the current selection, and
 * writes an =XLS.PUBLISH formula for them into the cell. Publish checks the name and the cell and
 * asks before overwriting a non-empty cell. If the box is ticked, it also puts an =XLS.STREAMID
 * formula in the cell directly below, but only when that cell is empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KeyHole3.Forms
{
    /// <summary>
    /// Publish a range of cells as a live stream. Replaces the InputBox prompts
    /// (channel name then range) with one proper dialog.
    /// </summary>
    internal sealed class PublishForm : Form
    {
        private readonly TextBox _channel = new();
        private readonly TextBox _range = new();
        private readonly TextBox _cell = new();
        private readonly CheckBox _withId = new()
        {
            Text = "Also show the stream id (to share) in the cell below",
            AutoSize = true, Checked = true
        };
        private readonly Label _message = FormLayout.Note("", Color.Firebrick);
        private readonly Button _publish = new() { Text = "Publish" };
        private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public PublishForm(ExcelOps.Selection sel)
        {
            FormLayout.Dialog(this, "Publish a range", 470, 290);

            var grid = FormLayout.Grid(2);
            FormLayout.Span(grid, FormLayout.Note(
                "Everyone you approve will see this range live. Changes are sent as they happen; " +
                "approve listeners with the ribbon's Requests button."));
            FormLayout.Row(grid, "Channel name", _channel);
            FormLayout.Row(grid, "Range", _range);
            FormLayout.Row(grid, "Put the formula in", _cell);
            FormLayout.Span(grid, _withId);
            FormLayout.Span(grid, _message);

            Controls.Add(grid);
            Controls.Add(FormLayout.Buttons(_publish, _cancel));
            AcceptButton = _publish;
            CancelButton = _cancel;

            // The sheet name becomes the default channel name, and the selection's address the
            // default range.
            _channel.Text = sel.Sheet;
            _range.Text = sel.Address;
            // The default formula cell is one column past the range's right edge, on its first
            // row: a range at column 2 that is 3 columns wide suggests column 5.
            _cell.Text = ExcelOps.ColumnName(sel.Column + sel.Columns) + sel.Row;

            _publish.Click += (s, e) => Publish();
        }

        private void Publish()
        {
            string name = _channel.Text.Trim();
            // Dollar signs are stripped, so $E$3 becomes E3, which BelowCell can split into
            // letters and a row.
            string cell = _cell.Text.Trim().Replace("$", "");
            // The length is checked after trimming, so a name made only of spaces counts as empty.
            if (name.Length == 0 || name.Length > 64)
            {
                _message.Text = "The channel name must be 1-64 characters.";
                return;
            }
            if (cell.Length == 0)
            {
                _message.Text = "Choose a cell for the formula.";
                return;
            }
            try
            {
                if (!ExcelOps.IsEmpty(cell) &&
                    MessageBox.Show(this, cell + " is not empty. Replace its contents?",
                        "Publish", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        != DialogResult.OK) return;

                // The name goes through ExcelOps.Quote, but the range text is inserted as typed,
                // so A1:C5 becomes the formula's second argument unchanged.
                ExcelOps.SetFormula(cell, $"=XLS.PUBLISH({ExcelOps.Quote(name)}, {_range.Text.Trim()})");
                if (_withId.Checked)
                {
                    string below = BelowCell(cell);
                    // An occupied cell below is skipped without asking, unlike the main cell, so
                    // the id formula never replaces existing contents.
                    if (ExcelOps.IsEmpty(below))
                        ExcelOps.SetFormula(below, "=XLS.STREAMID(" + ExcelOps.Quote(name) + ")");
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A failure writing either formula lands here and leaves the dialog open. No
                // rollback is done, so a formula already written before the failure stays in
                // place.
                _message.Text = "Could not write the formula: " + ex.Message;
            }
        }

        /// <summary>The cell one row below an A1 reference, or the reference itself if it can't be read.</summary>
        private static string BelowCell(string cell)
        {
            // Leading letters are counted and the rest is parsed as the row. "AB12" gives 2
            // letters and row 12 and returns "AB13"; "A1:B2" fails the parse and comes back
            // unchanged.
            int letters = 0;
            while (letters < cell.Length && char.IsLetter(cell[letters])) letters++;
            if (!int.TryParse(cell.Substring(letters), out int row)) return cell;
            return cell.Substring(0, letters) + (row + 1);
        }
    }
}
