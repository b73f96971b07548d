/*
 * Dialog that lists detected Timy devices and COM ports in a read-only grid and hands the chosen
 * one to the main form as Timy 1 or Timy 2. The constructor builds the info label, grid and button
 * bar, calls the theme and text helpers, then fills the list at once. Selecting the first row
 * waits until the form is shown, because it needs the window handle. RefreshDevices rebuilds the
 * bound list from TimyDeviceDetector.Find, and Assign reads the grid's current row and passes it
 * to one of two MainForm methods, depending on whether the device has a native USB id.
 */
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed class TimySearchForm : Form
{
    private readonly MainForm _main;
    /// <summary>
    /// The grid is bound to this list, so clearing it or adding to it changes the rows shown.
    /// </summary>
    private readonly BindingList<TimyDeviceCandidate> _devices = new();
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false
    };

    public TimySearchForm(MainForm main)
    {
        _main = main;
        Text = "Search for Timy";
        StartPosition = FormStartPosition.CenterParent;
        Size = new System.Drawing.Size(920, 520);
        MinimumSize = new System.Drawing.Size(760, 420);
        BackColor = AppTheme.Back;
        ForeColor = AppTheme.Text;
        Font = new System.Drawing.Font("Segoe UI", 10.5f);

        var info = new Label
        {
            Text = "Selectionnez le Timy a attribuer. Les ports COM et les peripheriques USB natifs ALGE (#1 Timy3, #2 Timy3) peuvent etre affectes a Timy 1 ou Timy 2.",
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(14, 10, 14, 6),
            ForeColor = AppTheme.Text
        };

        _grid.DataSource = _devices;
        // Each column takes its value from the candidate property named in DataPropertyName, since
        // AutoGenerateColumns is off.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Peripherique", DataPropertyName = nameof(TimyDeviceCandidate.Device), Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Port", DataPropertyName = nameof(TimyDeviceCandidate.Port), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Source", DataPropertyName = nameof(TimyDeviceCandidate.Source), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Etat", DataPropertyName = nameof(TimyDeviceCandidate.Status), Width = 190 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Identifiant Windows", DataPropertyName = nameof(TimyDeviceCandidate.InstanceId), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // A double-click on a device row always assigns to slot 1; slot 2 needs its button. The
        // header row (index -1) assigns nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Assign(1); };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10),
            BackColor = AppTheme.Panel
        };

        var close = Button("Fermer");
        var refresh = Button("Actualiser");
        var assignTimy2 = Button("Attribuer a Timy 2");
        var assignTimy1 = Button("Attribuer a Timy 1");
        close.Click += (_, _) => Close();
        refresh.Click += (_, _) => RefreshDevices();
        assignTimy1.Click += (_, _) => Assign(1);
        assignTimy2.Click += (_, _) => Assign(2);
        // With right-to-left flow the first control added sits rightmost, so the buttons read
        // assignTimy1, assignTimy2, refresh, close from left to right.
        buttons.Controls.AddRange([close, refresh, assignTimy2, assignTimy1]);

        // The Fill grid is added before the docked label and button bar, so it takes only the
        // space they leave.
        Controls.Add(_grid);
        Controls.Add(info);
        Controls.Add(buttons);
        AppTheme.Apply(this);
        UiText.Apply(this);
        // The form's handle does not exist yet here, so RefreshDevices skips selecting a row and
        // the Shown handler does it.
        RefreshDevices();
        Shown += (_, _) => SelectFirstRow();
    }

    /// <summary>
    /// Builds one fixed-size action button; the left margin spaces the buttons in the right-to-left
    /// bar.
    /// </summary>
    private static Button Button(string text) => new()
    {
        Text = text,
        Size = new System.Drawing.Size(150, 34),
        Margin = new Padding(8, 0, 0, 0),
        Cursor = Cursors.Default
    };

    private void RefreshDevices()
    {
        _devices.Clear();
        var found = TimyDeviceDetector.Find();
        if (found.Count == 0)
        {
            // When nothing is found, a placeholder row takes the place of an empty grid and tells
            // the user what to check before refreshing.
            _devices.Add(new TimyDeviceCandidate("Aucun Timy / port COM detecte", "-", "-", "Verifiez le cable USB, le driver, puis cliquez sur Actualiser", "-", false, false, null));
        }
        else
        {
            foreach (var item in found)
            {
                _devices.Add(item);
            }
        }

        // On a refresh after the form is open, the first row is selected again because clearing
        // the list removed the old selection.
        if (IsHandleCreated)
        {
            SelectFirstRow();
        }
    }

    private void SelectFirstRow()
    {
        // Skips the call once the grid is disposed or has no rows.
        if (_grid.IsDisposed || _grid.Rows.Count == 0) return;
        _grid.ClearSelection();
        // Setting CurrentCell also sets CurrentRow, which Assign reads; Selected only highlights
        // the row.
        _grid.CurrentCell = _grid.Rows[0].Cells[0];
        _grid.Rows[0].Selected = true;
    }

    private void Assign(int slot)
    {
        // If there is no current row, or its bound item is not a candidate, nothing is assigned
        // and no message appears.
        if (_grid.CurrentRow?.DataBoundItem is not TimyDeviceCandidate device) return;

        if (!device.CanAssign)
        {
            MessageBox.Show(
                this,
                "Ce Timy est visible par Windows mais il ne peut pas encore etre attribue.\n\nVerifiez que la DLL officielle ALGE Timy USB est presente, que le driver est installe et que le Timy est branche.",
                "Timy USB natif detecte",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // A device with a native USB id is assigned through the native path, even if it also has a
        // port text.
        if (device.NativeUsbId.HasValue)
        {
            _main.AssignTimyNative(slot, device.NativeUsbId.Value, device.Device);
        }
        else
        {
            _main.AssignTimyPort(slot, device.Port);
        }

        // The confirmation names device.Port in both cases, including native USB devices.
        MessageBox.Show(
            this,
            $"{device.Port} est attribue au Timy {slot}.",
            "Timy attribue",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
}
