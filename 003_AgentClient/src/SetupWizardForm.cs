/*
 * Runs a four-step first-run wizard in one form: a welcome choice, key validation against the
 * server, a network range scan and a summary. BuildUI creates every panel up front, and ShowStep
 * toggles which one is visible and records the index in current, which Next_Click and Back_Click
 * branch on. A successful key validation sets _keyAccepted, _apiKey and _customerName, which
 * unlock the scan step and are later copied into the config. The scan fills _discovered and the
 * list view. Next on the scan step runs ApplyDiscoveredAsync, which saves the config, polls the
 * checked devices, syncs them to the server and then shows the summary step.
 */
using System;
using DalmeBex.Agent.Models;
using App.Strings;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Windows.Forms;
using System.Drawing;

namespace Agent.Client
{
	/// <summary>
	/// Guided setup wizard for first run.
	/// </summary>
	public class SetupWizardForm : DpiAwareForm
	{
		/// <summary>
		/// Both patterns come from the string table and ignore case. BtnValidateKey_Click uses them
		/// only to choose the order of the hosted-auth and invite attempts. If a key matches both,
		/// ApiKeyRegex wins.
		/// </summary>
		static readonly Regex ApiKeyRegex = new Regex(StringTable.GetString432(), RegexOptions.IgnoreCase);
		static readonly Regex InviteCodeRegex = new Regex(StringTable.GetString433(), RegexOptions.IgnoreCase);

		/// <summary>
		/// Both flags end with DialogResult.OK. SetupSkipped is set only by the skip option on the
		/// welcome step, and SetupCompleted only by Next on the summary step. Exit closes with
		/// Cancel and sets neither flag.
		/// </summary>
		public bool SetupSkipped { get; private set; }
		public bool SetupCompleted { get; private set; }

		// --- state ---
		private bool _keyAccepted = false;
		/// <summary>
		/// _apiKey and _customerName change only after a successful validation probe.
		/// ApplyDiscoveredAsync writes them into the config.
		/// </summary>
		private string _apiKey = StringTable.GetString14();
		private string _customerName = StringTable.GetString14();
		/// <summary>
		/// _cfg is loaded once in the constructor. Its ServerUrl feeds every server call, and its
		/// proxy fields prefill the key step. ApplyDiscoveredAsync overwrites fields on this same
		/// object and saves it.
		/// </summary>
		private AppConfig _cfg;
		/// <summary>
		/// _scanCts is non-null only while a scan runs. Stop cancels it, and ShowStep checks it for
		/// null to decide whether Next may be enabled on the scan step.
		/// </summary>
		private CancellationTokenSource _scanCts;
		/// <summary>
		/// current holds the visible step, 0 to 3, and is set only by ShowStep.
		/// </summary>
		private int current = 0;
		private readonly List<Device> _discovered = new List<Device>();
		/// <summary>
		/// Keyed by device IP address. The parallel polling loop writes to it from worker threads
		/// under a lock, and it is then passed whole to SyncDevicesAsync.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> _oidResults = new Dictionary<string, Dictionary<string, string>>();

		// --- panels ---
		Panel contentPanel, welcomePanel, keyPanel, scanPanel, donePanel;

		// --- controls ---
		Label stepTitle, stepSubtitle;
		Button btnBack, btnNext, btnExit;
		RadioButton rbManage, rbSkip;
		Label keyLabel; TextBox txtKey;
		Button btnValidateKey; Label lblKeyStatus;
		TextBox txtProxy, txtUser, txtPass;
		TextBox txtStart, txtEnd;
		Button btnScan, btnStop;
		ProgressBar prog;
		Label lblScanStatus;
		DoubleClickListView lv;
		Label lblResult;

		/// <summary>
		/// The config must load before BuildUI, because BuildKeyPanel reads its proxy values.
		/// ShowStep must run after BuildUI, because it touches the panels and labels that BuildUI
		/// creates.
		/// </summary>
		public SetupWizardForm()
		{
			_cfg = SettingsStore.LoadAppConfig();
			BuildUI();
			ShowStep(0);
		}

