/*
 * Builds a fixed-size settings dialog whose controls are stacked on a scrolling panel by a running
 * y offset, with a layout that depends on whether the given AppConfig already holds an API key.
 * Before registration, the user enters either a customer name and password or an invite code.
 * OnRegisterClick sends these, with the proxy fields, to AgentApiClient, then stores the returned
 * key and the edited settings through SettingsStore and closes the dialog. After registration the
 * name and key fields are read-only and OnSaveClick writes only the URL, proxy and discovery
 * fields. Other sections set a local client password hash and export or import settings as JSON,
 * and every handler writes into the caller's AppConfig instance.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using DalmeBex.Agent.Models;
using System.Text.Json;
using App.Strings;

namespace Agent.Client
{
    public class SetupForm : DpiAwareForm
    {
        /// <summary>
        /// The caller's instance: Save, Register and Import assign its properties directly, so the
        /// caller sees the new values after the dialog closes.
        /// </summary>
        private readonly AppConfig _config;
        
        // Controls of the first step (registration)
        private TextBox txtApiKey;
        /// <summary>
        /// Created in both layouts, but editable only before registration.
        /// </summary>
        private TextBox txtCustomerName;
        /// <summary>
        /// Masked entry for the customer-code mode; it and txtPassPlain exist only before
        /// registration and stay null afterwards, which OnRegisterClick guards against.
        /// </summary>
        private TextBox txtPass;
        /// <summary>
        /// Unmasked entry for invite mode, placed exactly over txtPass so that only one of the two
        /// is visible at a time.
        /// </summary>
        private TextBox txtPassPlain;
        
        // Controls of particular settings (used both in registration and after it)
        private TextBox txtProxyServer;
        private TextBox txtProxyUser;
        private TextBox txtProxyPass;
        private TextBox txtDiscovery;
        private Label lblRegStatus;
        private Button btnRegister;
        /// <summary>
        /// Decides the layout once in InitializeUI; setting it true after registration does not
        /// rebuild the controls.
        /// </summary>
        private bool _isRegistered = false;
        private Panel pnlScroll;
        /// <summary>
        /// True selects customer name plus password, false selects invite code; it starts true to
        /// match rbCustomerCode being checked initially.
        /// </summary>
        private bool _useCustomerCode = true;

        /// <summary>
        /// Set only by a successful registration, so the caller can tell it apart from Save or
        /// Import, which also close with DialogResult.OK.
        /// </summary>
        public bool RegistrationCompleted { get; private set; }

        public SetupForm(AppConfig config)
        {
            _config = config;
            // A null, empty or whitespace-only key counts as not registered; this must be set
            // before InitializeUI, which reads it.
            _isRegistered = !string.IsNullOrWhiteSpace(config.ApiKey);
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = StringTable.GetString383();
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            this.pnlScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            // Each row adds its height to y, and the final y sets the client height; for example,
            // the URL row moves y from 15 to 47.
            int y = 15;
            int labelX = 15;
            // An offset from labelX, so input fields start at x = 145 and end at 485 with fieldW.
            int fieldX = 130;
            int fieldW = 340;

            this.AddLabel(StringTable.GetString434(), labelX, y);
            
            Label lblUrlInfo = new Label 
            { 
                Text = StringTable.GetString435(), 
                Location = new Point(labelX + fieldX, y + 3), 
                AutoSize = true, 
                ForeColor = Color.Gray 
            };
            pnlScroll.Controls.Add(lblUrlInfo);
            y += 32;

            if (!_isRegistered)
            {
                this.AddLabel(StringTable.GetString436(), labelX, y);
                txtCustomerName = this.AddTextBox(labelX + fieldX, y, fieldW, _config.CustomerName);
                y += 32;

                Label lblCustomer = new Label 
                { 
                    Text = StringTable.GetString437(), 
                    Location = new Point(labelX, y + 3), 
                    AutoSize = true 
                };
                pnlScroll.Controls.Add(lblCustomer);

                RadioButton rbCustomerCode = new RadioButton
                {
                    Text = StringTable.GetString438(),
                    Location = new Point(labelX + fieldX, y),
                    AutoSize = true,
                    Checked = true
                };
                pnlScroll.Controls.Add(rbCustomerCode);

                RadioButton rbInviteCode = new RadioButton
                {
                    Text = StringTable.GetString439(),
                    Location = new Point(labelX + fieldX + 170, y),
                    AutoSize = true
                };
                pnlScroll.Controls.Add(rbInviteCode);
                y += 28;

                this.AddLabel(StringTable.GetString376(), labelX, y);
                txtPass = this.AddTextBox(labelX + fieldX, y, fieldW, StringTable.GetString14());
                txtPass.UseSystemPasswordChar = true;
                y += 32;

                // y has already moved past the password row, so y - 32 puts this box on the same
                // row as txtPass.
                txtPassPlain = this.AddTextBox(labelX + fieldX, y - 32, fieldW, StringTable.GetString14());
                txtPassPlain.Font = CreateScaledFont(StringTable.GetString415(), 9f, FontStyle.Regular);
                txtPassPlain.Visible = false;

                // Both radio buttons raise CheckedChanged when the selection flips, and both
                // handlers produce the same state, so the order they run in does not matter.
                rbCustomerCode.CheckedChanged += (s, e) => {
                    _useCustomerCode = rbCustomerCode.Checked;
                    txtPass.Visible = rbCustomerCode.Checked;
                    txtPassPlain.Visible = !rbCustomerCode.Checked;
                };
                rbInviteCode.CheckedChanged += (s, e) => {
                    _useCustomerCode = !rbInviteCode.Checked;
                    txtPass.Visible = !rbInviteCode.Checked;
                    txtPassPlain.Visible = rbInviteCode.Checked;
                };
            }
            else
            {
                this.AddLabel(StringTable.GetString436(), labelX, y);
                txtCustomerName = this.AddTextBox(labelX + fieldX, y, fieldW, _config.CustomerName);
                txtCustomerName.ReadOnly = true;
                txtCustomerName.BackColor = SystemColors.Control;
                y += 32;
            }

            this.AddLabel(StringTable.GetString440(), labelX, y);
            // Unprotected even when not registered; the result is only displayed when
            // _isRegistered is true.
            string apiKeyText = SettingsStore.UnprotectSecret(_config.ApiKey);
            txtApiKey = this.AddTextBox(labelX + fieldX, y, fieldW, _isRegistered ? apiKeyText : StringTable.GetString14());
            txtApiKey.ReadOnly = true;
            txtApiKey.BackColor = SystemColors.Control;
            y += 32;

            this.AddLabel(StringTable.GetString441(), labelX, y);
            // Built directly instead of through AddTextBox because it is multiline with a fixed
            // 50-pixel height, which is why y then grows by 55 rather than 32.
            txtDiscovery = new TextBox { Location = new Point(labelX + fieldX, y), Width = fieldW, Height = 50 };
            txtDiscovery.Multiline = true;
            txtDiscovery.ScrollBars = ScrollBars.Vertical;
            txtDiscovery.Font = CreateScaledFont(StringTable.GetString415(), 9f, FontStyle.Regular);
            // One range per line; Save and Register parse it back by splitting on line breaks and
            // commas.
            txtDiscovery.Text = string.Join(Environment.NewLine, _config.DiscoveryRanges);
            pnlScroll.Controls.Add(txtDiscovery);
            y += 55;

            this.AddLabel(StringTable.GetString418(), labelX, y);
            txtProxyServer = this.AddTextBox(labelX + fieldX, y, fieldW, _config.ProxyServer ?? StringTable.GetString14());
            Label lblProxyInfo = new Label 
            { 
                Text = StringTable.GetString442(), 
                Location = new Point(labelX + fieldX, y + 24), 
                AutoSize = true, 
                ForeColor = Color.Gray, 
                Font = CreateScaledFont(this.Font.FontFamily.Name, 7.5f, FontStyle.Regular) 
            };
            pnlScroll.Controls.Add(lblProxyInfo);
            // The extra space over a normal row leaves room for the gray hint label drawn at y +
            // 24.
            y += 42;

            this.AddLabel(StringTable.GetString443(), labelX, y);
            txtProxyUser = this.AddTextBox(labelX + fieldX, y, 160, _config.ProxyUser ?? StringTable.GetString14());
            y += 30;

            this.AddLabel(StringTable.GetString444(), labelX, y);
            // A stored proxy password that starts with the StringTable.GetString15() prefix is not
            // shown, and the box starts with StringTable.GetString14() instead; other values, or
            // GetString14() for null, are shown as stored.
            txtProxyPass = this.AddTextBox(labelX + fieldX, y, 160, 
                (string.IsNullOrEmpty(_config.ProxyPass) || !_config.ProxyPass.StartsWith(StringTable.GetString15())) ? (_config.ProxyPass ?? StringTable.GetString14()) : StringTable.GetString14());
            txtProxyPass.UseSystemPasswordChar = true;
            y += 35;

            // Active only before registration; once registered the button just shows the
            // GetString446() caption.
            btnRegister = new Button
            {
                Text = _isRegistered ? StringTable.GetString446() : StringTable.GetString445(),
                Location = new Point(labelX + fieldX, y),
                Width = 140,
                Height = 32,
                Enabled = !_isRegistered
            };
            btnRegister.Click += this.OnRegisterClick;
            pnlScroll.Controls.Add(btnRegister);

            lblRegStatus = new Label 
            { 
                Location = new Point(labelX + fieldX + 150, y + 7), 
                Width = 250, 
                Text = _isRegistered ? StringTable.GetString447() : StringTable.GetString14(), 
                ForeColor = _isRegistered ? Color.Green : Color.Gray,
                AutoSize = true
            };
            pnlScroll.Controls.Add(lblRegStatus);
            y += 50;

            Label lblPasswordSeparator = new Label { Text = StringTable.GetString14(), BorderStyle = BorderStyle.Fixed3D, Location = new Point(labelX, y), Size = new Size(470, 2) };
            pnlScroll.Controls.Add(lblPasswordSeparator);
            y += 10;

            this.AddLabel(StringTable.GetString448(), labelX, y);
            TextBox txtNewPass = this.AddTextBox(labelX + fieldX, y, fieldW - 140, StringTable.GetString14());
            txtNewPass.UseSystemPasswordChar = true;
            Button btnSetPass = new Button
            {
                Text = StringTable.GetString449(),
                Location = new Point(labelX + fieldX + fieldW - 130, y - 2),
                Width = 70,
                Height = 26
            };
            Label lblPassStatus = new Label { Location = new Point(labelX + fieldX + fieldW - 50, y + 3), AutoSize = true, Text = StringTable.GetString14() };
            pnlScroll.Controls.Add(lblPassStatus);
            // Works in both layouts: it loads the current client settings, replaces only the
            // password hash and saves, so other client settings are kept.
            btnSetPass.Click += (s, e) =>
            {
                // Text shorter than four characters, for example "abc", is rejected and nothing is
                // saved.
                if (txtNewPass.Text.Length < 4)
                {
                    lblPassStatus.Text = StringTable.GetString519();
                    lblPassStatus.ForeColor = Color.Red;
                    return;
                }

                var clientSettings = SettingsStore.LoadClientSettings();
                clientSettings.ClientPassHash = ClientSettings.HashPassword(txtNewPass.Text);
                SettingsStore.SaveClientSettings(clientSettings);
                
                // The box is cleared after saving, so the password does not stay in the form.
                txtNewPass.Text = StringTable.GetString14();
                lblPassStatus.Text = StringTable.GetString520();
                lblPassStatus.ForeColor = Color.Green;
            };
            pnlScroll.Controls.Add(btnSetPass);
            y += 40;

            Label lblBackupSeparator = new Label { Text = StringTable.GetString14(), BorderStyle = BorderStyle.Fixed3D, Location = new Point(labelX, y), Size = new Size(470, 2) };
            pnlScroll.Controls.Add(lblBackupSeparator);
            y += 10;

            this.AddLabel(StringTable.GetString450(), labelX, y);
            Button btnExportConfig = new Button
            {
                Text = StringTable.GetString451(),
                Location = new Point(labelX + fieldX, y - 2),
                Width = 100,
                Height = 26
            };
            btnExportConfig.Click += (s, e) =>
            {
                // The suggested file name includes CustomerName with every GetString31() replaced
                // by GetString524(), so CustomerName must be non-null when export runs.
                using var dialog = new SaveFileDialog
                {
                    Title = StringTable.GetString521(),
                    Filter = StringTable.GetString522(),
                    FileName = StringTable.GetString523() + _config.CustomerName.Replace(StringTable.GetString31(), StringTable.GetString524()) + StringTable.GetString525()
                };

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // The config and client settings use the same keys (GetString529 and
                        // GetString530) that import looks up, so an exported file can be imported
                        // again.
                        var exportData = new Dictionary<string, object>
                        {
                            [StringTable.GetString526()] = StringTable.GetString527(),
                            [StringTable.GetString528()] = DateTime.Now.ToString(StringTable.GetString4()),
                            [StringTable.GetString529()] = _config,
                            [StringTable.GetString530()] = SettingsStore.LoadClientSettings()
                        };

                        var options = new JsonSerializerOptions { WriteIndented = true };
                        string json = JsonSerializer.Serialize(exportData, options);
                        // WriteAllText replaces any existing file at the chosen path.
                        System.IO.File.WriteAllText(dialog.FileName, json);

                        MessageBox.Show(StringTable.GetString531() + dialog.FileName, StringTable.GetString532(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while serializing or writing is reported with the exception
                        // message, and the dialog stays open.
                        MessageBox.Show(StringTable.GetString246() + ex.Message, StringTable.GetString533(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            pnlScroll.Controls.Add(btnExportConfig);

            Button btnImportConfig = new Button
            {
                Text = StringTable.GetString452(),
                Location = new Point(labelX + fieldX + 110, y - 2),
                Width = 100,
                Height = 26
            };
            btnImportConfig.Click += (s, e) =>
            {
                using var dialog = new OpenFileDialog
                {
                    Title = StringTable.GetString534(),
                    Filter = StringTable.GetString522()
                };

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string json = System.IO.File.ReadAllText(dialog.FileName);
                        // Disposed at the end of the handler; malformed JSON throws and goes to
                        // the catch below.
                        using var document = JsonDocument.Parse(json);
                        var root = document.RootElement;

                        // Each section is optional: a missing one is skipped, and a file with
                        // neither still reports success and closes the dialog.
                        if (root.TryGetProperty(StringTable.GetString529(), out var configElement))
                        {
                            var importedConfig = JsonSerializer.Deserialize<AppConfig>(configElement.GetRawText());
                            if (importedConfig != null)
                            {
                                // Only these fields are copied from the file; the proxy settings
                                // in _config are left unchanged. This path saves through
                                // SaveAppConfig rather than the Protected variant that Save and
                                // Register use.
                                _config.ServerUrl = importedConfig.ServerUrl;
                                _config.ApiKey = importedConfig.ApiKey;
                                _config.CustomerName = importedConfig.CustomerName;
                                _config.SnmpCommunity = importedConfig.SnmpCommunity;
                                _config.PollingIntervalMinutes = importedConfig.PollingIntervalMinutes;
                                _config.DiscoveryRanges = importedConfig.DiscoveryRanges;
                                _config.Devices = importedConfig.Devices;
                                SettingsStore.SaveAppConfig(_config);
                            }
                        }

                        if (root.TryGetProperty(StringTable.GetString530(), out var clientElement))
                        {
                            var importedClient = JsonSerializer.Deserialize<ClientSettings>(clientElement.GetRawText());
                            if (importedClient != null)
                            {
                                // The imported client settings replace the stored ones as a whole,
                                // including the password hash.
                                SettingsStore.SaveClientSettings(importedClient);
                            }
                        }

                        MessageBox.Show(StringTable.GetString535(), StringTable.GetString536(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Closes with OK without refreshing the form's controls, because the
                        // dialog does not stay open to show them.
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(StringTable.GetString246() + ex.Message, StringTable.GetString537(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };
            pnlScroll.Controls.Add(btnImportConfig);

            y += 35;

            // Adding the Fill panel before the Bottom-docked button bar lets the bar claim the
            // bottom strip first, so the scroll panel fills only the space that remains.
            this.Controls.Add(pnlScroll);

            var pnlButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 8, 15, 10)
            };

            // Cancel closes through its DialogResult without any handler, so nothing from the
            // edited fields is written.
            var btnCancel = new Button { Text = StringTable.GetString324(), AutoSize = true, MinimumSize = new Size(90, 32), DialogResult = DialogResult.Cancel };
            var btnSave = new Button { Text = StringTable.GetString453(), AutoSize = true, MinimumSize = new Size(100, 32) };
            
            btnSave.Click += this.OnSaveClick;

            pnlButtons.Controls.Add(btnCancel);
            pnlButtons.Controls.Add(btnSave);
            this.CancelButton = btnCancel;

            this.Controls.Add(pnlButtons);
            // The final y plus 58 pixels leaves room for the button bar, and a width of 510 fits
            // fields that end at x = 485.
            this.ClientSize = new Size(510, y + 58);
        }

        private Label AddLabel(string text, int x, int y)
        {
            // The offset of 3 aligns the label text with the text box that starts at the same y.
            Label label = new Label { Text = text, Location = new Point(x, y + 3), AutoSize = true };
            pnlScroll.Controls.Add(label);
            return label;
        }

        private TextBox AddTextBox(int x, int y, int width, string text)
        {
            TextBox textBox = new TextBox { Location = new Point(x, y), Width = width, Text = text };
            pnlScroll.Controls.Add(textBox);
            return textBox;
        }

        private async void OnRegisterClick(object sender, EventArgs e)
        {
            // Falls back to StringTable.GetString14() when the name box or its text is missing.
            string customer = txtCustomerName?.Text?.Trim() ?? StringTable.GetString14();
            // A customer name is required only in customer-code mode; in invite mode it may be
            // blank.
            if (_useCustomerCode && string.IsNullOrWhiteSpace(customer))
            {
                lblRegStatus.Text = StringTable.GetString538();
                lblRegStatus.ForeColor = Color.Red;
                return;
            }

            if (_useCustomerCode)
            {
                if (txtPass == null || string.IsNullOrWhiteSpace(txtPass.Text))
                {
                    lblRegStatus.Text = StringTable.GetString539();
                    lblRegStatus.ForeColor = Color.Red;
                    return;
                }
            }
            else
            {
                if (txtPassPlain == null || string.IsNullOrWhiteSpace(txtPassPlain.Text))
                {
                    lblRegStatus.Text = StringTable.GetString540();
                    lblRegStatus.ForeColor = Color.Red;
                    return;
                }
            }

            // Disabled while the request is awaited so a second click cannot start another
            // registration; it is enabled again only on failure.
            btnRegister.Enabled = false;
            lblRegStatus.Text = StringTable.GetString541();
            lblRegStatus.ForeColor = Color.Gray;

            // Both calls use the same server URL that the form shows; the proxy password is passed
            // untrimmed, while the other fields are trimmed.
            var (success, apiKey, message) = _useCustomerCode
                ? await AgentApiClient.RegisterAgentAsync(StringTable.GetString435(), txtPass.Text.Trim(), customer, txtProxyServer.Text.Trim(), txtProxyUser.Text.Trim(), txtProxyPass.Text)
                : await AgentApiClient.RedeemInviteAsync(StringTable.GetString435(), txtPassPlain.Text.Trim(), txtProxyServer.Text.Trim(), txtProxyUser.Text.Trim(), txtProxyPass.Text);

            if (success)
            {
                txtApiKey.Text = apiKey;
                _config.ApiKey = apiKey;
                // When the server's message contains the StringTable.GetString542() separator, only
                // the second segment is kept. For "A<sep>B<sep>C" that is "B". Otherwise the name
                // typed in the form is used.
                _config.CustomerName = message.Contains(StringTable.GetString542()) ? message.Split(StringTable.GetString542())[1] : txtCustomerName.Text.Trim();
                // The name box is refreshed with the resolved name when it is not blank.
                if (txtCustomerName != null && !string.IsNullOrWhiteSpace(_config.CustomerName))
                {
                    txtCustomerName.Text = _config.CustomerName;
                }
                
                _config.ServerUrl = StringTable.GetString435();
                _config.ProxyServer = txtProxyServer.Text.Trim();
                _config.ProxyUser = txtProxyUser.Text.Trim();
                // The old value is kept only when the box is empty and the stored value starts
                // with the GetString15() prefix, which matches the pre-fill rule. An empty box
                // over a plain stored value clears it, and any typed text replaces it.
                _config.ProxyPass = (!string.IsNullOrEmpty(txtProxyPass.Text) || !(_config.ProxyPass?.StartsWith(StringTable.GetString15()) ?? false)) ? txtProxyPass.Text : _config.ProxyPass;
                // Splits on CR, LF and commas and drops blank pieces; for example, "a, b\r\n\r\nc"
                // gives ["a", "b", "c"].
                _config.DiscoveryRanges = txtDiscovery.Text.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

                SettingsStore.SaveAppConfigProtected(_config);

                lblRegStatus.Text = StringTable.GetString543();
                lblRegStatus.ForeColor = Color.Green;

                _isRegistered = true;
                this.RegistrationCompleted = true;
                // Keeps the success message visible for one second before closing; because the
                // method is async, the UI stays responsive during the wait.
                await System.Threading.Tasks.Task.Delay(1000);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                // The server's message is shown as the error, and the button is enabled again so
                // the user can retry.
                lblRegStatus.Text = message;
                lblRegStatus.ForeColor = Color.Red;
                btnRegister.Enabled = true;
            }
        }

        /// <summary>
        /// Performs no registration check, so it works in both layouts; it writes the same fields
        /// as a successful registration except the API key and customer name.
        /// </summary>
        private void OnSaveClick(object sender, EventArgs e)
        {
            _config.ServerUrl = StringTable.GetString435();
            _config.ProxyServer = txtProxyServer.Text.Trim();
            _config.ProxyUser = txtProxyUser.Text.Trim();
            // Same proxy password rule as registration: an empty box keeps an old value that
            // starts with the GetString15() prefix.
            _config.ProxyPass = (!string.IsNullOrEmpty(txtProxyPass.Text) || !(_config.ProxyPass?.StartsWith(StringTable.GetString15()) ?? false)) ? txtProxyPass.Text : _config.ProxyPass;
            _config.DiscoveryRanges = txtDiscovery.Text.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            // Saves through the same protected path as registration, then closes with OK even when
            // no field changed.
            SettingsStore.SaveAppConfigProtected(_config);

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
