/*
 * Drives each main-window action of the client through its real forms and handlers, clicking as a
 * user would, then checks the status label, the list rows, config.json and the requests that
 * _s.Requests returns for a route. Each scenario starts from a config written by ShowMain and runs
 * inside Ui.Run. It closes its windows before the final assertions, so those see everything the
 * session saved or posted. A handler that opens a modal box is fired through Press, so the
 * awaiting code keeps running; Answer and PickFile then find that box or file dialog in
 * Application.OpenForms and dismiss it. Request counts are taken at the start so that later checks
 * count only this test's calls.
 */
using System.Reflection;
using System.Windows.Forms;
using Agent.Client;
using App.Strings;
using Xunit;

namespace AgentClient.Tests;

/// <summary>Issue 8's jobs: each main-window action, clicked as a user would, against the stand-ins.</summary>
[Collection("stand-ins")]
public class ActionTests
{
    private readonly StandIns _s;
    public ActionTests(StandIns s) => _s = s;

    private static string Managed(string ip, bool managed = true) => $"{{\"ip\":\"{ip}\",\"managed\":{(managed ? "true" : "false")}}}";
    /// <summary>
    /// Builds a whole config text. A null key becomes JSON null and the devices are joined with
    /// commas, so Config(null) gives {"apiKey":null,"devices":[]}.
    /// </summary>
    private static string Config(string? key, params string[] devices) =>
        $"{{\"apiKey\":{(key == null ? "null" : $"\"{key}\"")},\"devices\":[{string.Join(",", devices)}]}}";

    /// <summary>Clicks a handler from the message loop, so a modal box it opens does not block the driver.</summary>
    private static void Press(Form form, string handler) => form.BeginInvoke(new Action(() => Ui.Click(form, handler)));

    /// <summary>Waits for a message box saying text, answers it and waits until it is gone.</summary>
    private static async Task Answer(Func<string> text, DialogResult result = DialogResult.OK)
    {
        // The box is matched by its runtime type name, so the test never needs a reference to that
        // type.
        var box = await Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"));
        // The text is not read through a public property: any private string field equal to the
        // expected text counts. text() is evaluated here, after the box is open, so it can read
        // state that the action set just before showing the box, such as the status label.
        var says = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Any(f => f.FieldType == typeof(string) && (string?)f.GetValue(box) == text());
        // Setting DialogResult on a modal form ends its ShowDialog with that result. The assertion
        // comes only after the box is gone, so a mismatch still lets the handler finish instead of
        // leaving a modal box open.
        box.DialogResult = result;
        await Ui.Until(() => !box.Modal);
        Assert.True(says, "the box does not say: " + text());
    }

    /// <summary>Waits for Mono's file dialog, types the path and presses Save or Open.</summary>
    private static async Task PickFile(string path)
    {
        // The dialog form's private "owner" field holds the FileDialog. Typing into that dialog's
        // private file-name combo box and pressing the form's AcceptButton acts like a user
        // entering the path and confirming it.
        var form = await Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm"));
        var owner = form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!).Text = path;
        ((Button)form.AcceptButton).PerformClick();
    }

    /// <summary>
    /// The data is reset before MainForm is constructed, so the form loads exactly the given
    /// config. Task.Yield lets queued messages run once before the test touches its controls.
    /// </summary>
    private static async Task<MainForm> ShowMain(string config)
    {
        StandIns.ResetData(config);
        var main = new MainForm();
        main.Show();
        await Task.Yield();
        return main;
    }

    /// <summary>
    /// Both helpers read private fields of MainForm by name through Ui.Get.
    /// </summary>
    private static string Status(MainForm main) => Ui.Get<ToolStripStatusLabel>(main, "_statusLabel").Text;
    private static ListView List(MainForm main) => Ui.Get<ListView>(main, "_deviceList");

    /// <summary>
    /// The first pass presses OK and the fifth column of the row shows the typed text. The second
    /// pass presses Cancel and the column still shows "Room 7". TypeLocation is started before each
    /// click, so it is already waiting when the modal location dialog opens.
    /// </summary>
    [Fact]
    public void EditLocation_OkSavesAndShows_CancelChangesNothing()
    {
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(StandIns.Key, Managed(StandIns.Printer)));
            List(main).Items[0].Selected = true;
            var typing = JobTests.TypeLocation("Room 7", true);
            Ui.Click(main, "EditLocation");
            await typing;
            Assert.Equal("Room 7", List(main).Items[0].SubItems[4].Text);
            List(main).Items[0].Selected = true;
            typing = JobTests.TypeLocation("Elsewhere", false);
            Ui.Click(main, "EditLocation");
            await typing;
            Assert.Equal("Room 7", List(main).Items[0].SubItems[4].Text);
            main.Close();
        });
        // Only the OK edit reached config.json.
        Assert.Contains("\"location\": \"Room 7\"", StandIns.ConfigText);
    }

    [Fact]
    public void AddDevices_ScansPrivateRangeAndAddsTicked_RefusesLoopback()
    {
        _s.NetPrinter();
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(StandIns.Key, Managed(StandIns.Printer)));
            // Pressed through the message loop because the discovery dialog is modal.
            Press(main, "BtnAddDevices_Click");
            var dlg = await Ui.Open<DiscoveryForm>();
            var status = Ui.Get<Label>(dlg, "_lblStatus");
            var scan = Ui.Get<Button>(dlg, "_btnScan");
            var lv = Ui.Get<ListView>(dlg, "_lv");
            // A loopback range is refused: the status starts with GetString246's text and no row
            // is listed.
            Ui.Get<TextBox>(dlg, "_txtStart").Text = "127.0.0.1";
            Ui.Get<TextBox>(dlg, "_txtEnd").Text = "127.0.0.20";
            Ui.Click(dlg, "BtnScan_Click");
            // The Scan button is enabled again once a scan has ended.
            await Ui.Until(() => scan.Enabled);
            Assert.StartsWith(StringTable.GetString246(), status.Text);
            Assert.Empty(lv.Items);
            Ui.Get<TextBox>(dlg, "_txtStart").Text = "10.199.0.1";
            Ui.Get<TextBox>(dlg, "_txtEnd").Text = "10.199.0.3";
            Ui.Click(dlg, "BtnScan_Click");
            await Ui.Until(() => scan.Enabled);
            Assert.Equal("10.199.0.2", Assert.Single(lv.Items.Cast<ListViewItem>()).Text);
            Assert.True(lv.Items[0].Checked);
            Ui.Get<Button>(dlg, "_btnOk").PerformClick();
            // OK adds the found device next to the printer that was already there, making two
            // rows, and the new row is ticked.
            await Ui.Until(() => List(main).Items.Count == 2);
            Assert.True(List(main).Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "10.199.0.2").Checked);
            main.Close();
        });
        Assert.Matches("\"ip\": \"10.199.0.2\",[^}]*\"managed\": true", StandIns.ConfigText);
    }

    [Fact]
    public void Scan_PollsManagedDevicesAndShowsCounters_NoneOrUnmanagedEachSay()
    {
        // Counted before the run, so the final check sees exactly one new OIDs request: only the
        // real scan asked for OIDs.
        var oids = _s.Requests("/api/agent/oids").Count;
        Ui.Run(async () =>
        {
            // With no devices, Scan shows the GetString470 box; with only an unmanaged device it
            // shows the GetString471 box.
            var main = await ShowMain(Config(StandIns.Key));
            Press(main, "BtnScan_Click");
            await Answer(() => StringTable.GetString470());
            main.Close();
            main = await ShowMain(Config(StandIns.Key, Managed(StandIns.Printer, false)));
            Press(main, "BtnScan_Click");
            await Answer(() => StringTable.GetString471());
            // Ticking the row makes the device managed, so this scan runs without a box and can be
            // clicked directly.
            Ui.Get<ListView>(main, "_deviceList").Items[0].Checked = true;
            Ui.Click(main, "BtnScan_Click");
            await Ui.Until(() => Status(main).StartsWith(StringTable.GetString472()));
            var row = List(main).Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToList();
            // N0 uses the current culture's group separator, so en-US shows 15000 as "15,000".
            Assert.Contains(15000.ToString("N0"), row);
            Assert.Contains("75%", row);
            main.Close();
        });
        Assert.Equal(oids + 1, _s.Requests("/api/agent/oids").Count);
        // The polled counter is also saved to config.json.
        Assert.Contains("\"pageCountTotal\": 15000", StandIns.ConfigText);
    }

    [Fact]
    public void Sync_PostsAppliesServerOperationsAndSendsEvent_MissingKeyAndRefusalSay()
    {
        _s.NetPrinter();
        var syncs = _s.Requests("/api/agent/sync").Count;
        var events = _s.Requests("/api/agent/event").Count;
        _s.WriteState("operations.json", "{\"managedDevices\":[{\"ip\":\"127.0.0.13\",\"managed\":true}]," +
            "\"discoveryEnabled\":true,\"scanRanges\":\"10.199.0.1-10.199.0.3\",\"diagnoseIp\":\"" + StandIns.Printer + "\"}");
        Ui.Run(async () =>
        {
            // With no key, Sync shows the GetString476 box.
            var main = await ShowMain(Config(null, Managed(StandIns.Printer)));
            Press(main, "BtnSync_Click");
            await Answer(() => StringTable.GetString476());
            main.Close();
            // With the disabled key the server answers 403. The expected box text is the status
            // label itself, so the test checks that the box and the status agree.
            main = await ShowMain(Config(StandIns.DisabledKey, Managed(StandIns.Printer)));
            Press(main, "BtnSync_Click");
            await Answer(() => Status(main));
            main.Close();
            main = await ShowMain(Config(StandIns.Key, Managed(StandIns.Printer), Managed("127.0.0.13", false)));
            Ui.Click(main, "BtnSync_Click");
            // Waits up to 60 s because this sync also runs the discovery scan and the diagnosis.
            await Ui.Until(() => Status(main).Contains(StringTable.GetString480()), 60000);
            Assert.Equal(3, List(main).Items.Count);
            main.Close();
        });
        // Skip(syncs + 1) drops earlier tests' syncs and the refused DisabledKey sync. That leaves
        // the three posts of the keyed run: the second reports the new device and the third the
        // diagnose result.
        var posted = _s.Requests("/api/agent/sync").Skip(syncs + 1).ToList();
        Assert.Equal(3, posted.Count);
        Assert.Contains("\"newDevices\":[{\"ip\":\"10.199.0.2\"", posted[1]);
        Assert.Contains("\"diagnoseResult\":{\"deviceIp\":\"" + StandIns.Printer + "\"", posted[2]);
        Assert.Contains("\"event\":\"diagnostics\"", _s.Requests("/api/agent/event").Skip(events).Single());
        Assert.Contains(StandIns.Key, _s.Requests("/api/agent/catalog").Last());
        var config = StandIns.ConfigText;
        Assert.Matches("\"ip\": \"127.0.0.13\",[^}]*\"managed\": true", config);
        Assert.Matches("\"ip\": \"10.199.0.2\",[^}]*\"managed\": false", config);
    }

    [Fact]
    public void UploadDetails_WalksSelectedDeviceAfterYesAndPosts_NothingSelectedSays()
    {
        // Counted first so that Single below proves exactly one device upload.
        var posts = _s.Requests("/api/agent/device").Count;
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(StandIns.Key, Managed(StandIns.Printer)));
            // With nothing selected, the button shows GetString460.
            Press(main, "BtnUploadDetails_Click");
            await Answer(() => StringTable.GetString460());
            List(main).Items[0].Selected = true;
            Press(main, "BtnUploadDetails_Click");
            // The confirmation text is GetString462, the device IP and GetString463. Answering Yes
            // starts the walk, and a status starting with GetString468 marks its end.
            await Answer(() => StringTable.GetString462() + StandIns.Printer + StringTable.GetString463(), DialogResult.Yes);
            await Ui.Until(() => Status(main).StartsWith(StringTable.GetString468()), 60000);
            main.Close();
        });
        var post = _s.Requests("/api/agent/device").Skip(posts).Single();
        Assert.Contains("\"deviceIp\":\"" + StandIns.Printer + "\"", post);
        Assert.Contains("\"walkStatus\":[{", post);
    }

    [Fact]
    public void Settings_RegistersByCodeThenScansAndSyncs_SavesProxyAndRanges_SetsLoginPassword()
    {
        var syncs = _s.Requests("/api/agent/sync").Count;
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(null, Managed(StandIns.Printer)));
            Press(main, "BtnSettings_Click");
            var dlg = await Ui.Open<SetupForm>();
            var status = Ui.Get<Label>(dlg, "lblRegStatus");
            // With empty fields, Register shows GetString538; with a name but no code it shows
            // GetString539.
            Ui.Click(dlg, "OnRegisterClick");
            Assert.Equal(StringTable.GetString538(), status.Text);
            Ui.Get<TextBox>(dlg, "txtCustomerName").Text = "Acme";
            Ui.Click(dlg, "OnRegisterClick");
            Assert.Equal(StringTable.GetString539(), status.Text);
            // CUST-9 is refused, and the status ends with the server's 400 text.
            Ui.Get<TextBox>(dlg, "txtPass").Text = "CUST-9";
            Ui.Click(dlg, "OnRegisterClick");
            await Ui.Until(() => Ui.Get<Button>(dlg, "btnRegister").Enabled);
            Assert.EndsWith("Unknown customer code.", status.Text);
            // CUST-1 registers. The main status then starts with GetString492, and the key is
            // saved with the "DPAPI:" prefix rather than as the plain ak_ text.
            Ui.Get<TextBox>(dlg, "txtPass").Text = "CUST-1";
            Ui.Click(dlg, "OnRegisterClick");
            await Ui.Until(() => Status(main).StartsWith(StringTable.GetString492()), 60000);
            Assert.Contains("\"apiKey\": \"DPAPI:", StandIns.ConfigText);
            Assert.Contains("\"customerName\": \"Acme\"", StandIns.ConfigText);

            Press(main, "BtnSettings_Click");
            dlg = await Ui.Open<SetupForm>();
            // The password box and its status line are locals, added just before the Set button.
            var controls = Ui.Get<Panel>(dlg, "pnlScroll").Controls;
            // The Set button is found by its text, and the password box and its status line are
            // reached by their positions relative to it.
            var set = controls.OfType<Button>().First(b => b.Text == StringTable.GetString449());
            var pass = (TextBox)controls[controls.IndexOf(set) - 2];
            // "abc" is refused with GetString519; "s3cret" is then accepted and used at the login
            // at the end.
            pass.Text = "abc";
            set.PerformClick();
            Assert.Equal(StringTable.GetString519(), controls[controls.IndexOf(set) - 1].Text);
            pass.Text = "s3cret";
            set.PerformClick();
            Ui.Get<TextBox>(dlg, "txtProxyServer").Text = "proxy.local:3128";
            Ui.Get<TextBox>(dlg, "txtDiscovery").Text = "10.199.0.1-10.199.0.9";
            // Saving writes the proxy and the ranges; the main status GetString475 marks that the
            // dialog has closed.
            Ui.Click(dlg, "OnSaveClick");
            await Ui.Until(() => Status(main) == StringTable.GetString475());
            Assert.Contains("10.199.0.1-10.199.0.9", StandIns.ConfigText);

            // Export to a file, change a range in it and import it back.
            var file = Path.Combine(_s.State, "export.json");
            // Deleted first so that the export must create the file.
            File.Delete(file);
            Press(main, "BtnSettings_Click");
            dlg = await Ui.Open<SetupForm>();
            controls = Ui.Get<Panel>(dlg, "pnlScroll").Controls;
            // Export opens a modal file dialog and then a box, so it is clicked through
            // BeginInvoke.
            dlg.BeginInvoke(new Action(controls.OfType<Button>().First(b => b.Text == StringTable.GetString451()).PerformClick));
            await PickFile(file);
            await Answer(() => StringTable.GetString531() + file);
            // Changes the range end from .9 to .7 in the exported file, so the import can be seen
            // in config.json afterwards.
            File.WriteAllText(file, File.ReadAllText(file).Replace("10.199.0.9", "10.199.0.7"));
            dlg.BeginInvoke(new Action(controls.OfType<Button>().First(b => b.Text == StringTable.GetString452()).PerformClick));
            await PickFile(file);
            await Answer(() => StringTable.GetString535());
            // After a successful import the settings dialog closes.
            await Ui.Until(() => !dlg.Modal);
            main.Close();
        });
        Assert.Contains("\"proxyServer\": \"proxy.local:3128\"", StandIns.ConfigText);
        Assert.Contains("10.199.0.1-10.199.0.7", StandIns.ConfigText);
        // Exactly one sync followed registration, and its recorded line carries the new ak_ key.
        Assert.Contains("\"key\":\"ak_", _s.Requests("/api/agent/sync").Skip(syncs).Single());
        // The next start's login takes the new password.
        Ui.Run(async () =>
        {
            // With a key saved, the next start shows the login, which accepts the password set
            // above.
            var login = await Ui.Open<LoginForm>();
            Ui.Get<TextBox>(login, "userTextBox").Text = "admin";
            Ui.Get<TextBox>(login, "passwordTextBox").Text = "s3cret";
            Ui.Click(login, "OnOkClick");
            await Ui.CloseMain();
        }, Ui.Main);
    }

    [Fact]
    public void Settings_RegistersByInviteCode()
    {
        Ui.Run(async () =>
        {
            StandIns.ResetData(Config(null));
            // Builds the settings dialog directly from the saved config, without a main window.
            var dlg = new SetupForm(SettingsStore.LoadAppConfig());
            dlg.Show();
            Ui.Get<TextBox>(dlg, "txtCustomerName").Text = "Acme";
            // The last radio button selects the invite code. Register without a code then shows
            // GetString540.
            Ui.Get<Panel>(dlg, "pnlScroll").Controls.OfType<RadioButton>().Last().Checked = true;
            Ui.Click(dlg, "OnRegisterClick");
            Assert.Equal(StringTable.GetString540(), Ui.Get<Label>(dlg, "lblRegStatus").Text);
            // TEST-0009 is refused with the server's text; TEST-0001 completes registration.
            Ui.Get<TextBox>(dlg, "txtPassPlain").Text = "TEST-0009";
            Ui.Click(dlg, "OnRegisterClick");
            await Ui.Until(() => Ui.Get<Button>(dlg, "btnRegister").Enabled);
            Assert.EndsWith("Unknown invite code.", Ui.Get<Label>(dlg, "lblRegStatus").Text);
            Ui.Get<TextBox>(dlg, "txtPassPlain").Text = "TEST-0001";
            Ui.Click(dlg, "OnRegisterClick");
            await Ui.Until(() => dlg.RegistrationCompleted);
            dlg.Close();
        });
        Assert.Contains("\"apiKey\": \"DPAPI:", StandIns.ConfigText);
    }

    [Fact]
    public void NetworkDiscovery_OpensWizardAgain_SkipOpensSettings()
    {
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(StandIns.Key));
            Press(main, "BtnDiscovery_Click");
            // Skip on the wizard opens the settings dialog; by then the wizard is no longer modal.
            var w = await Ui.Open<SetupWizardForm>();
            Ui.Get<RadioButton>(w, "rbSkip").Checked = true;
            Ui.Click(w, "Next_Click");
            var settings = await Ui.Open<SetupForm>();
            Assert.False(w.Modal);
            await Ui.Close(settings);
            main.Close();
        });
    }

    [Fact]
    public void About_ShowsNameAndVersion()
    {
        Ui.Run(async () =>
        {
            var main = await ShowMain(Config(StandIns.Key));
            Press(main, "BtnAbout_Click");
            var about = await Ui.Open<AboutForm>();
            // The dialog's control texts are joined so that both the product name and AgentVersion
            // can be found anywhere in them.
            var text = string.Join("|", about.Controls.Cast<Control>().Select(c => c.Text));
            Assert.Contains(StringTable.GetString337(), text);
            Assert.Contains(AppConstants.AgentVersion, text);
            about.AcceptButton.PerformClick();
            await Ui.Until(() => !about.Modal);
            main.Close();
        });
    }
}