		private void BuildUI()
		{
			Text = StringTable.GetString406();
			// The icon comes from an embedded resource. A missing stream or any load failure
			// leaves the default icon in place.
			try { using var stream = typeof(SetupWizardForm).Assembly.GetManifestResourceStream(StringTable.GetString336()); if(stream!=null) Icon = new Icon(stream); } catch { }
			Size = new Size(840, 660);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.Sizable;
			MinimumSize = new Size(680, 500);

			// --- Header ---
			var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(37, 99, 235) };
			stepTitle = new Label
			{
				Text = StringTable.GetString14(), UseMnemonic = false, ForeColor = Color.White,
				Font = CreateScaledFont(StringTable.GetString373(), 14, FontStyle.Bold), Location = new Point(20, 12), AutoSize = true
			};
			stepSubtitle = new Label
			{
				Text = StringTable.GetString14(), UseMnemonic = false, ForeColor = Color.FromArgb(219, 234, 254),
				Font = CreateScaledFont(StringTable.GetString373(), 9, FontStyle.Regular), Location = new Point(22, 42), AutoSize = true
			};
			header.Controls.Add(stepTitle);
			header.Controls.Add(stepSubtitle);

			// --- Footer buttons: Exit left; Back + Next right. Exit uses the form's close mechanism. ---
			var footer = new Panel { Dock = DockStyle.Bottom, Height = 56 };
			// Exit's DialogResult is Cancel and it is also the form's CancelButton. Clicking it or
			// pressing Esc closes the dialog directly, without going through Next_Click.
			btnExit = new Button
			{
				Text = StringTable.GetString324(), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100, 32),
				Location = new Point(20, 15), DialogResult = DialogResult.Cancel
			};
			// With right-to-left flow, the first control added sits rightmost. So Next ends up at
			// the far right with Back to its left.
			var rightRow = new FlowLayoutPanel
			{
				Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true,
				Padding = new Padding(0, 12, 20, 0)
			};
			btnNext = new Button
			{
				Text = StringTable.GetString407(), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(110, 32)
			};
			btnNext.Click += Next_Click;
			btnBack = new Button
			{
				Text = StringTable.GetString408(), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(100, 32),
			};
			btnBack.Click += Back_Click;
			rightRow.Controls.Add(btnNext);
			rightRow.Controls.Add(btnBack);

			footer.Controls.Add(rightRow);
			footer.Controls.Add(btnExit);

			// --- Step panels ---
			contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

			BuildWelcomePanel();
			BuildKeyPanel();
			BuildScanPanel();
			BuildDonePanel();

			// All four panels fill contentPanel and overlap. Only their Visible flags, set in
			// ShowStep, decide which one shows.
			contentPanel.Controls.AddRange(new Control[] { welcomePanel, keyPanel, scanPanel, donePanel });

