/*
 * Builds the scan dialog, prefilling the range boxes from this host's first IPv4 address. A scan
 * clears the list, disables Scan and OK, enables Stop, and awaits DevicePoller.ScanRangeAsync
 * while progress reports update the bar and label. Each found Device becomes a checked row that
 * carries the Device in its Tag, and SelectedDevices reads those rows back. The token source
 * exists only while a scan runs, and both Stop and Cancel cancel it through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using App.Strings;
using DalmeBex.Agent.Models;

namespace Agent.Client
{
    /// <summary>
    /// The Add-devices dialog: scans an address range and returns the printers the user ticked.
    /// </summary>
    public class DiscoveryForm : DpiAwareForm
    {
        private TextBox _txtStart, _txtEnd;
        private Button _btnScan, _btnStop, _btnOk;
        private ProgressBar _prog;
        private Label _lblStatus;
        private ListView _lv;
        /// <summary>
        /// This is non-null only between the start of BtnScan_Click and its finally block, which is
        /// why the Stop and Cancel handlers use ?. on it.
        /// </summary>
        private CancellationTokenSource? _scanCts;

        public DiscoveryForm()
        {
            Text = StringTable.GetString379();
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 520);
            MinimumSize = new Size(600, 400);

            // The default range is this host's first IPv4 /24, as in the wizard's scan step.
            string start = StringTable.GetString316(), end = StringTable.GetString317();
            // Any failure in resolving the host's addresses is swallowed and leaves the
            // StringTable defaults in both boxes.
            try
            {
                var localIp = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (localIp != null)
                {
                    var parts = localIp.ToString().Split('.');
                    var net = $"{parts[0]}{StringTable.GetString107()}{parts[1]}{StringTable.GetString107()}{parts[2]}";
                    start = net + StringTable.GetString318();
                    end = net + StringTable.GetString269();
                }
            }
            catch { }

            var topRow = new Panel { Dock = DockStyle.Top, Height = 44 };
            var lblStart = new Label { Text = StringTable.GetString319(), Location = new Point(10, 16), AutoSize = true };
            _txtStart = new TextBox { Location = new Point(75, 13), Width = 140, Text = start };
            var lblEnd = new Label { Text = StringTable.GetString320(), Location = new Point(230, 16), AutoSize = true };
            _txtEnd = new TextBox { Location = new Point(285, 13), Width = 140, Text = end };
            _btnScan = new Button { Text = StringTable.GetString419(), Location = new Point(440, 11), Width = 100, Height = 27 };
            _btnScan.Click += BtnScan_Click;
            _btnStop = new Button { Text = StringTable.GetString322(), Location = new Point(548, 11), Width = 70, Height = 27, Enabled = false };
            _btnStop.Click += (s, e) => _scanCts?.Cancel();
            topRow.Controls.AddRange(new Control[] { lblStart, _txtStart, lblEnd, _txtEnd, _btnScan, _btnStop });

            var progRow = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 2, 10, 0) };
            _lblStatus = new Label { Dock = DockStyle.Top, Height = 22, Text = StringTable.GetString420() };
            _prog = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
            progRow.Controls.Add(_lblStatus);
            // Both children dock to the top, and the one added last is docked first, so the
            // progress bar sits above the status label.
            progRow.Controls.Add(_prog);

            _lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, GridLines = true };
            _lv.Columns.Add(StringTable.GetString326(), 120);
            _lv.Columns.Add(StringTable.GetString328(), 230);
            _lv.Columns.Add(StringTable.GetString329(), 150);
            _lv.Columns.Add(StringTable.GetString368(), 180);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 8, 15, 10)
            };
            // Cancel first cancels a running scan. Through its DialogResult.Cancel it then ends
            // the dialog when the dialog is shown modally.
            var btnCancel = MainForm.CreateButton(StringTable.GetString324(), (s, e) => _scanCts?.Cancel());
            btnCancel.DialogResult = DialogResult.Cancel;
            _btnOk = MainForm.CreateButton(StringTable.GetString545(), (s, e) => { DialogResult = DialogResult.OK; Close(); });
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(_btnOk);
            CancelButton = btnCancel;

            // Docking is laid out from the last added control back to the first. topRow takes the
            // top edge, then progRow, then the buttons take the bottom, and the Fill list view,
            // added first, gets what is left.
            Controls.Add(_lv);
            Controls.Add(buttons);
            Controls.Add(progRow);
            Controls.Add(topRow);
        }

        /// <summary>The devices whose row is checked.</summary>
        public List<Device> SelectedDevices() =>
            _lv.Items.Cast<ListViewItem>().Where(i => i.Checked && i.Tag is Device).Select(i => (Device)i.Tag).ToList();

        /// <summary>
        /// The handler is async void, so every exception is caught inside it rather than escaping
        /// to the message loop.
        /// </summary>
        private async void BtnScan_Click(object? sender, EventArgs e)
        {
            _lv.Items.Clear();
            _btnScan.Enabled = false;
            _btnStop.Enabled = true;
            _btnOk.Enabled = false;
            _prog.Value = 0;
            _scanCts = new CancellationTokenSource();
            // Maximum is at least 1, so a total of 0 is still a valid range. Value is capped at
            // the total, so a report of (300, 254) shows a full bar instead of throwing.
            var progress = new Progress<(int, int, string)>(p =>
            {
                _prog.Maximum = Math.Max(1, p.Item2);
                _prog.Value = Math.Min(p.Item1, p.Item2);
                _lblStatus.Text = $"{StringTable.GetString330()}{p.Item3}{StringTable.GetString331()}{p.Item1}{StringTable.GetString332()}{p.Item2}{StringTable.GetString333()}";
            });
            try
            {
                // Both range boxes are trimmed before the scan, and the token lets Stop or Cancel
                // end the scan early.
                var found = await DevicePoller.ScanRangeAsync(_txtStart.Text.Trim(), _txtEnd.Text.Trim(), progress, _scanCts.Token);
                foreach (var device in found)
                {
                    // Each found device is marked as managed before it is listed.
                    device.Managed = true; // as in the wizard: manage discovered devices
                    // Rows start checked, and the Tag holds the Device that SelectedDevices
                    // returns for checked rows.
                    var item = new ListViewItem(device.IpAddress) { Checked = true, Tag = device };
                    item.SubItems.Add(device.Model ?? StringTable.GetString146());
                    item.SubItems.Add(device.SerialNumber ?? StringTable.GetString399());
                    item.SubItems.Add(device.Location ?? StringTable.GetString399());
                    _lv.Items.Add(item);
                }
                // This count is every device found, whether or not the user later unchecks rows.
                _lblStatus.Text = $"{StringTable.GetString454()}{found.Count}{StringTable.GetString455()}";
            }
            catch (OperationCanceledException) { _lblStatus.Text = StringTable.GetString502(); }
            catch (Exception ex) { _lblStatus.Text = StringTable.GetString246() + ex.Message; }
            finally
            {
                // These steps run after success, cancellation or an error alike. OK becomes usable
                // again, and nulling the disposed source turns later Stop or Cancel clicks into
                // no-ops.
                _btnScan.Enabled = true;
                _btnStop.Enabled = false;
                _btnOk.Enabled = true;
                _scanCts?.Dispose();
                _scanCts = null;
            }
        }
    }
}
