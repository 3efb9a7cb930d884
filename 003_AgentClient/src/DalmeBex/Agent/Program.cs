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
            // CatchException routes UI-thread exceptions to ThreadException instead of the default
            // dialog, so the handler below sees them as non-terminating.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => ShowFatalError(e.Exception, false);
            // Non-UI-thread exceptions arrive here as object, so a non-Exception payload becomes
            // null and is ignored.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowFatalError(e.ExceptionObject as Exception, true);

            try
            {
                AppInitializer.Initialize();
                // A missing or blank access key means first-time setup; cancelling either dialog
                // exits without opening the main window.
                if (string.IsNullOrWhiteSpace(SettingsStore.LoadAppConfig().ApiKey))
                {
                    using var setup = new DiscoveryForm2();
                    if (setup.ShowDialog() != DialogResult.OK)
                        return;
                    Application.Run(new MainForm(setup.GetSelectedFleet()));
                    return;
                }

                using var selectionGate = new LoginForm();
                if (selectionGate.ShowDialog() != DialogResult.OK)
                    return;
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                ShowFatalError(ex, true);
            }
        }

        /// <summary>
        /// Must never throw, since it runs inside the crash handlers; any failure while logging or
        /// showing the message is swallowed.
        /// </summary>
        private static void ShowFatalError(Exception? ex, bool terminating)
        {
            if (ex == null) return;
            try
            {
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString0(), StringTable.GetString1());
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Exception text is masked before writing so keys never reach the log file.
                var scrubbed = Regex.Replace(ex.ToString(), StringTable.GetString2(), StringTable.GetString3(), RegexOptions.IgnoreCase);
                File.AppendAllText(logPath, DateTime.Now.ToString(StringTable.GetString4()) + StringTable.GetString5() + (terminating ? StringTable.GetString7() : StringTable.GetString6()) + StringTable.GetString8() + scrubbed + StringTable.GetString9());
                MessageBox.Show(StringTable.GetString10() + ex.Message + StringTable.GetString11() + logPath, StringTable.GetString12(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }
    }
}
