/*
 * Edits two settings: the add-in's logging level and Excel's RTD throttle interval, which Excel
 * applies to every live-data add-in. Both are read when the dialog opens. OK applies only what
 * changed and then writes the changed values into the stored settings.
 */
using KeyHoleDataModel;

namespace KeyHole3.Forms;

/// <summary>
/// Settings for the add-in: logging level and Excel's update speed.
/// </summary>
public class SettingsForm : Form
{
    private ComboBox _cmbLevel;
    private ComboBox _cmbSpeed;
    private Button _btnOk;
    private Button _btnCancel;

    // Excel's RTD throttle at the time the dialog opened, so OK can tell
    // whether the setting was changed.
    private int? _excelSpeedMs;

    public SettingsForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the controls in code. Excel's interval is read once here. If it matches none of the
    /// four presets it is added as an extra entry, so 100 ms shows as "Excel's current setting (100
    /// ms)". If Excel reports no interval, the speed combo is disabled and OK leaves the setting
    /// alone.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "EvlaRen Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Width = 400;
        Height = 265;

        var lblLevel = new Label { Text = "Logging level:", Left = 12, Top = 18, AutoSize = true };
        _cmbLevel = new ComboBox { Left = 120, Top = 12, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var name in Enum.GetNames(typeof(LogLevel)))
            _cmbLevel.Items.Add(name);
        _cmbLevel.SelectedItem = Logger.Level.ToString();

        var lblSpeed = new Label { Text = "Update speed:", Left = 12, Top = 52, AutoSize = true };
        _cmbSpeed = new ComboBox { Left = 120, Top = 46, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbSpeed.Items.Add(new Speed(2000, "Every 2 seconds (Excel's default)"));
        _cmbSpeed.Items.Add(new Speed(1000, "Every second"));
        _cmbSpeed.Items.Add(new Speed(500, "Every 0.5 seconds"));
        _cmbSpeed.Items.Add(new Speed(250, "Every 0.25 seconds (fastest)"));
        _excelSpeedMs = ExcelOps.RtdThrottleInterval();
        if (_excelSpeedMs is { } current)
        {
            foreach (Speed s in _cmbSpeed.Items)
                if (s.Ms == current) _cmbSpeed.SelectedItem = s;
            if (_cmbSpeed.SelectedItem == null)
            {
                var custom = new Speed(current, $"Excel's current setting ({current} ms)");
                _cmbSpeed.Items.Add(custom);
                _cmbSpeed.SelectedItem = custom;
            }
        }
        else
        {
            _cmbSpeed.Enabled = false;
        }
        var lblSpeedNote = new Label
        {
            Text = "How often Excel refreshes live values. This is an Excel setting: it "
                 + "also applies to other live-data add-ins, and Excel keeps it until it is changed again.",
            Left = 12, Top = 78, Width = 360, Height = 50,
            ForeColor = SystemColors.GrayText,
        };

        _btnOk = new Button { Text = "OK", Left = 190, Width = 80, Top = 138, DialogResult = DialogResult.OK };
        _btnCancel = new Button { Text = "Cancel", Left = 290, Width = 80, Top = 138, DialogResult = DialogResult.Cancel };
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
        _btnOk.Click += BtnOk_Click;

        var lnkLog = new LinkLabel
        {
            Text = Logger.LogFileActive ? "Log file location..." : "Log file: not available - details...",
            Left = 12, Top = 182, AutoSize = true,
        };
        lnkLog.LinkClicked += (s, e) => LogFileForm.ShowDialogOnExcel();

        Controls.Add(lnkLog);
        Controls.Add(lblLevel);
        Controls.Add(_cmbLevel);
        Controls.Add(lblSpeed);
        Controls.Add(_cmbSpeed);
        Controls.Add(lblSpeedNote);
        Controls.Add(_btnOk);
        Controls.Add(_btnCancel);
    }

    private void BtnOk_Click(object? sender, EventArgs e)
    {
        // Apply logging level
        LogLevel? newLevel = null;
        if (_cmbLevel.SelectedItem != null &&
            Enum.TryParse(_cmbLevel.SelectedItem.ToString(), out LogLevel lvl))
        {
            newLevel = lvl;
            Logger.SetLevel(lvl);
        }

        // Apply update speed - an Excel setting
        int? newSpeed = null;
        // Excel is asked to change only when the chosen interval differs from the one read at
        // open, so OK with no change leaves Excel untouched.
        if (_cmbSpeed.Enabled && _cmbSpeed.SelectedItem is Speed sp
            && sp.Ms != _excelSpeedMs)
        {
            if (ExcelOps.SetRtdThrottleInterval(sp.Ms))
            {
                newSpeed = sp.Ms;
                EvlaRen.AddLog($"{DateTime.Now:HH:mm:ss} Update speed: Excel now refreshes live values "
                    + $"every {sp.Ms} ms (was {_excelSpeedMs} ms)");
            }
            else
            {
                MessageBox.Show(this, "Excel did not accept the new update speed. "
                    + "See Activity for details.", "EvlaRen",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Persist the settings
        try
        {
            // Only changed fields are overwritten and the rest are saved back as loaded. A failure
            // here still leaves the live changes applied.
            var s = EvlaRen.Store.LoadSettings();
            if (newLevel.HasValue) s.LoggingLevel = newLevel.ToString();
            if (newSpeed.HasValue) s.UpdateIntervalMs = newSpeed;
            EvlaRen.Store.SaveSettings(s);
        }
        catch
        {
            // Fall back silently
        }

        Close();
    }

    /// <summary>An Excel RTD throttle setting shown in the combo box.</summary>
    private sealed class Speed
    {
        /// <summary>
        /// ToString returns the label so the combo box displays it, while Ms carries the value that
        /// OK applies.
        /// </summary>
        public readonly int Ms;
        private readonly string _text; // label shown in the combo box
        public Speed(int ms, string text) { Ms = ms; _text = text; }
        public override string ToString() => _text;
    }
}
