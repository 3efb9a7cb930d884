/*
 * Shows a fixed-size login dialog and checks the typed user name and password against client
 * settings loaded from SettingsStore. The constructor builds every control once. Pressing OK or
 * Enter runs OnOkClick, which closes the dialog with DialogResult.OK on a match. On a mismatch it
 * shows an error text and leaves the dialog open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using DalmeBex.Agent.Models;

namespace Agent.Client
{
    /// <summary>
    /// Login window: the user enters a user name and password.
    /// </summary>
    public class LoginForm : DpiAwareForm
    {
        /// <summary>
        /// Kept as fields so OnOkClick can read the input and move focus after a failed attempt.
        /// </summary>
        private TextBox userTextBox, passwordTextBox;
        private Label errorLabel;

        public LoginForm()
        {
            BuildLayout();
        }

        private void BuildLayout()
        {
            Text = StringTable.GetString371();
            // Fixed size and border, with no maximize or minimize, so the absolute control
            // positions below stay aligned.
            Size = new Size(350, 240);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // A missing resource yields a null stream and is skipped, and any load error is
            // swallowed, so the form keeps its default icon.
            try
            {
                using var stream = typeof(LoginForm).Assembly
                    .GetManifestResourceStream(StringTable.GetString336());
                if (stream != null) Icon = new Icon(stream);
            }
            catch { }

            // The header is docked at the top and is 55 pixels tall, so the input rows start at y
            // 65 to sit below it.
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.FromArgb(59, 130, 246)
            };
            var headerLabel = new Label
            {
                Text = StringTable.GetString372(),
                Font = CreateScaledFont(StringTable.GetString373(), 16f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(10, 14),
                AutoSize = true
            };
            var subLabel = new Label
            {
                Text = StringTable.GetString374(),
                Font = CreateScaledFont(StringTable.GetString373(), 8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(147, 197, 253),
                BackColor = Color.Transparent,
                Location = new Point(10, 36),
                AutoSize = true
            };
            headerPanel.Controls.AddRange(new Control[] { headerLabel, subLabel });
            Controls.Add(headerPanel);

            var userLabel = new Label
            {
                Text = StringTable.GetString375(),
                Location = new Point(15, 68),
                AutoSize = true
            };
            userTextBox = new TextBox { Location = new Point(100, 65), Width = 220 };

            var passLabel = new Label
            {
                Text = StringTable.GetString376(),
                Location = new Point(15, 103),
                AutoSize = true
            };
            passwordTextBox = new TextBox { Location = new Point(100, 100), Width = 220, UseSystemPasswordChar = true };

            // Sits under the password box, and OnOkClick replaces its text when a login fails.
            errorLabel = new Label
            {
                Text = StringTable.GetString14(),
                ForeColor = Color.Red,
                Location = new Point(100, 130),
                AutoSize = true
            };

            var btnOk = new Button
            {
                Text = StringTable.GetString377(),
                Location = new Point(220, 158),
                Width = 100,
                Height = 30,
                BackColor = Color.FromArgb(59, 130, 246),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };

            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += OnOkClick;
            // Makes Enter in either text box run OnOkClick, the same as clicking the button.
            AcceptButton = btnOk;

            Controls.AddRange(new Control[]
            {
                userLabel, userTextBox, passLabel, passwordTextBox, errorLabel, btnOk
            });

            userTextBox.Focus();
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            // Settings are loaded again on every click, so the check uses whatever is currently
            // stored.
            ClientSettings settings = SettingsStore.LoadClientSettings();
            // Only the typed user name is trimmed; the comparison is otherwise exact and
            // case-sensitive, so " admin " matches "admin" but "Admin" does not.
            bool userOk = userTextBox.Text.Trim() == settings.ClientUser;
            // Because of &&, VerifyPassword runs only when the user name already matches; the
            // password text is passed untrimmed.
            bool passOk = userOk && settings.VerifyPassword(passwordTextBox.Text);

            if (userOk && passOk)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Keeps the user name and selects the password, so typing again replaces it.
            errorLabel.Text = StringTable.GetString378();
            passwordTextBox.SelectAll();
            passwordTextBox.Focus();
        }
    }
}
