/*
 * Gathers troubleshooting data from the agent's application-data folder. ReadRecentLog stitches
 * yesterday's and today's log files into one tail-limited string, and CollectDiagnostics builds a
 * small status dictionary of process presence, queued file count and newest log time. Both default
 * to the folder given by GetDataDirectory and can be pointed elsewhere.
 */
using System.Diagnostics;
using System.IO;
using App.Strings;

namespace Agent.Client;

public static class ServiceDiagnostics
{
    public static string GetDataDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetString0());
    }

    public static string ReadRecentLog(string? logDir = null, int linesCount = 400, int maxChars = 200000)
    {
        // This default matches the folder SettingsStore.EnsureDataDirectory creates.
        logDir ??= Path.Combine(GetDataDirectory(), StringTable.GetString16());
        var allLines = new List<string>();

        // Yesterday comes first so the joined text stays in chronological order across midnight.
        DateTime[] logDates = { DateTime.Now.AddDays(-1), DateTime.Now };
        foreach (var d in logDates)
        {
            var logPath = Path.Combine(logDir, StringTable.GetString87() + d.ToString(StringTable.GetString88()) + StringTable.GetString89());
            if (!File.Exists(logPath)) continue;
            try
            {
                // Sharing read, write and delete lets the file be read while another process still
                // holds it open for writing.
                using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                // Each file's content is preceded by a marker line naming the file, which also
                // counts toward the line limit.
                allLines.Add(StringTable.GetString90() + Path.GetFileName(logPath) + StringTable.GetString91());
                string? line;
                while ((line = reader.ReadLine()) != null)
                    allLines.Add(line);
            }
            catch (Exception ex)
            {
                // A read failure adds a marker line with the error message instead of aborting, so
                // the other day's log is still returned.
                allLines.Add($"{StringTable.GetString90()}{Path.GetFileName(logPath)}{StringTable.GetString92()}{ex.Message}{StringTable.GetString91()}");
            }
        }

        if (allLines.Count == 0)
            return StringTable.GetString93();

        // Keeps only the last linesCount lines: with 500 lines and the default 400, the first 100
        // are skipped.
        var text = string.Join(StringTable.GetString8(), allLines.Skip(Math.Max(0, allLines.Count - linesCount)));
        // The character cap then trims from the front, so a 250000-character text keeps its last
        // 200000 characters.
        return text.Length > maxChars ? text[^maxChars..] : text;
    }

    public static Dictionary<string, object> CollectDiagnostics(string? configDir = null)
    {
        configDir ??= GetDataDirectory();
        var status = new Dictionary<string, object>();

        // Each probe has its own try block, so one failure records an error string under its key
        // and the others still run.
        try
        {
            status[StringTable.GetString94()] = Process.GetProcessesByName(StringTable.GetString95()).Length > 0
                ? StringTable.GetString97() : StringTable.GetString96();
        }
        catch (Exception ex)
        {
            status[StringTable.GetString94()] = StringTable.GetString98() + ex.Message;
        }

        try
        {
            var queueDir = Path.Combine(configDir, StringTable.GetString99());
            // The value is an int count when the probe succeeds and a string on error, hence the
            // object-typed dictionary.
            status[StringTable.GetString100()] = Directory.Exists(queueDir) ? Directory.GetFiles(queueDir, StringTable.GetString101()).Length : 0;
        }
        catch (Exception ex)
        {
            status[StringTable.GetString100()] = StringTable.GetString102() + ex.Message;
        }

        try
        {
            var logDir = new DirectoryInfo(Path.Combine(configDir, StringTable.GetString16()));
            // Picks the log file with the latest write time; with no folder or no matching file, a
            // fixed placeholder is stored instead.
            var newestLog = logDir.Exists ? logDir.GetFiles(StringTable.GetString103()).OrderByDescending(f => f.LastWriteTime).FirstOrDefault() : null;
            status[StringTable.GetString104()] = newestLog != null ? newestLog.LastWriteTime.ToString(StringTable.GetString106()) : StringTable.GetString105();
        }
        catch (Exception ex)
        {
            status[StringTable.GetString104()] = StringTable.GetString102() + ex.Message;
        }

        return status;
    }
}
