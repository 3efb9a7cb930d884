/*
 * Builds a small fixed dialog whose text box is prefilled with the device's current location. OK
 * trims the text, stores it in EnteredLocation and closes with DialogResult.OK. Cancel leaves
 * EnteredLocation at null.
 */
using System.Drawing;
using System.Windows.Forms;
using App.Strings;

namespace Agent.Client
{
    /// <summary>
    /// Asks for the location of one device; EnteredLocation is null when the box is left empty.
    /// </summary>
    public class LocationInputForm : DpiAwareForm
    {
        private readonly TextBox _txtLocation;

        public string? EnteredLocation { get; private set; }

        public LocationInputForm(string deviceName, string? location)
        {
            Text = StringTable.GetString544() + deviceName;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 120);

            var lbl = new Label { Text = StringTable.GetString546(), Location = new Point(15, 15), AutoSize = true };
            // A null location falls back to a StringTable text instead of leaving the box unset.
            _txtLocation = new TextBox { Location = new Point(15, 40), Width = 370, Text = location ?? StringTable.GetString14() };
            var btnOk = new Button { Text = StringTable.GetString545(), Location = new Point(195, 78), Size = new Size(90, 30) };
            btnOk.Click += (s, e) =>
            {
                var text = _txtLocation.Text.Trim();
                // Text of only spaces trims to nothing and gives null, while " Room 2 " gives
                // "Room 2".
                EnteredLocation = text.Length > 0 ? text : null;
                DialogResult = DialogResult.OK;
                Close();
            };
            var btnCancel = new Button { Text = StringTable.GetString324(), Location = new Point(295, 78), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };

            Controls.AddRange(new Control[] { lbl, _txtLocation, btnOk, btnCancel });
            // Enter runs the OK click handler, so EnteredLocation is set, and Esc presses Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
