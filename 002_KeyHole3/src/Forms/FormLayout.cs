using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KeyHole3.Forms
{
    /// <summary>
    /// Shared scaffolding for the small dialogs: a fixed-size dialog with
    /// room and readable text, labelled rows, and a right-aligned button bar.
    /// </summary>
    internal static class FormLayout
    {
        /// <summary>Set up a fixed-size, non-growing dialog.</summary>
        public static void Dialog(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ShowInTaskbar = false;
            form.AutoScaleMode = AutoScaleMode.Dpi;    // crisp on 4K / scaled displays
            form.Font = new Font("Segoe UI", 9F);
            form.ClientSize = new Size(width, height);
        }

        /// <summary>A grid (label / control columns) that fills the dialog.</summary>
        public static TableLayoutPanel Grid(int columns)
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = columns,
                AutoSize = true
            };
            // The first column sizes to its widest label; the rest share the remaining width
            // evenly, so with 3 columns each of the last two gets 50%.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // With columns of 1 the loop adds nothing and the single label column is AutoSize.
            for (int i = 1; i < columns; i++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / (columns - 1)));
            return grid;
        }

        public static Label Label(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6)
            };
        }

        /// <summary>A wrapping note spanning the dialog, in a dimmer colour.</summary>
        public static Label Note(string text = "", Color? color = null)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = color ?? SystemColors.GrayText,
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        /// <summary>Add a labelled row at the given grid row, starting in column 0.</summary>
        public static void Row(TableLayoutPanel grid, string label, Control control)
        {
            // Stretching across the cell makes inputs fill their column instead of keeping their
            // default width.
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // The grid fills cells left to right, so the label lands in column 0 and the control
            // in column 1 only when the grid has two columns and the row starts empty.
            grid.Controls.Add(Label(label));
            grid.Controls.Add(control);
        }

        /// <summary>Add a control that spans all columns.</summary>
        public static void Span(TableLayoutPanel grid, Control control)
        {
            grid.Controls.Add(control);
            // Spanning every column keeps notes and lists from being squeezed into the label
            // column.
            grid.SetColumnSpan(control, grid.ColumnCount);
        }

        /// <summary>A bottom bar of buttons, right-aligned, in the order given.</summary>
        public static FlowLayoutPanel Buttons(params Button[] buttons)
        {
            var bar = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Bottom,
                AutoSize = true,
                Padding = new Padding(8)
            };
            // The bar flows right to left, so adding in reverse keeps the caller's order on
            // screen: (OK, Cancel) shows OK then Cancel, with Cancel at the right edge.
            foreach (var button in Enumerable.Reverse(buttons))
            {
                button.AutoSize = true;
                // A floor keeps short captions like "OK" from making tiny buttons, while AutoSize
                // still lets long captions grow.
                button.MinimumSize = new Size(90, 28);
                bar.Controls.Add(button);
            }
            return bar;
        }
    }
}
