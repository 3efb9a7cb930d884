/*
 * Builds a fixed-size About dialog that is neither resizable nor minimizable. It shows localized
 * labels, the agent version from AppConstants and the data folder from ServiceDiagnostics, and
 * closes from its one OK button.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace Agent.Client
{
    /// <summary>The program's name, version and data folder.</summary>
    public class AboutForm : DpiAwareForm
    {
        public AboutForm()
        {
            Text = StringTable.GetString385();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 190);

            var lblName = new Label
            {
                Text = StringTable.GetString337(),
                Font = CreateScaledFont(StringTable.GetString373(), 14f, FontStyle.Bold),
                Location = new Point(15, 15),
                AutoSize = true
            };
            var lblVersion = new Label { Text = StringTable.GetString547() + AppConstants.AgentVersion, Location = new Point(15, 55), AutoSize = true };
            // A fixed Size instead of AutoSize lets the info text wrap within 390 pixels over two
            // lines' height, inside the 420-pixel client width.
            var lblInfo = new Label { Text = StringTable.GetString549(), Location = new Point(15, 80), Size = new Size(390, 36) };
            var lblData = new Label { Text = StringTable.GetString548() + ServiceDiagnostics.GetDataDirectory(), Location = new Point(15, 120), AutoSize = true };
            var btnOk = MainForm.CreateButton(StringTable.GetString545(), (s, e) => Close());
            btnOk.Location = new Point(315, 148);
            btnOk.DialogResult = DialogResult.OK;

            Controls.AddRange(new Control[] { lblName, lblVersion, lblInfo, lblData, btnOk });
            AcceptButton = btnOk;
            // The one OK button is both the accept and the cancel button, so Enter and Esc both
            // press it and the dialog ends with DialogResult.OK.
            CancelButton = btnOk;
        }
    }
}
