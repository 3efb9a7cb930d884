/*
 * Runs the client's start-up paths and the basics of the main window end to end. When Ui.Main is
 * passed to Ui.Run, the test waits for the first form shown: the wizard with no key, the login
 * with one. Each test first resets the data. It then checks what the forms show and what ends up
 * in config.json, in the log file or in the server's recorded requests. TypeLocation, which
 * handles the modal location dialog, is also used by ActionTests.
 */
using System.Reflection;
using System.Windows.Forms;
using Agent.Client;
using App.Strings;
using Xunit;

namespace AgentClient.Tests;

/// <summary>Issue 7's jobs, run through Main and the forms as a user's clicks drive them.</summary>
[Collection("stand-ins")]
public class JobTests
{
    private readonly StandIns _s;
    public JobTests(StandIns s) => _s = s;

    [Fact]
    public void FirstRun_WizardChecksKeyScansSavesSyncsAndOpensMainWindow()
    {
        // No config is written, so the start shows the first-run wizard.
        StandIns.ResetData();
        var registers = _s.Requests("/api/agent/me").Count;
        string? done = null;
        Ui.Run(async () =>
        {
            var w = await Ui.Open<SetupWizardForm>();
            Ui.Click(w, "Next_Click");
            var txtKey = Ui.Get<TextBox>(w, "txtKey");
            var status = Ui.Get<Label>(w, "lblKeyStatus");
            // An empty key is refused without a call.
            txtKey.Text = "  ";
            Ui.Click(w, "BtnValidateKey_Click");
            Assert.Equal(StringTable.GetString493(), status.Text);
            // An unchanged /me count proves that no request was made.
            Assert.Equal(registers, _s.Requests("/api/agent/me").Count);
            // A wrong key shows the server's refusal; the right one shows the tenant.
            txtKey.Text = "ak_00000000000000000000000000000000";
            Ui.Click(w, "BtnValidateKey_Click");
            // A refused key shows a status starting with GetString498 that contains GetString290's
            // text.
            await Ui.Until(() => status.Text.StartsWith(StringTable.GetString498()));
            Assert.Contains(StringTable.GetString290(), status.Text);
            txtKey.Text = StandIns.Key;
            Ui.Click(w, "BtnValidateKey_Click");
            // An accepted key shows GetString497 followed by the tenant name.
            await Ui.Until(() => status.Text.StartsWith(StringTable.GetString497()));
            Assert.Contains("Test Tenant", status.Text);
            Ui.Click(w, "Next_Click");
            // The scan lists the printer, checked; a double-click edits its location.
            Ui.Get<TextBox>(w, "txtStart").Text = StandIns.Printer;
            Ui.Get<TextBox>(w, "txtEnd").Text = "127.0.0.13";
            Ui.Click(w, "BtnScan_Click");
            var lv = Ui.Get<ListView>(w, "lv");
            // Waits both for the row and for the Scan button to come back, so the scan has fully
            // ended before the row is edited.
            await Ui.Until(() => lv.Items.Count == 1 && Ui.Get<Button>(w, "btnScan").Enabled);
            Assert.True(lv.Items[0].Checked);
            lv.Items[0].Selected = true;
            // Started before the double-click so it is waiting when the modal location dialog
            // opens.
            var typing = TypeLocation("Hall 3", true);
            Ui.Click(w, "Lv_DoubleClick");
            await typing;
            Assert.Equal("Hall 3", lv.Items[0].SubItems[4].Text);
            Ui.Click(w, "Next_Click");
            // The last page appears only after saving and syncing, hence the 60 s wait.
            await Ui.Until(() => Ui.Get<Panel>(w, "donePanel").Visible, 60000);
            done = Ui.Get<Label>(w, "lblResult").Text;
            Ui.Click(w, "Next_Click");
            // Next on the last page opens the main window with the one scanned device.
            Assert.Single(Ui.Get<ListView>(await Ui.Open<MainForm>(), "_deviceList").Items);
            await Ui.CloseMain();
        }, Ui.Main);

        Assert.Contains("Test Tenant", done);
        Assert.Contains(StringTable.GetString509(), done);
        var config = StandIns.ConfigText;
        Assert.Contains("\"apiKey\": \"DPAPI:", config);
        Assert.Contains("\"location\": \"Hall 3\"", config);
        // The recorded request body is compact JSON, unlike the indented config.json, so there is
        // no space after the colon here.
        Assert.Contains("\"pageCountTotal\":15000", _s.Requests("/api/agent/sync").Last());
    }

    [Fact]
    public void FirstRun_SkipOpensMainWindowWithSettings()
    {
        StandIns.ResetData();
        Ui.Run(async () =>
        {
            var w = await Ui.Open<SetupWizardForm>();
            Ui.Get<RadioButton>(w, "rbSkip").Checked = true;
            Ui.Click(w, "Next_Click");
            // After Skip, the settings dialog is shown modal over an open main window.
            Assert.True((await Ui.Open<SetupForm>()).Modal);
            Assert.NotNull(Application.OpenForms.OfType<MainForm>().FirstOrDefault());
        }, Ui.Main);
    }

