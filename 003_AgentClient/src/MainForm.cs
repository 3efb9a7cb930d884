/*
 * Keeps a list of devices loaded from the stored app config, lets the user mark each one as
 * managed with its checkbox, and drives polling, server sync and detail uploads for them.
 * `_config` is the shared state. Handlers change its Device objects in place (each list row
 * carries its Device in Tag), save through SettingsStore, and then call RefreshDeviceList to
 * rebuild the rows. A poll fills `_rawOidValues`, which the next sync sends along with the managed
 * devices. After a successful sync, ApplySyncResultAsync applies the server's instructions:
 * managed flags, range scans and a diagnose request for one device. The longer operations disable
 * the main buttons while they run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;
using DalmeBex.Agent.Models;

namespace Agent.Client
{
    /// <summary>
    /// Main dashboard window. Shows all discovered devices with managed checkboxes.
    /// </summary>
    public class MainForm : DpiAwareForm
    {
        /// <summary>
        /// Holds the current configuration. Each list item's Tag is one of its Device objects, so
        /// edits made through the list change it directly. After the settings or discovery dialogs
        /// it is replaced as a whole by reloading from SettingsStore.
        /// </summary>
        private AppConfig _config;
        private DoubleClickListView _deviceList;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _statusLabel;
        private Button _btnAddDevices;
        private Button _btnSync;
        private Button _btnSettings;
        private Button _btnScan;
        /// <summary>
        /// Set by the constructor and read once in OnShown. It is cleared there, so a later Shown
        /// event does not open the settings dialog again.
        /// </summary>
        private bool _autoSetup;
        /// <summary>
        /// True while RefreshDeviceList sets Checked on new rows. It keeps DeviceList_ItemChecked
        /// from treating each rebuilt row as a user choice and saving the config once per row.
        /// </summary>
        private bool _suppressItemCheck;

        // ip → values polled from the OIDs the server supplied for the device's model
        private Dictionary<string, Dictionary<string, string>> _rawOidValues = new();

        /// <summary>
        /// The parameterless constructor opens the form without the automatic settings dialog.
        /// </summary>
        public MainForm() : this(false) { }

        /// <summary>
        /// The config must be loaded and the layout built before RefreshDeviceList runs, because
        /// that method reads both `_config` and `_deviceList`.
        /// </summary>
        public MainForm(bool autoSetup)
        {
            _autoSetup = autoSetup;
            _config = SettingsStore.LoadAppConfig();
            InitializeLayout();
            RefreshDeviceList();
        }

        /// <summary>
        /// The automatic settings dialog waits until the form is on screen, so it opens with this
        /// window as its owner.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_autoSetup)
            {
                _autoSetup = false;
                BtnSettings_Click(this, EventArgs.Empty);
            }
        }

        private void InitializeLayout()
        {
            // Form
            Text = StringTable.GetString337();

            // Set window and taskbar icon from embedded resource
            try
            {
                // The resource name comes from the string table. A missing resource gives null and
                // the default icon stays. Any exception while loading is swallowed with the same
                // result.
                using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream(
                    StringTable.GetString336());
                if (iconStream != null)
                    Icon = new Icon(iconStream);
            }
            catch { }
            // The window opens at 900×600 pixels, centered, and cannot be shrunk below 700×400.
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(700, 400);

            // Buttons panel at top
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Padding = new Padding(5),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true
            };

            // Only the four buttons kept in fields are switched by SetButtonsEnabled. The upload,
            // discovery and about buttons are locals and stay clickable during long operations.
            _btnAddDevices = CreateButton(StringTable.GetString379(), BtnAddDevices_Click);
            _btnScan = CreateButton(StringTable.GetString380(), BtnScan_Click);
            _btnSync = CreateButton(StringTable.GetString381(), BtnSync_Click);
            var btnUploadDetails = CreateButton(StringTable.GetString382(), BtnUploadDetails_Click);
            _btnSettings = CreateButton(StringTable.GetString383(), BtnSettings_Click);
            var btnDiscovery = CreateButton(StringTable.GetString384(), BtnDiscovery_Click);
            var btnAbout = CreateButton(StringTable.GetString385(), BtnAbout_Click);

            buttonPanel.Controls.AddRange(new Control[]
            {
                _btnAddDevices, _btnScan, _btnSync, btnUploadDetails, _btnSettings, btnDiscovery, btnAbout
            });

            // Device list
            _deviceList = new DoubleClickListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                CheckBoxes = true
            };
            // The handler is attached before the first RefreshDeviceList, which is why that method
            // has to raise `_suppressItemCheck` while it sets Checked.
            _deviceList.ItemChecked += DeviceList_ItemChecked;

            // Thirteen columns with widths in pixels. Their order must match RefreshDeviceList:
            // status as item text, then IP, model, serial, location, three page counts, four toner
            // levels and waste toner as sub-items.
            _deviceList.Columns.Add(StringTable.GetString386(), 55);
            _deviceList.Columns.Add(StringTable.GetString326(), 110);
            _deviceList.Columns.Add(StringTable.GetString328(), 170);
            _deviceList.Columns.Add(StringTable.GetString329(), 100);
            _deviceList.Columns.Add(StringTable.GetString368(), 100);
            _deviceList.Columns.Add(StringTable.GetString387(), 70);
            _deviceList.Columns.Add(StringTable.GetString388(), 65);
            _deviceList.Columns.Add(StringTable.GetString389(), 65);
            _deviceList.Columns.Add(StringTable.GetString390(), 45);
            _deviceList.Columns.Add(StringTable.GetString391(), 45);
            _deviceList.Columns.Add(StringTable.GetString392(), 45);
            _deviceList.Columns.Add(StringTable.GetString393(), 45);
            _deviceList.Columns.Add(StringTable.GetString394(), 50);

            // A double-click on a row opens the location editor for the selected device.
            _deviceList.DoubleClick += EditLocation;

            // Status strip
            _statusStrip = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel(StringTable.GetString395());
            _statusStrip.Items.Add(_statusLabel);

            // WinForms docks in reverse z-order. The Fill list is added first, so it is laid out
            // last and takes the space the top panel and the status strip leave free.
            Controls.Add(_deviceList);
            Controls.Add(buttonPanel);
            Controls.Add(_statusStrip);
        }

        /// <summary>
        /// Rebuilds every row from `_config.Devices`. It is called after each saved change, so the
        /// view always shows the config as stored.
        /// </summary>
        private void RefreshDeviceList()
        {
            // Clearing and refilling sets Checked on each new item, which raises ItemChecked. The
            // flag keeps the handler out until the loop ends.
            _suppressItemCheck = true;
            _deviceList.Items.Clear();

            foreach (var device in _config.Devices)
            {
                var status = device.Status;
                string statusText;
                // Four known status codes map to display text. Any other value is shown as stored.
                // The same codes pick the row color below.
                if (status == StringTable.GetString177())
                    statusText = StringTable.GetString145();
                else if (status == StringTable.GetString175())
                    statusText = StringTable.GetString396();
                else if (status == StringTable.GetString154())
                    statusText = StringTable.GetString397();
                else if (status == StringTable.GetString178())
                    statusText = StringTable.GetString398();
                else
                    statusText = device.Status;

                var item = new ListViewItem(statusText);
                item.SubItems.Add(device.IpAddress);
                // A null field shows placeholder text from the string table instead of an empty
                // cell.
                item.SubItems.Add(device.Model ?? StringTable.GetString146());
                item.SubItems.Add(device.SerialNumber ?? StringTable.GetString399());
                item.SubItems.Add(device.Location ?? StringTable.GetString399());
                // Page counts are formatted with a format string from the table. A null count
                // shows the placeholder.
                item.SubItems.Add(device.PageCountTotal?.ToString(StringTable.GetString400()) ?? StringTable.GetString399());
                item.SubItems.Add(device.PageCountBW?.ToString(StringTable.GetString400()) ?? StringTable.GetString399());
                item.SubItems.Add(device.PageCountColor?.ToString(StringTable.GetString400()) ?? StringTable.GetString399());
                // The toner suffix is added only when a level is present, so a missing level shows
                // the placeholder alone.
                item.SubItems.Add(device.TonerBlack is not null ? $"{device.TonerBlack}{StringTable.GetString401()}" : StringTable.GetString399());
                item.SubItems.Add(device.TonerCyan is not null ? $"{device.TonerCyan}{StringTable.GetString401()}" : StringTable.GetString399());
                item.SubItems.Add(device.TonerMagenta is not null ? $"{device.TonerMagenta}{StringTable.GetString401()}" : StringTable.GetString399());
                item.SubItems.Add(device.TonerYellow is not null ? $"{device.TonerYellow}{StringTable.GetString401()}" : StringTable.GetString399());
                item.SubItems.Add(device.WasteToner ?? StringTable.GetString399());
                // The checkbox mirrors Managed. Because suppression is on, setting it here saves
                // nothing.
                item.Checked = device.Managed;

                // Unmanaged rows are gray whatever their status. Managed rows are red, orange or
                // blue for three status codes and keep the default color otherwise.
                if (!device.Managed)
                    item.ForeColor = System.Drawing.Color.Gray;
                else if (device.Status == StringTable.GetString154())
                    item.ForeColor = System.Drawing.Color.Red;
                else if (device.Status == StringTable.GetString178())
                    item.ForeColor = System.Drawing.Color.Orange;
                else if (device.Status == StringTable.GetString175())
                    item.ForeColor = System.Drawing.Color.DodgerBlue;

                // Tag holds the config's own Device object. Handlers cast it back and modify that
                // object in place.
                item.Tag = device;
                _deviceList.Items.Add(item);
            }

            _suppressItemCheck = false;
            // The status label shows the total device count and how many of them are managed.
            var managed = _config.Devices.Count(d => d.Managed);
            _statusLabel.Text = $"{_config.Devices.Count}{StringTable.GetString402()}{managed}{StringTable.GetString403()}";
        }

        private void DeviceList_ItemChecked(object? sender, ItemCheckedEventArgs e)
        {
            // This return ignores the ItemChecked events raised while RefreshDeviceList fills the
            // list.
            if (_suppressItemCheck) return;

            if (e.Item?.Tag is Device device)
            {
                // Goes through SetManagedByUser rather than the plain Managed setter.
                // ApplySyncResultAsync only overwrites Managed while ManagedChangedAt is empty, so
                // this path is how a user choice is kept apart from server updates.
                device.SetManagedByUser(e.Item.Checked);
                // Recolors only this row, using the same rules as RefreshDeviceList, instead of
                // rebuilding the list. The color is set explicitly for managed rows whose status
                // has no color, because otherwise the row would keep its previous gray.
                e.Item.ForeColor = device.Managed
                    ? device.Status == StringTable.GetString154()
                        ? System.Drawing.Color.Red
                        : device.Status == StringTable.GetString178()
                            ? System.Drawing.Color.Orange
                            : device.Status == StringTable.GetString175()
                                ? System.Drawing.Color.DodgerBlue
                                : System.Drawing.SystemColors.WindowText
                    : System.Drawing.Color.Gray;
                // Each checkbox toggle saves the config right away, and the label count is
                // recomputed to match.
                SettingsStore.SaveAppConfig(_config);
                var managed = _config.Devices.Count(d => d.Managed);
                _statusLabel.Text = $"{_config.Devices.Count}{StringTable.GetString402()}{managed}{StringTable.GetString403()}";
            }
        }

        /// <summary>Edit location (installation point) for selected device.</summary>
        private void EditLocation(object? sender, EventArgs e)
        {
            // Only the first selected row is used. Nothing happens when no row is selected or the
            // Tag is not a Device.
            if (_deviceList.SelectedItems.Count == 0) return;
            if (_deviceList.SelectedItems[0].Tag is not Device device) return;

            // The dialog is titled with the model, or with the IP when the model is null, and
            // starts from the current location.
            using var dlg = new LocationInputForm(
                device.Model ?? device.IpAddress,
                device.Location);

            // Only OK writes the entered value back, then saves and rebuilds the list. Cancel
            // leaves the device as it was.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                device.Location = dlg.EnteredLocation;
                SettingsStore.SaveAppConfig(_config);
                RefreshDeviceList();
            }
        }

        /// <summary>Add the devices selected in the discovery dialog to the device list.</summary>
        private void BtnAddDevices_Click(object? sender, EventArgs e)
        {
            using var dlg = new DiscoveryForm();
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedDevices().Count > 0)
            {
                foreach (var device in dlg.SelectedDevices())
                {
                    // A device whose IP is already in the list is skipped, so the existing entry
                    // and its settings are kept.
                    if (!_config.Devices.Any(d => d.IpAddress == device.IpAddress))
                    {
                        // Passing the device's own Managed value through SetManagedByUser, as
                        // DeviceList_ItemChecked does, records the choice made in the dialog as a
                        // user choice.
                        device.SetManagedByUser(device.Managed);
                        _config.Devices.Add(device);
                    }
                }
                SettingsStore.SaveAppConfig(_config);
                RefreshDeviceList();
                // Counts only the devices that went into the list, not the skipped duplicates.
                _statusLabel.Text = $"{dlg.SelectedDevices().Count(_config.Devices.Contains)}{StringTable.GetString404()}";
            }
        }

        /// <summary>Poll all managed devices and refresh the list.</summary>
        private async void BtnScan_Click(object? sender, EventArgs e)
        {
            // Two guards with different messages: one when there are no devices at all, one when
            // none of them is managed.
            if (_config.Devices.Count == 0)
            {
                MessageBox.Show(StringTable.GetString470(), StringTable.GetString385(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var managed = _config.Devices.Where(d => d.Managed).ToList();
            if (managed.Count == 0)
            {
                MessageBox.Show(StringTable.GetString471(), StringTable.GetString385(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetButtonsEnabled(false);
            // The count is captured before polling so the final message reports how many devices
            // were polled.
            var count = managed.Count;
            await PollDevicesAsync(managed);
            // Polling updates the Device objects in place. Saving and then rebuilding stores and
            // shows the new values.
            SettingsStore.SaveAppConfig(_config);
            RefreshDeviceList();
            SetButtonsEnabled(true);
            _statusLabel.Text = $"{StringTable.GetString472()}{count}{StringTable.GetString473()}";
        }

        /// <summary>Poll the given devices in parallel, using server-supplied OIDs where available.</summary>
        private async Task PollDevicesAsync(List<Device> devices)
        {
            // Works in two phases. It may first fetch OID mappings for the devices, then it polls
            // up to ten devices at a time on the thread pool.
            var total = devices.Count;
            _statusLabel.Text = StringTable.GetString482();
            Dictionary<string, List<DevicePoller.OidMapping>>? lookups = null;
            // Without an API key, lookups stays null and every device uses PollDevice. A failure
            // while fetching the mappings is swallowed with the same result.
            if (!string.IsNullOrEmpty(_config.ApiKey))
            {
                try
                {
                    var apiKey = SettingsStore.UnprotectSecret(_config.ApiKey);
                    using var api = new AgentApiClient(StringTable.GetString435(), apiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);
                    lookups = await api.FetchOidMappingsAsync(devices);
                }
                catch { }
            }

            _statusLabel.Text = $"{StringTable.GetString483()}{total}{StringTable.GetString484()}";
            // Cleared before each poll, so it only holds values from this run. Devices polled with
            // PollDevice get no entry, and the next sync sends what remains.
            _rawOidValues.Clear();
            int done = 0;
            // Parallel.ForEach blocks its calling thread. Running it inside Task.Run keeps the UI
            // thread free, and the await resumes on the UI thread afterwards.
            await Task.Run(() => Parallel.ForEach(devices, new ParallelOptions { MaxDegreeOfParallelism = 10 }, device =>
            {
                // The lookup uses the model, or the IP when the model is null. A device with no
                // entry or an empty mapping list falls back to PollDevice.
                var lookupKey = device.Model ?? device.IpAddress;
                List<DevicePoller.OidMapping>? oids = null;
                lookups?.TryGetValue(lookupKey, out oids);
                if (oids != null && oids.Count > 0)
                {
                    var values = DevicePoller.PollOids(device, oids);
                    // Parallel workers write into the shared dictionary, so each write takes a
                    // lock on it.
                    lock (_rawOidValues)
                    {
                        _rawOidValues[device.IpAddress] = values;
                    }
                }
                else
                {
                    DevicePoller.PollDevice(device);
                }
                // Interlocked gives each worker its own completed number. For example, with 25
                // devices the label counts from 1 to 25 "of 25". Workers queue their updates
                // independently, so a lower number can briefly replace a higher one.
                var completed = Interlocked.Increment(ref done);
                try
                {
                    // BeginInvoke posts the label update to the UI thread without blocking the
                    // worker. It throws when the window handle no longer exists, and that
                    // exception is ignored.
                    BeginInvoke(new Action(() =>
                        _statusLabel.Text = $"{StringTable.GetString458()}{completed}{StringTable.GetString332()}{total}{StringTable.GetString459()}"));
                }
                catch { }
            }));
        }

        /// <summary>Send managed devices to the server and apply what it returns.</summary>
        private async void BtnSync_Click(object? sender, EventArgs e)
        {
            // Sync needs both a server URL and an API key. Without either, a warning is shown and
            // nothing else happens.
            if (string.IsNullOrWhiteSpace(_config.ServerUrl) || string.IsNullOrWhiteSpace(_config.ApiKey))
            {
                MessageBox.Show(StringTable.GetString476(), StringTable.GetString477(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only managed devices go in the first argument. The full device list and the OID
            // values from the last poll are passed as well.
            var managed = _config.Devices.Where(d => d.Managed).ToList();
            SetButtonsEnabled(false);
            _statusLabel.Text = StringTable.GetString478();

            // The stored API key is protected and is unprotected just before the client is built.
            var apiKey = SettingsStore.UnprotectSecret(_config.ApiKey);
            using var api = new AgentApiClient(_config.ServerUrl, apiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);

            var result = await api.SyncDevicesAsync(managed, _config.DiscoveryRanges, null, null, _rawOidValues, _config.Devices);
            var suffix = StringTable.GetString14();

            // On success the config is saved and the list rebuilt, then the driver catalog is
            // refreshed and the server's instructions applied. Last, an event with diagnostics and
            // the recent log is posted, and its reply is appended to the status text. On failure
            // only the message and an error dialog appear.
            if (result.GetSuccess())
            {
                SettingsStore.SaveAppConfig(_config);
                RefreshDeviceList();
                await DriverCatalog.RefreshCatalogAsync(StringTable.GetString435(), apiKey);
                await ApplySyncResultAsync(result);
                var (_, reply) = await api.PostEventAsync(StringTable.GetString479(),
                    ServiceDiagnostics.CollectDiagnostics(null), ServiceDiagnostics.ReadRecentLog(null, 400, 200000));
                suffix = StringTable.GetString480() + reply;
            }

            _statusLabel.Text = result.GetMessage() + suffix;
            SetButtonsEnabled(true);
            if (!result.GetSuccess())
                MessageBox.Show(result.GetMessage(), StringTable.GetString481(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>Collect full details of the selected device and upload them.</summary>
        private async void BtnUploadDetails_Click(object? sender, EventArgs e)
        {
            // Acts on the first selected device only and asks for confirmation first, showing the
            // model or the IP.
            if (_deviceList.SelectedItems.Count == 0)
            {
                MessageBox.Show(StringTable.GetString460(), StringTable.GetString382(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(_config.ApiKey))
            {
                MessageBox.Show(StringTable.GetString461(), StringTable.GetString382(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_deviceList.SelectedItems[0].Tag is not Device device) return;
            var confirm = MessageBox.Show(
                $"{StringTable.GetString462()}{device.Model ?? device.IpAddress}{StringTable.GetString463()}",
                StringTable.GetString382(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            SetButtonsEnabled(false);
            _statusLabel.Text = $"{StringTable.GetString464()}{device.IpAddress}{StringTable.GetString459()}";
            // The lambda's out argument writes into this captured local, so after the await it
            // holds the list from CollectDeviceWithWalkStatus. The empty list only gives it a
            // definite value.
            var walk = new List<Dictionary<string, object>>();
            // Run on thread pool so UI stays responsive
            var details = await Task.Run(() => DevicePoller.CollectDeviceWithWalkStatus(device, out walk));
            // An upload still happens when no details were collected. Only the status text
            // differs.
            _statusLabel.Text = details.Count > 0
                ? $"{StringTable.GetString466()}{details.Count}{StringTable.GetString467()}"
                : StringTable.GetString465();
            using var api = new AgentApiClient(StringTable.GetString435(), _config.ApiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);
            var (ok, msg) = await api.PostDeviceAsync(device, details, walk);
            SetButtonsEnabled(true);
            _statusLabel.Text = ok ? $"{StringTable.GetString468()}{details.Count}{StringTable.GetString469()}" : $"{StringTable.GetString246()}{msg}";
        }

        /// <summary>Open settings dialog.</summary>
        private async void BtnSettings_Click(object? sender, EventArgs e)
        {
            // The dialog gets the current config. On OK the config is reloaded from the store, so
            // whatever the dialog saved becomes current. Cancel changes nothing.
            using var dlg = new SetupForm(_config);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _config = SettingsStore.LoadAppConfig();
                RefreshDeviceList();
                // After a fresh registration a full poll and sync runs right away, and its status
                // text replaces the one set below.
                if (dlg.RegistrationCompleted)
                {
                    _statusLabel.Text = StringTable.GetString474();
                    // This awaits the full poll and sync, so the buttons stay disabled until it
                    // ends.
                    await ScanAllAsync();
                    return;
                }
                _statusLabel.Text = StringTable.GetString475();
            }
        }

        /// <summary>Open the network discovery dialog.</summary>
        private void BtnDiscovery_Click(object? sender, EventArgs e)
        {
            // The wizard must return OK. Any other result leaves the config and list as they were.
            using var dlg = new SetupWizardForm();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // When the user chose to set up by hand, the settings dialog opens instead of
            // reloading here. BtnSettings_Click then reloads the config itself.
            if (dlg.SetupSkipped)
            {
                BtnSettings_Click(this, EventArgs.Empty);
                return;
            }
            // Reloading picks up the devices and settings the wizard stored, replacing the
            // in-memory config.
            _config = SettingsStore.LoadAppConfig();
            RefreshDeviceList();
            _statusLabel.Text = StringTable.GetString405();
        }

        /// <summary>Poll all managed devices, then sync them with the server.</summary>
        private async Task ScanAllAsync()
        {
            // Runs the same poll steps as BtnScan_Click, then a sync. Unlike BtnSync_Click, it
            // neither applies the sync result nor posts an event.
            var managed = _config.Devices.Where(d => d.Managed).ToList();
            if (managed.Count == 0)
            {
                // With no managed devices, this reports through the status label only, with no
                // dialog.
                _statusLabel.Text = StringTable.GetString490();
                return;
            }
            SetButtonsEnabled(false);
            var count = managed.Count;
            await PollDevicesAsync(managed);
            SettingsStore.SaveAppConfig(_config);
            RefreshDeviceList();
            _statusLabel.Text = StringTable.GetString478();

            // The protected key is unprotected before the client is created, as in BtnSync_Click.
            var apiKey = SettingsStore.UnprotectSecret(_config.ApiKey);
            using var api = new AgentApiClient(StringTable.GetString435(), apiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);
            var result = await api.SyncDevicesAsync(managed, _config.DiscoveryRanges, null, null, _rawOidValues, _config.Devices);
            // The driver catalog is refreshed only after a successful sync. A failure shows its
            // message in the label.
            if (result.GetSuccess())
                await DriverCatalog.RefreshCatalogAsync(StringTable.GetString435(), apiKey);

            SetButtonsEnabled(true);
            _statusLabel.Text = result.GetSuccess()
                ? $"{StringTable.GetString492()}{count}{StringTable.GetString278()}"
                : StringTable.GetString491() + result.GetMessage();
        }

        /// <summary>Apply managed flags, range scans and detail requests returned by the server.</summary>
        private async Task ApplySyncResultAsync(AgentApiClient.SyncResult result)
        {
            // Runs three independent steps in order: managed flags from the server, range scans,
            // and a diagnose request for a single device.
            if (result.GetManagedDevices().Count > 0)
            {
                var changed = false;
                foreach (var entry in result.GetManagedDevices())
                {
                    // Matches by serial number unless the serial is blank, starts with a prefix
                    // from the table, or equals a table value. Entries without a serial match fall
                    // back to matching by IP.
                    var match = !string.IsNullOrWhiteSpace(entry.SerialNumber)
                                && !entry.SerialNumber.StartsWith(StringTable.GetString485(), StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(entry.SerialNumber, StringTable.GetString303(), StringComparison.OrdinalIgnoreCase)
                        ? _config.Devices.FirstOrDefault(d => d.SerialNumber == entry.SerialNumber)
                        : null;
                    match ??= _config.Devices.FirstOrDefault(d => d.IpAddress == entry.GetIpAddress());
                    // The server's flag is applied only when it differs and the device has no
                    // ManagedChangedAt, meaning no recorded user change. Entries that match no
                    // device are ignored.
                    if (match != null && match.Managed != entry.GetManaged() && string.IsNullOrEmpty(match.ManagedChangedAt))
                    {
                        // The plain setter is used here rather than SetManagedByUser, so a change
                        // made by the server does not count as a user choice.
                        match.Managed = entry.GetManaged();
                        changed = true;
                    }
                }
                // Saves and rebuilds when a flag changed, and also whenever the result reports a
                // device count above zero.
                if (changed || result.GetDeviceCount() > 0)
                {
                    SettingsStore.SaveAppConfig(_config);
                    RefreshDeviceList();
                }
            }

            // Range scans run only when the server enables discovery and sends a non-empty list of
            // ranges.
            if (result.GetDiscoveryEnabled() && !string.IsNullOrEmpty(result.ScanRanges))
            {
                _statusLabel.Text = StringTable.GetString486();
                // ScanRanges is read as a comma-separated list of "start-end" ranges. For
                // example, "a-b, c" yields only "a-b", because entries without a dash are dropped.
                var ranges = result.ScanRanges.Split(',')
                    .Select(r => r.Trim())
                    .Where(r => r.Contains('-'))
                    .ToList();
                var added = new List<Device>();
                foreach (var range in ranges)
                {
                    // An entry with more than one dash, such as "a-b-c", splits into three parts
                    // and is skipped.
                    var bounds = range.Split('-');
                    if (bounds.Length != 2) continue;
                    try
                    {
                        // A failing range is swallowed, so the remaining ranges are still scanned.
                        var found = await DevicePoller.ScanRangeAsync(bounds[0].Trim(), bounds[1].Trim(), null, default, false);
                        foreach (var device in found)
                        {
                            // The duplicate check runs against the growing config, so a device
                            // found in two ranges is added once. New devices start unmanaged.
                            if (!_config.Devices.Any(d => d.IpAddress == device.IpAddress))
                            {
                                device.Managed = false;
                                _config.Devices.Add(device);
                                added.Add(device);
                            }
                        }
                    }
                    catch { }
                }

                if (added.Count > 0)
                {
                    SettingsStore.SaveAppConfig(_config);
                    RefreshDeviceList();
                    using var api = new AgentApiClient(StringTable.GetString435(), _config.ApiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);
                    // Newly found devices are reported in the third argument, next to the current
                    // managed list, with no ranges and no OID values.
                    await api.SyncDevicesAsync(_config.Devices.Where(d => d.Managed).ToList(), null, added, null, null, null);
                    _statusLabel.Text = $"{StringTable.GetString487()}{added.Count}{StringTable.GetString488()}";
                }
            }

            if (!string.IsNullOrEmpty(result.DiagnoseIp))
            {
                // DiagnoseIp is compared against IP addresses. A device's details are collected
                // only when that value equals the IP of a known device.
                var device = _config.Devices.FirstOrDefault(d => d.IpAddress == result.DiagnoseIp);
                // A DiagnoseIp that matches no known device is ignored.
                if (device != null)
                {
                    _statusLabel.Text = $"{StringTable.GetString489()}{device.IpAddress}{StringTable.GetString459()}";
                    // The same captured out-variable pattern as in BtnUploadDetails_Click. After
                    // the await, walk holds the collected list.
                    var walk = new List<Dictionary<string, object>>();
                    var details = await Task.Run(() => DevicePoller.CollectDeviceWithWalkStatus(device, out walk));
                    using var api = new AgentApiClient(StringTable.GetString435(), _config.ApiKey, _config.ProxyServer, _config.ProxyUser, _config.ProxyPass);
                    // The payload bundles identity fields, details and walk under keys from the
                    // string table. It goes to the server as the fourth sync argument.
                    var payload = new Dictionary<string, object>
                    {
                        [StringTable.GetString261()] = device.IpAddress,
                        [StringTable.GetString262()] = device.Model,
                        [StringTable.GetString263()] = device.SerialNumber,
                        [StringTable.GetString195()] = details,
                        [StringTable.GetString264()] = walk
                    };
                    await api.SyncDevicesAsync(_config.Devices.Where(d => d.Managed).ToList(), null, null, payload, null, null);
                    _statusLabel.Text = $"{StringTable.GetString468()}{details.Count}{StringTable.GetString469()}";
                }
            }
        }

        /// <summary>Enable or disable the main action buttons.</summary>
        private void SetButtonsEnabled(bool enabled)
        {
            // Only the buttons kept in fields are switched. The upload, discovery and about
            // buttons stay enabled.
            _btnAddDevices.Enabled = enabled;
            _btnScan.Enabled = enabled;
            _btnSync.Enabled = enabled;
            _btnSettings.Enabled = enabled;
        }

        /// <summary>
        /// Static and internal, so it can be used without a MainForm instance. Each button grows
        /// with its text from a minimum of 90×32 and gets its Click handler attached.
        /// </summary>
        internal static Button CreateButton(string text, EventHandler onClick)
        {
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(90, 32)
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>Open the about dialog.</summary>
        private void BtnAbout_Click(object? sender, EventArgs e)
        {
            // The about dialog is modal to this window and is disposed when it closes.
            using var popup = new AboutForm();
            popup.ShowDialog(this);
        }
    }
}
