/*
 * Starts the agent client and defines the models it saves as JSON. Main sets up fatal-error
 * handling first, then initializes WinForms and reads the app config. With no API key it runs the
 * setup wizard, otherwise a login dialog, and that dialog must return OK before MainForm runs.
 * Unhandled errors from the UI thread, other threads or Main go to ShowFatalError, which logs them
 * to a file and shows a message box.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Agent.Client;
using App.Strings;

namespace DalmeBex.Agent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // This must be set before any form or control is created, and CatchException sends
            // UI-thread exceptions to ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // The message loop can continue after this handler returns, so these errors are not
            // marked as terminating.
            Application.ThreadException += (_, e) => ShowFatalError(e.Exception, false);
            // ExceptionObject is typed object, so the cast can give null, which ShowFatalError
            // ignores.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowFatalError(e.ExceptionObject as Exception, true);

            try
            {
                AppInitializer.Initialize();
                // A blank or whitespace-only key counts as not configured and sends the user to
                // setup instead of login.
                if (string.IsNullOrWhiteSpace(SettingsStore.LoadAppConfig().ApiKey))
                {
                    using var setup = new SetupWizardForm();
                    // Cancelling the wizard ends the app without opening the main window.
                    if (setup.ShowDialog() != DialogResult.OK)
                        return;
                    // On first run the wizard takes the place of login, and MainForm is told
                    // whether setup was skipped.
                    Application.Run(new MainForm(setup.SetupSkipped));
                    return;
                }

                using var login = new LoginForm();
                if (login.ShowDialog() != DialogResult.OK)
                    return;
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // Errors thrown during start-up, outside the message loop, are logged as
                // terminating.
                ShowFatalError(ex, true);
            }
        }

        /// <summary>
        /// The terminating flag only chooses which of two labels the log entry carries.
        /// </summary>
        private static void ShowFatalError(Exception? ex, bool terminating)
        {
            if (ex == null) return;
            // The empty catch keeps a failure while logging or showing the box from throwing out
            // of an exception handler.
            try
            {
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString0(), StringTable.GetString1());
                // AppendAllText does not create folders, so the folder is created on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Matches of a case-insensitive pattern are replaced in the full exception text,
                // stack trace included, before it is written.
                var scrubbed = Regex.Replace(ex.ToString(), StringTable.GetString2(), StringTable.GetString3(), RegexOptions.IgnoreCase);
                // Each call appends one entry: a local timestamp, the label, then the replaced
                // text.
                File.AppendAllText(logPath, DateTime.Now.ToString(StringTable.GetString4()) + StringTable.GetString5() + (terminating ? StringTable.GetString7() : StringTable.GetString6()) + StringTable.GetString8() + scrubbed + StringTable.GetString9());
                // The box shows the exception message as it was, without the pattern replacement,
                // plus the log path.
                MessageBox.Show(StringTable.GetString10() + ex.Message + StringTable.GetString11() + logPath, StringTable.GetString12(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }

    namespace Models
    {
        using System.Collections.Generic;
        using System.Security.Cryptography;
        using System.Text;
        using System.Text.Json;
        using System.Text.Json.Serialization;

        /// <summary>
        /// A printer as stored in config.json. Fields the service writes that the client does not
        /// use stay in Extra, so a save keeps them.
        /// </summary>
        public class Device
        {
            [JsonPropertyName("ip")] public string IpAddress { get; set; } = "";
            [JsonPropertyName("hostname")] public string? Hostname { get; set; }
            [JsonPropertyName("model")] public string? Model { get; set; }
            [JsonPropertyName("serial")] public string? SerialNumber { get; set; }
            [JsonPropertyName("location")] public string? Location { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("snmpVersion")] public int SnmpVersion { get; set; }
            [JsonPropertyName("managed")] public bool Managed { get; set; }
            [JsonPropertyName("managedChangedAt")] public string? ManagedChangedAt { get; set; }
            /// <summary>
            /// These counters stay null when no value was reported, so unknown is kept apart from
            /// zero.
            /// </summary>
            [JsonPropertyName("pageCountTotal")] public int? PageCountTotal { get; set; }
            [JsonPropertyName("pageCountBW")] public int? PageCountBW { get; set; }
            [JsonPropertyName("pageCountColor")] public int? PageCountColor { get; set; }
            [JsonPropertyName("tonerBlack")] public int? TonerBlack { get; set; }
            [JsonPropertyName("tonerCyan")] public int? TonerCyan { get; set; }
            [JsonPropertyName("tonerMagenta")] public int? TonerMagenta { get; set; }
            [JsonPropertyName("tonerYellow")] public int? TonerYellow { get; set; }
            [JsonPropertyName("wasteToner")] public string? WasteToner { get; set; }
            [JsonPropertyName("lastPolled")] public DateTime? LastPolled { get; set; }
            [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

            /// <summary>
            /// A choice made by the user: the stamp tells the service to report it, and keeps the
            /// server's flags from overwriting it until then.
            /// </summary>
            public void SetManagedByUser(bool managed)
            {
                Managed = managed;
                // The round-trip "o" format of a UTC time ends in Z, so the stamp parses back to
                // the same instant.
                ManagedChangedAt = DateTime.UtcNow.ToString("o");
            }
        }

        /// <summary>
        /// config.json, shared with the sync service, which keeps its own fields in Extra.
        /// </summary>
        public class AppConfig
        {
            /// <summary>
            /// A default applies only when the property is absent. A missing apiKey leaves ApiKey
            /// empty, which Main treats as a first run.
            /// </summary>
            [JsonPropertyName("serverUrl")] public string ServerUrl { get; set; } = StringTable.GetString435();
            [JsonPropertyName("apiKey")] public string ApiKey { get; set; } = "";
            [JsonPropertyName("customerName")] public string CustomerName { get; set; } = "";
            [JsonPropertyName("proxyServer")] public string? ProxyServer { get; set; }
            [JsonPropertyName("proxyUser")] public string? ProxyUser { get; set; }
            [JsonPropertyName("proxyPass")] public string? ProxyPass { get; set; }
            [JsonPropertyName("snmpCommunity")] public string SnmpCommunity { get; set; } = "public";
            [JsonPropertyName("pollingIntervalMinutes")] public int PollingIntervalMinutes { get; set; } = 60;
            [JsonPropertyName("discoveryRanges")] public List<string> DiscoveryRanges { get; set; } = new();
            [JsonPropertyName("devices")] public List<Device> Devices { get; set; } = new();
            [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
        }

        /// <summary>
        /// client.json: the local login. Until Settings sets a password, it is admin/admin.
        /// </summary>
        public class ClientSettings
        {
            [JsonPropertyName("clientUser")] public string ClientUser { get; set; } = "admin";
            /// <summary>
            /// This default is computed for each new instance, so a client.json without this
            /// property verifies against the default password.
            /// </summary>
            [JsonPropertyName("clientPassHash")] public string ClientPassHash { get; set; } = HashPassword("admin");

            /// <summary>
            /// The result is SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. A null
            /// password hashes like an empty string.
            /// </summary>
            public static string HashPassword(string password)
            {
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }

            /// <summary>
            /// The input is rehashed and the hex compared ignoring case, so a stored upper-case
            /// hash also matches.
            /// </summary>
            public bool VerifyPassword(string password) =>
                string.Equals(HashPassword(password), ClientPassHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
