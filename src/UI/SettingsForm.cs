/*
 * Modal dialog that edits settings without changing the instance it was given. LoadAdapters fills
 * the adapter list, LoadValues copies the current settings into the controls, and BuildSettings
 * reads the controls back into a new AppSettings. The caller decides what to apply after
 * ShowDialog returns OK. The adapter list is enabled only while the selected-adapters radio button
 * is checked.
 */
using NetMo.Network;
using NetMo.Settings;

namespace NetMo.UI;

public sealed class SettingsForm : Form
{
    /// <summary>
    /// Only LoadValues reads this instance; the dialog never writes to it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly RadioButton _allActiveRadio;
    private readonly RadioButton _selectedRadio;
    private readonly CheckedListBox _adapterList;
    private readonly NumericUpDown _intervalInput;
    private readonly CheckBox _startupCheckBox;
    private readonly NumericUpDown _offsetInput;
    private readonly ComboBox _backgroundModeCombo;

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "NetMo 设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 450);

        var modeLabel = new Label { Text = "网卡模式", AutoSize = true, Location = new Point(16, 16) };
        _allActiveRadio = new RadioButton { Text = "所有活跃网卡（合计）", AutoSize = true, Location = new Point(32, 42) };
        _selectedRadio = new RadioButton { Text = "仅选中的网卡", AutoSize = true, Location = new Point(32, 68) };
        _adapterList = new CheckedListBox
        {
            Location = new Point(32, 96),
            Size = new Size(396, 180),
            CheckOnClick = true
        };

        var intervalLabel = new Label { Text = "刷新间隔（毫秒）", AutoSize = true, Location = new Point(16, 288) };
        // These bounds match the clamping in LoadValues, because assigning a Value outside
        // Minimum..Maximum throws ArgumentOutOfRangeException.
        _intervalInput = new NumericUpDown
        {
            Minimum = 250,
            Maximum = 5000,
            Increment = 250,
            Location = new Point(160, 284),
            Width = 100
        };

        var offsetLabel = new Label { Text = "水平偏移（像素）", AutoSize = true, Location = new Point(16, 320) };
        _offsetInput = new NumericUpDown
        {
            Minimum = -500,
            Maximum = 500,
            Increment = 5,
            Location = new Point(160, 316),
            Width = 100
        };

        var backgroundLabel = new Label { Text = "文字背景", AutoSize = true, Location = new Point(16, 348) };
        _backgroundModeCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(160, 344),
            Width = 200
        };
        // Item order matters: index 0 maps to Transparent and index 1 to MatchTaskbar, in both
        // LoadValues and BuildSettings.
        _backgroundModeCombo.Items.AddRange(new object[] { "透明（推荐）", "匹配任务栏颜色" });

        _startupCheckBox = new CheckBox { Text = "开机自启", AutoSize = true, Location = new Point(16, 380) };

        // Setting DialogResult on the buttons closes the modal dialog and makes ShowDialog return
        // that value, so no click handlers are needed.
        var saveButton = new Button { Text = "保存", DialogResult = DialogResult.OK, Location = new Point(252, 376), Size = new Size(80, 30) };
        var cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(348, 376), Size = new Size(80, 30) };

        AcceptButton = saveButton;
        CancelButton = cancelButton;

        Controls.AddRange(new Control[]
        {
            modeLabel, _allActiveRadio, _selectedRadio, _adapterList,
            intervalLabel, _intervalInput,
            offsetLabel, _offsetInput,
            backgroundLabel, _backgroundModeCombo,
            _startupCheckBox, saveButton, cancelButton
        });

        // Adapters must be loaded before LoadValues, which checks items by id and sets the list's
        // enabled state itself.
        LoadAdapters();
        LoadValues();

        _allActiveRadio.CheckedChanged += (_, _) => UpdateAdapterListEnabled();
        _selectedRadio.CheckedChanged += (_, _) => UpdateAdapterListEnabled();
    }

    public AppSettings BuildSettings()
    {
        var selected = new List<string>();
        // Checked rows are read by index, and rows that are not AdapterListItem are skipped.
        for (var index = 0; index < _adapterList.Items.Count; index++)
        {
            if (!_adapterList.GetItemChecked(index))
            {
                continue;
            }

            if (_adapterList.Items[index] is AdapterListItem item)
            {
                selected.Add(item.Id);
            }
        }

        // Any combo index other than 1, including -1 when nothing is selected, yields Transparent.
        return new AppSettings
        {
            UseAllActiveAdapters = _allActiveRadio.Checked,
            SelectedAdapterIds = selected,
            RefreshIntervalMs = (int)_intervalInput.Value,
            StartWithWindows = _startupCheckBox.Checked,
            DisplayOffsetX = (int)_offsetInput.Value,
            BackgroundMode = _backgroundModeCombo.SelectedIndex == 1
                ? OverlayBackgroundMode.MatchTaskbar
                : OverlayBackgroundMode.Transparent
        };
    }

    private void LoadAdapters()
    {
        _adapterList.Items.Clear();
        var adapters = AdapterInfo.GetAvailableAdapters();
        foreach (var adapter in adapters)
        {
            _adapterList.Items.Add(new AdapterListItem(adapter.Id, adapter.DisplayName));
        }
    }

    private void LoadValues()
    {
        _allActiveRadio.Checked = _settings.UseAllActiveAdapters;
        _selectedRadio.Checked = !_settings.UseAllActiveAdapters;
        // Stored values are clamped before assignment so out-of-range ones cannot throw, e.g. 100
        // ms becomes 250 and 9000 becomes 5000.
        _intervalInput.Value = Math.Min(Math.Max(_settings.RefreshIntervalMs, 250), 5000);
        _offsetInput.Value = Math.Min(Math.Max(_settings.DisplayOffsetX, -500), 500);
        _startupCheckBox.Checked = _settings.StartWithWindows;
        _backgroundModeCombo.SelectedIndex = _settings.BackgroundMode == OverlayBackgroundMode.MatchTaskbar ? 1 : 0;

        for (var index = 0; index < _adapterList.Items.Count; index++)
        {
            if (_adapterList.Items[index] is AdapterListItem item)
            {
                // A row is checked when its id is in the saved list. Saved ids with no matching
                // adapter get no row, so they drop out when BuildSettings rebuilds the list from
                // checked rows.
                _adapterList.SetItemChecked(index, _settings.SelectedAdapterIds.Contains(item.Id));
            }
        }

        UpdateAdapterListEnabled();
    }

    private void UpdateAdapterListEnabled()
    {
        // Disabling only greys the list out; checked rows are still read and saved by
        // BuildSettings in all-adapters mode.
        _adapterList.Enabled = _selectedRadio.Checked;
    }

    private sealed record AdapterListItem(string Id, string DisplayName)
    {
        /// <summary>
        /// CheckedListBox shows items through ToString, so the display name is listed while the id
        /// travels with the item.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