			// WinForms docks the last-added control first. So header takes the top, footer takes
			// the bottom, and the Fill content panel gets the space that remains.
			Controls.Add(contentPanel);
			Controls.Add(footer);
			Controls.Add(header);
			CancelButton = btnExit;
		}

		// ---- Welcome ----
		private void BuildWelcomePanel()
		{
			welcomePanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

			var lblQuestion = new Label
			{
				Text = StringTable.GetString409(),Font = CreateScaledFont(StringTable.GetString373(), 11, FontStyle.Regular),Location = new Point(10, 20),AutoSize = true,
			};
			rbManage = new RadioButton
			{
				Text = StringTable.GetString410(), Font = CreateScaledFont(StringTable.GetString373(), 10, FontStyle.Bold),
				Location = new Point(20, 70), AutoSize = true, Checked = true
			};
			var lblManageHint = new Label
			{
				Text = StringTable.GetString411(),
				ForeColor = Color.DimGray, Location = new Point(40, 96), AutoSize = true
			};

			rbSkip = new RadioButton
			{
				Text = StringTable.GetString412(), Font = CreateScaledFont(StringTable.GetString373(), 10, FontStyle.Bold),
				Location = new Point(20, 185), AutoSize = true
			};
			var lblSkipHint = new Label
			{
				Text = StringTable.GetString413(),
				ForeColor = Color.DimGray, Location = new Point(40, 211), AutoSize = true
			};

			welcomePanel.Controls.AddRange(new Control[] { lblQuestion, rbManage, lblManageHint, rbSkip, lblSkipHint});
		}

		// ---- Step 2: API key ----
		private void BuildKeyPanel()
		{
			keyPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };

			keyLabel = new Label { Text = StringTable.GetString414(), Location = new Point(10, 15), AutoSize = true };
			// The box is multiline so a long key can wrap. BtnValidateKey_Click strips all
			// whitespace, including line breaks, before using the key.
			txtKey = new TextBox { Location = new Point(12, 42), Width = 760, Height = 60,Multiline=true ,Font = CreateScaledFont(StringTable.GetString415(), 10, FontStyle.Regular)};
			btnValidateKey = new Button { Text = StringTable.GetString416(), Location = new Point(12, 112), Width = 160, Height = 32 };
			btnValidateKey.Click += BtnValidateKey_Click;
			lblKeyStatus = new Label { Location = new Point(185, 119), Width = 580, AutoSize=false, Height=20,Text=StringTable.GetString14()};
			var proxyGroup = new GroupBox
			{
				Text = StringTable.GetString417(), Location = new Point(12, 165),
				Size = new Size(760, 130)
			};
			var lblProxyHost = new Label { Text = StringTable.GetString418(), Location = new Point(15, 30), AutoSize = true };
			txtProxy = new TextBox { Location = new Point(120, 27), Width = 280, Text=(_cfg.ProxyServer ?? StringTable.GetString14()) };
			var lblProxyUser = new Label { Text = StringTable.GetString375(), Location = new Point(15, 64), AutoSize = true };
			txtUser = new TextBox { Location = new Point(120, 61), Width = 280, Text=(_cfg.ProxyUser ?? StringTable.GetString14()) };
			var lblProxyPass = new Label { Text = StringTable.GetString376(), Location = new Point(15, 98), AutoSize = true };
			// The password box starts empty. ApplyDiscoveredAsync replaces the saved ProxyPass
			// only when something is typed here.
			txtPass = new TextBox { Location = new Point(120, 95), Width = 280, UseSystemPasswordChar = true };
			proxyGroup.Controls.AddRange(new Control[] { lblProxyHost, txtProxy, lblProxyUser, txtUser, lblProxyPass, txtPass });

			keyPanel.Controls.AddRange(new Control[] { keyLabel, txtKey, btnValidateKey, lblKeyStatus, proxyGroup});
		}

		// ---- Step 3: Scan ----
		private void BuildScanPanel()
		{
			scanPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
			string defaultStart = StringTable.GetString316();
			string defaultEnd = StringTable.GetString317();
			try
			{
				var localIp = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
				if (localIp != null) {
					var parts = localIp.ToString().Split('.');
					defaultStart = $"{parts[0]}{StringTable.GetString107()}{parts[1]}{StringTable.GetString107()}{parts[2]}{StringTable.GetString318()}";
					defaultEnd = $"{parts[0]}{StringTable.GetString107()}{parts[1]}{StringTable.GetString107()}{parts[2]}{StringTable.GetString269()}";
				}
			} catch { }
			var topRow = new Panel { Dock = DockStyle.Top, Height = 44 };
			var lblStart = new Label { Text = StringTable.GetString319(), Location = new Point(10, 16), AutoSize = true };
			txtStart = new TextBox { Location = new Point(75, 13), Width = 140, Text=defaultStart };
			var lblEnd = new Label { Text =StringTable.GetString320(), Location = new Point(230, 16), AutoSize = true };
			txtEnd = new TextBox { Location = new Point(285, 13), Width = 140, Text =defaultEnd };

			btnScan = new Button { Text = StringTable.GetString419(), Location = new Point(440, 11), Width = 120, Height = 27 };
			btnScan.Click += BtnScan_Click;
			btnStop = new Button { Text =StringTable.GetString322(), Location = new Point(568, 11), Width = 70, Height = 27, Enabled = false };
			// Stop only signals cancellation. Button state and disposal of the token source happen
			// in BtnScan_Click's finally block.
			btnStop.Click += (s, e) => _scanCts?.Cancel();

			topRow.Controls.AddRange(new Control[] { lblStart, txtStart, lblEnd, txtEnd, btnScan, btnStop });

			var progRow = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 2, 12, 0) };
			lblScanStatus = new Label { Dock = DockStyle.Top, Height = 22, Text =StringTable.GetString420() };
			prog = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
			progRow.Controls.Add(lblScanStatus);
			progRow.Controls.Add(prog);

			var lblHint = new Label
			{
				Dock = DockStyle.Bottom, Height = 24,
				ForeColor = Color.DimGray, Text =StringTable.GetString421()
			};

			// List
			lv = new DoubleClickListView
			{
				Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, GridLines = true
			};
			// Column 0 carries only the checkbox. The sub-items added in BtnScan_Click fill the
			// others in the order IP, model, serial and location, so index 4 is the location that
			// Lv_DoubleClick edits.
			lv.Columns.Add(StringTable.GetString422(), 75);
			lv.Columns.Add(StringTable.GetString326(), 120);
			lv.Columns.Add(StringTable.GetString328(), 230);
			lv.Columns.Add(StringTable.GetString329(), 140);
			lv.Columns.Add(StringTable.GetString368(), 180);
			lv.DoubleClick += Lv_DoubleClick;

			// The Fill list is added first and topRow last, so topRow docks topmost, progRow sits
			// below it, the hint sits at the bottom and the list fills the rest.
			scanPanel.Controls.Add(lv);
			scanPanel.Controls.Add(lblHint);
			scanPanel.Controls.Add(progRow);
			scanPanel.Controls.Add(topRow);
		}

		// ---- Step 4: Done ----
		private void BuildDonePanel()
		{
			donePanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
			lblResult = new Label
			{
				Dock = DockStyle.Fill,
				Padding = new Padding(20, 30, 20, 0),
				Font = CreateScaledFont(StringTable.GetString373(), 11, FontStyle.Regular)
			};
			donePanel.Controls.Add(lblResult);
		}

		// ---- Navigation ----

		private void ShowStep(int step)
		{
			// A negative step is ignored, so Back cannot leave step 0. No upper check exists, and
			// the titles array has four entries, so callers must pass 0 to 3.
			if (step < 0) return;  // can't go below 0
			current = step;
			welcomePanel.Visible = step == 0;
			keyPanel.Visible = step == 1;
			scanPanel.Visible = step == 2;
			donePanel.Visible = step == 3;

			var titles = new Tuple<string, string>[]
			{
				new(StringTable.GetString423(), StringTable.GetString424()), new(StringTable.GetString425(), StringTable.GetString426()),
				new(StringTable.GetString427(), StringTable.GetString428()), new(StringTable.GetString429(), StringTable.GetString430())
			};
			stepTitle.Text = titles[step].Item1;
			stepSubtitle.Text = titles[step].Item2;

			// Back shows only on steps 1 and 2, and Exit is hidden on the summary step. This
			// leaves Next as the only way to finish.
			btnBack.Visible = step > 0 && step < 3;
			btnExit.Visible = step < 3;
			btnNext.Text = step == 3 ? StringTable.GetString340() : step == 2 ? StringTable.GetString431() : StringTable.GetString407();
			// On the scan step Next stays disabled while a scan still runs, as BtnScan_Click set it.
			btnNext.Enabled = step != 2 || _scanCts == null;
		}

		private void Back_Click(object? sender, EventArgs e) => ShowStep(current - 1);

		private async void Next_Click(object? sender, EventArgs e)
		{
			try
			{
				if (current == 0)
				{
					// Skipping closes at once with OK. Nothing is validated or saved.
					if (rbSkip.Checked) { SetupSkipped = true; DialogResult = DialogResult.OK; Close(); return; }
					ShowStep(1); return;
				}
				if (current == 1)
				{
					// The scan step stays locked until BtnValidateKey_Click has accepted a key.
					if (!_keyAccepted)
					{
						MessageBox.Show(StringTable.GetString499(), StringTable.GetString500(), MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}
					ShowStep(2);
				}
				else if (current == 2)
				{
					// ApplyDiscoveredAsync calls ShowStep(3) itself. If the user declines the
					// empty-list confirmation, it returns and the wizard stays on the scan step.
					await ApplyDiscoveredAsync();
				}
				else if (current == 3) { SetupCompleted = true; DialogResult = DialogResult.OK; Close(); }
			}
			catch (Exception ex)
			{
				MessageBox.Show(StringTable.GetString246() + ex.Message, StringTable.GetString501(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				// SetButtonsEnabled(true) re-enables the footer buttons that ApplyDiscoveredAsync
				// disabled before it failed. Without it the user could not go back, retry or exit.
				SetButtonsEnabled(true);
			}
		}

		// ---- Step 2: Key entry ----

		private async void BtnValidateKey_Click(object? sender, EventArgs e)
		{
			// Every whitespace character is removed, not just the ends. For example, "AB CD\r\nEF"
			// becomes "ABCDEF".
			string key = new string((txtKey.Text ?? StringTable.GetString14()).Where(c => !char.IsWhiteSpace(c)).ToArray());
			if(string.IsNullOrEmpty(key))
			{
				lblKeyStatus.Text = StringTable.GetString493();
				lblKeyStatus.ForeColor = Color.Firebrick;
				return;
			}
			btnValidateKey.Enabled = false;
			lblKeyStatus.ForeColor = Color.DimGray;
			// The interim status text depends only on whether the key matches the invite pattern.
			lblKeyStatus.Text = InviteCodeRegex.IsMatch(key) ? StringTable.GetString495() : StringTable.GetString494();

			(bool ok, string apiKey, string customer, string message) result;
			if (ApiKeyRegex.IsMatch(key))
			{
				// Keys matching ApiKeyRegex go only to the hosted auth endpoint.
				result = await TryHostedAuthAsync(key);
			}
			else if (InviteCodeRegex.IsMatch(key))
			{
				// Keys matching InviteCodeRegex are tried as an invite first and fall back to hosted
				// auth. If both fail, the invite attempt's message is the one shown.
				result = await TryRedeemInviteAsync(key);
				// If both attempts fail here, the invite attempt's message is kept rather than the
				// hosted one.
				if (!result.ok)
				{
					// fallback to hosted
					var fallback = await TryHostedAuthAsync(key);
					// result is replaced only by a successful fallback.
					if (fallback.ok) result = fallback;
				}
			}
			else
			{
				// A key matching neither pattern tries hosted auth first, then invite redemption.
				result = await TryHostedAuthAsync(key);
				if (!result.ok)
				{
					var fallback = await TryRedeemInviteAsync(key);
					// When both attempts fail, both servers' messages are dropped for one fixed
					// string-table message.
					result = fallback.ok ? fallback : (false, StringTable.GetString14(), StringTable.GetString14(), StringTable.GetString496());
				}
			}

			btnValidateKey.Enabled = true;
			// Only a successful probe stores the key and customer. A later failed attempt clears
			// _keyAccepted but leaves the previous _apiKey in place.
			if (result.ok) { _keyAccepted = true; _apiKey = result.apiKey; _customerName = result.customer; lblKeyStatus.ForeColor = Color.SeaGreen; lblKeyStatus.Text = StringTable.GetString497() + result.message; }
			else { _keyAccepted = false; lblKeyStatus.ForeColor = Color.Firebrick; lblKeyStatus.Text = StringTable.GetString498() + result.message; }
		}

		private async Task<(bool ok, string apiKey, string customer, string message)> TryHostedAuthAsync(string key)
		{
			// The current proxy box values are used: host and user trimmed, password as typed. On
			// success, the key itself is returned as the API key.
			var (ok, customer, message) = await AgentApiClient.ConnectAsync(_cfg.ServerUrl, key, txtProxy.Text.Trim(), txtUser.Text.Trim(), txtPass.Text);
			return (ok, ok ? key : StringTable.GetString14(), customer, message);
		}

		private async Task<(bool ok, string apiKey, string customer, string message)> TryRedeemInviteAsync(string key)
		{
			// A redeemed invite yields a new API key from the server, and that key, not the invite
			// code, is returned.
			var (ok, apiKey, message) = await AgentApiClient.RedeemInviteAsync(_cfg.ServerUrl, key, txtProxy.Text.Trim(), txtUser.Text.Trim(), txtPass.Text);
			if (!ok) return (false, StringTable.GetString14(), StringTable.GetString14(), message);
			// The customer name is the text between the first two single quotes of the server
			// message. For example, "joined 'X' ok" gives "X".
			var customerName = message.Contains('\'') ? message.Split('\'')[1] : StringTable.GetString14();
			if (string.IsNullOrEmpty(customerName))
			{
				// If no name was found, a hosted connect with the new key supplies the tenant
				// name. Its success flag is ignored.
				var (_, tenant, _) = await AgentApiClient.ConnectAsync(_cfg.ServerUrl, apiKey, txtProxy.Text.Trim(), txtUser.Text.Trim(), txtPass.Text);
				customerName = tenant;
			}
			return (true, apiKey, customerName, StringTable.GetString517() + customerName + StringTable.GetString518());
		}

		// ---- Step 3: Network Scan ----

		private async void BtnScan_Click(object? sender, EventArgs e)
		{
			// Each scan starts from an empty list and _discovered. Next stays disabled until the
			// finally block, so the user cannot apply partial results.
			lv.Items.Clear();
			_discovered.Clear();
			btnScan.Enabled = false;
			btnStop.Enabled = true;
			btnNext.Enabled = false;
			prog.Value = 0;

			_scanCts = new CancellationTokenSource();
			// The Progress object is created on the UI thread, so this callback runs there and can
			// touch controls. Maximum is at least 1 and Value is capped at the total, so a report
			// of (5, 0, …) gives Maximum 1 and Value 0 instead of throwing.
			var progress = new Progress<(int, int, string)>(p =>
			{
				prog.Maximum = Math.Max(1, p.Item2);
				prog.Value = Math.Min(p.Item1, p.Item2);
				lblScanStatus.Text = $"{StringTable.GetString330()}{p.Item3}{StringTable.GetString331()}{p.Item1}{StringTable.GetString332()}{p.Item2}{StringTable.GetString333()}";
			});

			try
			{
				var found = await DevicePoller.ScanRangeAsync(
					txtStart.Text.Trim(), txtEnd.Text.Trim(), progress, _scanCts.Token, true);

				foreach (var device in found)
				{
					// Every found device starts managed and checked. ApplyDiscoveredAsync later
					// turns the checkbox state into the final Managed value.
					device.Managed = true; // default: manage discovered devices
					_discovered.Add(device);
					var item = new ListViewItem(StringTable.GetString14())
					{
						Checked = true,
						Tag = device
					};
					item.SubItems.Add(device.IpAddress);
					item.SubItems.Add(device.Model ?? StringTable.GetString146());
					item.SubItems.Add(device.SerialNumber ?? StringTable.GetString399());
					item.SubItems.Add(device.Location ?? StringTable.GetString399());
					lv.Items.Add(item);
				}

				lblScanStatus.Text = $"{StringTable.GetString454()}{found.Count}{StringTable.GetString455()}";
			}
			catch (OperationCanceledException) { lblScanStatus.Text = StringTable.GetString502(); }
			catch (Exception ex) { lblScanStatus.Text = StringTable.GetString246() + ex.Message; }
			finally
			{
				// These steps run whether the scan finished, was cancelled or threw. Nulling
				// _scanCts lets ShowStep enable Next again.
				btnScan.Enabled = true;
				btnStop.Enabled = false;
				btnNext.Enabled = true;
				_scanCts?.Dispose();
				_scanCts = null;
			}
		}

		private void Lv_DoubleClick(object? sender, EventArgs e)
		{
			// The edit goes to the Device in the row's Tag, the same object held in _discovered,
			// so the new location is saved by ApplyDiscoveredAsync.
			if (lv.SelectedItems.Count == 0) return;
			var item = lv.SelectedItems[0];
			if (item.Tag is not Device d) return;
			using var dlg = new LocationInputForm(d.Model ?? d.IpAddress, d.Location);
			if (dlg.ShowDialog(this) == DialogResult.OK) { d.Location = dlg.EnteredLocation; item.SubItems[4].Text = d.Location ?? StringTable.GetString399(); }
		}

		// ---- Step 4: Save ----

		private async Task ApplyDiscoveredAsync()
		{
			// An empty scan result needs a Yes before anything is saved. Any other answer returns
			// with nothing changed.
			if (_discovered.Count == 0 && MessageBox.Show(StringTable.GetString503(), StringTable.GetString504(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			// Update managed status from checkbox state
			foreach (ListViewItem item in lv.Items)
				if (item.Tag is Device d) d.SetManagedByUser(item.Checked);

			// The footer is locked during save, polling and sync. It is re-enabled at the end of
			// this method, or by Next_Click's catch if an exception escapes.
			SetButtonsEnabled(false);
			lblScanStatus.Text = StringTable.GetString505();

			// The config is saved before polling and sync, so the key, proxy settings and device
			// list persist even if the later steps fail.
			_cfg.ApiKey = _apiKey;
			_cfg.CustomerName = _customerName;
			_cfg.ProxyServer = txtProxy.Text.Trim();
			_cfg.ProxyUser = txtUser.Text.Trim();
			if (!string.IsNullOrEmpty(txtPass.Text)) _cfg.ProxyPass = txtPass.Text;
			// One range string is stored: start and end joined by a string-table separator.
			_cfg.DiscoveryRanges = new List<string> { txtStart.Text.Trim() + StringTable.GetString399() + txtEnd.Text.Trim() };
			// The list is copied, but the Device objects are shared with _discovered and the list
			// rows.
			_cfg.Devices = new(_discovered);
			SettingsStore.SaveAppConfigProtected(_cfg);

			// Managed was just set from the checkboxes, so checked rows are synced as selected and
			// unchecked rows are sent as skipped.
			var selectedDevices = _cfg.Devices
				.Where(d => d.Managed)
				.ToList();
			var skippedDevices = _cfg.Devices
				.Where(d => !d.Managed)
				.ToList();
			string apiKey = SettingsStore.UnprotectSecret(_cfg.ApiKey);

			string syncStatus;
			try
			{
				lblScanStatus.Text = $"{StringTable.GetString506()}{selectedDevices.Count}{StringTable.GetString507()}";

				using (var api = new AgentApiClient(_cfg.ServerUrl, apiKey, _cfg.ProxyServer, _cfg.ProxyUser, _cfg.ProxyPass))
				{
					Dictionary<string, List<DevicePoller.OidMapping>> oidMappings = null;
					// A failed mapping fetch leaves oidMappings null, which sends every device
					// down the PollDevice path.
					try { oidMappings = await api.FetchOidMappingsAsync(selectedDevices); }
					catch { }

					// Up to ten devices are polled at once on pool threads, keeping the UI
					// responsive. Mappings are looked up by model, falling back to IP address.
					// Only devices with a non-empty mapping list go through PollOids; the lock is
					// needed because Dictionary is not thread-safe.
					await Task.Run(() => Parallel.ForEach(selectedDevices, new ParallelOptions { MaxDegreeOfParallelism = 10 }, device =>
					{
						string key = device.Model ?? device.IpAddress;
						List<DevicePoller.OidMapping> mappings = null;
						oidMappings?.TryGetValue(key, out mappings);
						if (mappings != null && mappings.Count > 0)
						{
							var values = DevicePoller.PollOids(device, mappings);
							lock (_oidResults)
							{
								_oidResults[device.IpAddress] = values;
							}
						}
						else
						{
							DevicePoller.PollDevice(device);
						}
					}));

					lblScanStatus.Text = StringTable.GetString478();
					// An empty skipped list is passed as null rather than as an empty list.
					var result = await api.SyncDevicesAsync(selectedDevices, _cfg.DiscoveryRanges, skippedDevices.Count > 0 ? skippedDevices : null, null, _oidResults, _cfg.Devices);
					syncStatus = result.GetSuccess() ? StringTable.GetString509() + result.GetMessage() : StringTable.GetString508() + result.GetMessage();
				}
				// This second save runs only when polling and sync threw no exception.
				SettingsStore.SaveAppConfig(_cfg);
			}
			catch (Exception ex) { syncStatus = StringTable.GetString508() + ex.Message + StringTable.GetString510(); }

			// A sync failure arrives here as text in syncStatus, so the summary step still
			// appears. Only exceptions thrown before the try, such as from the first save, reach
			// Next_Click's handler.
			lblResult.Text = $"{StringTable.GetString511()}{StringTable.GetString512()}{_customerName}{StringTable.GetString8()}{StringTable.GetString513()}{selectedDevices.Count}{StringTable.GetString514()}"
				+ (skippedDevices.Count > 0 ? $"{StringTable.GetString225()}{skippedDevices.Count}{StringTable.GetString515()}" : StringTable.GetString14())
				+ StringTable.GetString9() + syncStatus + StringTable.GetString516();

			SetButtonsEnabled(true);
			ShowStep(3);
		}

		/// <summary>
		/// Enables or disables the footer buttons.
		/// </summary>
		private void SetButtonsEnabled(bool enabled)
		{
			// The Enabled flags are set together, so one call locks or unlocks all navigation.
			btnNext.Enabled = enabled;
			btnBack.Enabled = enabled;
			btnExit.Enabled = enabled;
		}
	}
}