    [Fact]
    public void LaterStart_LoginRefusesWrongPasswordAndAcceptsRightOne()
    {
        StandIns.ResetData($"{{\"apiKey\":\"{StandIns.Key}\"}}");
        Ui.Run(async () =>
        {
            var login = await Ui.Open<LoginForm>();
            Ui.Get<TextBox>(login, "userTextBox").Text = "admin";
            Ui.Get<TextBox>(login, "passwordTextBox").Text = "nimda";
            Ui.Click(login, "OnOkClick");
            // A wrong password keeps the login open with GetString378 and opens no main window.
            Assert.Equal(StringTable.GetString378(), Ui.Get<Label>(login, "errorLabel").Text);
            Assert.True(login.Visible);
            Assert.Null(Application.OpenForms.OfType<MainForm>().FirstOrDefault());
            Ui.Get<TextBox>(login, "passwordTextBox").Text = "admin";
            Ui.Click(login, "OnOkClick");
            await Ui.CloseMain();
        }, Ui.Main);
    }

    [Fact]
    public void MainWindow_ListsDevicesAndSavesATickAtOnce()
    {
        StandIns.ResetData("{\"apiKey\":\"x\",\"devices\":[" +
            "{\"ip\":\"127.0.0.2\",\"model\":\"M1\",\"status\":\"Offline\",\"managed\":true,\"pageCountTotal\":1234,\"tonerBlack\":75,\"wasteToner\":\"low\",\"serverKnown\":true}," +
            "{\"ip\":\"127.0.0.3\",\"status\":\"Online\",\"managed\":false}]}");
        Ui.Run(async () =>
        {
            var main = new MainForm();
            main.Show();
            var items = Ui.Get<ListView>(main, "_deviceList").Items;
            Assert.Equal(2, items.Count);
            var row = items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToList();
            // The first three columns are the managed-state text, the IP and the model. The
            // unmanaged second row shows GetString145 instead.
            Assert.Equal(new[] { StringTable.GetString397(), "127.0.0.2", "M1" }, row.Take(3));
            Assert.Contains(1234.ToString("N0"), row);
            Assert.Contains("75%", row);
            Assert.Contains("low", row);
            Assert.Equal(StringTable.GetString145(), items[1].Text);
            // Unticking a device saves config.json at once and marks the change for the service.
            items[0].Checked = false;
            // Lets the check handler run and save before the form closes.
            await Task.Yield();
            main.Close();
        });
        var config = StandIns.ConfigText;
        // Only the text before the second device is searched, because that device is also
        // unmanaged and would match as well.
        Assert.Contains("\"managed\": false", config.Substring(0, config.IndexOf("127.0.0.3")));
        // The change time is saved as a timestamp that starts with a four-digit year.
        Assert.Matches("\"managedChangedAt\": \"\\d{4}-", config);
        Assert.Contains("\"serverKnown\": true", config);
    }

    [Fact]
    public void AnException_IsLoggedWithKeysMaskedAndShown()
    {
        StandIns.ResetData();
        // ShowFatalError is a private static method on the entry point's class, reached by
        // reflection.
        var showFatal = typeof(MainForm).Assembly.EntryPoint!.DeclaringType!
            .GetMethod("ShowFatalError", BindingFlags.Static | BindingFlags.NonPublic)!;
        string? shown = null;
        Ui.Run(async () =>
        {
            var box = await Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == StringTable.GetString12()));
            // Form.ToString includes the form's Text, so the title is captured together with the
            // control texts.
            shown = string.Join(" ", box.Controls.Cast<Control>().Select(c => c.Text)) + box.ToString();
            box.Close();
        }, () => showFatal.Invoke(null, new object[] { new InvalidOperationException("bad key " + StandIns.Key), true }));
        // The log file named by GetString1 holds the exception with the key replaced by
        // GetString3's text, and the raw key never appears in it.
        var log = File.ReadAllText(Path.Combine(StandIns.DataDir, StringTable.GetString1()));
        Assert.Contains("InvalidOperationException: bad key " + StringTable.GetString3(), log);
        Assert.DoesNotContain(StandIns.Key, log);
        Assert.NotNull(shown);
    }

    /// <summary>Waits for the location dialog, types into it and presses OK or Cancel.</summary>
    internal static async Task TypeLocation(string text, bool ok)
    {
        // The dialog has one TextBox. OK and Cancel are told apart by their texts, GetString545
        // and GetString324.
        var dlg = await Ui.Open<LocationInputForm>();
        dlg.Controls.OfType<TextBox>().Single().Text = text;
        dlg.Controls.OfType<Button>().Single(b => b.Text == (ok ? StringTable.GetString545() : StringTable.GetString324())).PerformClick();
    }
}
