/*
 * Queries a networked device over SNMP on port 161 to fill in its SNMP version, page counters,
 * toner values and status on the DeviceDto. It also keeps the bookkeeping for update packages: a
 * JSON state file, installer log parsing, removal of superseded packages and a signature check
 * through WinVerifyTrust. ProbeDevice first settles the SNMP version and then runs a chain of
 * counter queries, where each later query only fills what earlier ones left null. It then takes
 * supplies from ScanDevice and the status from one more get. RecordInstallOutcome reads the shared
 * state file, parses the installer log and writes the state back, while CollectCounters builds
 * CounterSet rows from five table walks on one SnmpQueryState.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Localization;
using DalmeBex.Service;
using Microsoft.Extensions.Hosting;

namespace DeviceSync;

public partial class DeviceSyncWorker : BackgroundService
{
    /// <summary>
    /// Returns true when the device answered at least one query in this probe, and false otherwise.
    /// Results are written straight onto the device object as they are found.
    /// </summary>
    private bool ProbeDevice(DeviceDto device)
    {
        // IPAddress.Parse throws on a malformed Ip, and nothing here catches it, so the exception
        // reaches the caller.
        var endpoint = new IPEndPoint(IPAddress.Parse(device.Ip), 161);
        var community = new OctetString(StringTable.GetText40());

        // SnmpVersion 0 means the version is not yet known. Each entry in SnmpVersions is tried
        // with one get and a 1000 ms timeout, and the first that returns any variable is stored as
        // 1 for V1 and as 2 for any other version.
        if (device.SnmpVersion == 0)
        {
            foreach (var version in SnmpVersions)
            {
                try
                {
                    var probe = Messenger.Get(version, endpoint, community, [new Variable(new ObjectIdentifier(StringTable.GetText41()))], 1000);
                    if (probe.Count > 0) { device.SnmpVersion = version == VersionCode.V1 ? 1 : 2; break; }
                }
                catch { }
            }

            // No version answered, so the probe stops before any counter query.
            if (device.SnmpVersion == 0)
            {
                device.Status = StringTable.GetText42();
                return false;
            }
        }

        // A stored value of 1 maps to V1, and every other value, including 2, maps to V2.
        var snmpVersion = device.SnmpVersion == 1 ? VersionCode.V1 : VersionCode.V2;
        var responded = false;
        // The counters are read afresh on each probe, so a value kept from the last one does not
        // skip a fallback below; a device that answers nothing gets its last values back.
        var lastCounts = (device.PageCountTotal, device.PageCountBw, device.PageCountColor);
        device.PageCountTotal = device.PageCountBw = device.PageCountColor = null;

        try
        {
            // The three counters are requested together with a 1500 ms timeout. If the request
            // throws, all three stay null and the fallbacks below take over.
            var counterVars = Messenger.Get(snmpVersion, endpoint, community, [
                new Variable(new ObjectIdentifier(StringTable.GetText73())),
                new Variable(new ObjectIdentifier(StringTable.GetText74())),
                new Variable(new ObjectIdentifier(StringTable.GetText75()))], 1500);
            // Values come back in request order, so index 0 feeds the total, 1 the black count and
            // 2 the colour count. A total of zero is accepted here, while the total fallbacks
            // below need a value above zero.
            if (counterVars.Count >= 1 && long.TryParse(counterVars[0].Data.ToString(), out var total))
            {
                device.PageCountTotal = (int)total;
                responded = true;
            }
            long black = 0, color = 0;
            // A split count is taken only when it parses and is above zero, so a zero leaves the
            // field null for the fallbacks to try.
            var hasBlack = counterVars.Count >= 2 && long.TryParse(counterVars[1].Data.ToString(), out black) && black > 0;
            var hasColor = counterVars.Count >= 3 && long.TryParse(counterVars[2].Data.ToString(), out color) && color > 0;
            if (hasBlack) device.PageCountBw = (int)black;
            if (hasColor) device.PageCountColor = (int)color;
            // The pair query runs only when a split count is missing, and it fills only the
            // missing ones.
            if (!hasBlack || !hasColor)
            {
                try
                {
                    var pairVars = Messenger.Get(snmpVersion, endpoint, community, [
                        new Variable(new ObjectIdentifier(StringTable.GetText76())),
                        new Variable(new ObjectIdentifier(StringTable.GetText77())),
                        new Variable(new ObjectIdentifier(StringTable.GetText78())),
                        new Variable(new ObjectIdentifier(StringTable.GetText79()))], 1500);
                    // Each count is built as the first value times two plus the second, so 100 and
                    // 30 give 230. The black pair needs at least two returned values and the
                    // colour pair needs all four.
                    if (!hasBlack && pairVars.Count >= 2 && long.TryParse(pairVars[0].Data.ToString(), out var blackFirst) && long.TryParse(pairVars[1].Data.ToString(), out var blackSecond))
                        device.PageCountBw = (int)(blackFirst * 2 + blackSecond);
                    if (!hasColor && pairVars.Count >= 4 && long.TryParse(pairVars[2].Data.ToString(), out var colorFirst) && long.TryParse(pairVars[3].Data.ToString(), out var colorSecond))
                        device.PageCountColor = (int)(colorFirst * 2 + colorSecond);
                }
                catch { }
            }
        }
        catch { }

        // When no total was found, two other OIDs are tried in order, and the first positive value
        // is kept.
        if (!device.PageCountTotal.HasValue)
        {
            foreach (var oid in new[] { StringTable.GetText80(), StringTable.GetText81() })
            {
                try
                {
                    var totalVars = Messenger.Get(snmpVersion, endpoint, community, [new Variable(new ObjectIdentifier(oid))], 1500);
                    if (totalVars.Count > 0 && long.TryParse(totalVars[0].Data.ToString(), out var total) && total > 0)
                    {
                        device.PageCountTotal = (int)total;
                        responded = true;
                        break;
                    }
                }
                catch { }
            }
        }

        // Two more pairs are tried for the black count, the second only if the first still left it
        // null. Either pair can also set the colour count, replacing an earlier value whenever its
        // own value is positive.
        if (!device.PageCountBw.HasValue)
        {
            try
            {
                var secondPairVars = Messenger.Get(snmpVersion, endpoint, community, [
                    new Variable(new ObjectIdentifier(StringTable.GetText82())),
                    new Variable(new ObjectIdentifier(StringTable.GetText83()))], 1500);
                if (secondPairVars.Count >= 1 && long.TryParse(secondPairVars[0].Data.ToString(), out var black) && black > 0) device.PageCountBw = (int)black;
                if (secondPairVars.Count >= 2 && long.TryParse(secondPairVars[1].Data.ToString(), out var color) && color > 0) device.PageCountColor = (int)color;
            }
            catch { }

            if (!device.PageCountBw.HasValue)
            {
                try
                {
                    var thirdPairVars = Messenger.Get(snmpVersion, endpoint, community, [
                        new Variable(new ObjectIdentifier(StringTable.GetText84())),
                        new Variable(new ObjectIdentifier(StringTable.GetText85()))], 1500);
                    if (thirdPairVars.Count >= 1 && long.TryParse(thirdPairVars[0].Data.ToString(), out var black) && black > 0) device.PageCountBw = (int)black;
                    if (thirdPairVars.Count >= 2 && long.TryParse(thirdPairVars[1].Data.ToString(), out var color) && color > 0) device.PageCountColor = (int)color;
                }
                catch { }
            }
        }

        // responded is passed before the status query, so only a device that has already answered
        // gets the retries; a scan error is logged only in that case.
        var report = ScanDevice(snmpVersion, endpoint, community, 1500, responded);
        if (responded && report.Error != null) WriteLogLine(device.Ip + StringTable.GetText50() + report.Error);
        // A supply sample or a waste-toner status also counts as an answer, even when every
        // counter query failed.
        if (report.Samples.Count > 0 || report.WasteTonerStatus != null) responded = true;
        // The four toner values are copied as they are, so a value the scan did not find replaces
        // the previous one. The waste-toner status instead keeps its old value when the report has
        // none.
        device.TonerBlack = report.BlackPercent; device.TonerCyan = report.CyanPercent; device.TonerMagenta = report.MagentaPercent; device.TonerYellow = report.YellowPercent;
        if (report.WasteTonerStatus != null) device.WasteToner = report.WasteTonerStatus;

        try
        {
            var statusVars = Messenger.Get(snmpVersion, endpoint, community, [new Variable(new ObjectIdentifier(StringTable.GetText68()))], 1500);
            if (statusVars.Count > 0 && int.TryParse(statusVars[0].Data.ToString(), out var statusCode))
            {
                // Code 1 maps to GetText69, 3 or 4 to GetText70, 5 to GetText71, and any other
                // number to GetText42. A value that does not parse as int leaves the status
                // unchanged and does not count as an answer.
                device.Status = statusCode switch { 1 => StringTable.GetText69(), 3 or 4 => StringTable.GetText70(), 5 => StringTable.GetText71(), _ => StringTable.GetText42() };
                responded = true;
            }
        }
        catch { }

        // Resetting SnmpVersion to 0 sends the next probe through version detection again.
        if (!responded)
        {
            device.Status = StringTable.GetText42();
            device.SnmpVersion = 0;
            (device.PageCountTotal, device.PageCountBw, device.PageCountColor) = lastCounts;
            return false;
        }

        // A device that answered but still holds the GetText86 status is moved to GetText70, and
        // any other status set above is kept.
        if (device.Status == StringTable.GetText86()) device.Status = StringTable.GetText70();
        return true;
    }

    /// <summary>
    /// The state file and the update packages share the GetText87 subdirectory of dataDirectory.
    /// </summary>
    private string GetStateFilePath() => Path.Combine(dataDirectory, StringTable.GetText87(), StringTable.GetText88());

    /// <summary>
    /// Writes one UpdateState as JSON, replacing the whole previous file, with a UTC time in the
    /// GetText89 format. Creating the directory first lets the write succeed in a fresh data
    /// directory, and any failure is logged and swallowed.
    /// </summary>
    private void SaveState(string version, string result, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(dataDirectory, StringTable.GetText87()));
            var state = new UpdateState
            {
                Version = version, Result = result, Message = message,
                At = DateTime.UtcNow.ToString(StringTable.GetText89())
            };
            File.WriteAllText(GetStateFilePath(), JsonSerializer.Serialize(state));
        }
        catch (Exception exc) { WriteLogLine(StringTable.GetText90() + exc.Message); }
    }

    /// <summary>
    /// Returns null both when no state file exists and when reading or deserializing fails, so
    /// callers cannot tell the two cases apart; only the failure is logged.
    /// </summary>
    internal UpdateState? LoadState()
    {
        try
        {
            return File.Exists(GetStateFilePath()) ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(GetStateFilePath())) : null;
        }
        catch (Exception exc) { WriteLogLine(StringTable.GetText91() + exc.Message); return null; }
    }

    /// <summary>
    /// Does nothing unless the saved state holds the GetText92 result. Otherwise it decides from
    /// the version numbers and the installer log which outcome to save.
    /// </summary>
    internal void RecordInstallOutcome(int? processExitCode = null)
    {
        var state = LoadState();
        if (state == null || state.Result != StringTable.GetText92()) return;

        // The log path is built from the recorded version, so each package version has its own log
        // beside the state file.
        var logPath = Path.Combine(dataDirectory, StringTable.GetText87(), StringTable.GetText93() + state.Version + StringTable.GetText8());
        (int? exitCode, string? message, string? productVersion) = (null, null, null);
        // A log that cannot be read is logged and treated as giving nothing, so an outcome is
        // still recorded.
        try { (exitCode, message, productVersion) = ParseLogFile(logPath); }
        catch (Exception exc) { WriteLogLine(StringTable.GetText94() + exc.Message); }
        // An exit code found in the log takes precedence, and processExitCode is used only when
        // the log has none.
        exitCode ??= processExitCode;

        // A recorded 2.1.0 with a running 2.1.0 or 2.2.0 takes this branch, while a running 2.0.9
        // falls through. If either version string fails to parse, the failure path below is taken.
        if (Version.TryParse(state.Version, out var recordedVersion) && Version.TryParse(AgentVersion, out var runningVersion) && runningVersion >= recordedVersion)
        {
            SaveState(state.Version, StringTable.GetText95(), message ?? StringTable.GetText96());
            WriteLogLine(StringTable.GetText97() + state.Version + StringTable.GetText98());
            return;
        }

        var statusMessage = BuildStatusMessage(exitCode, message, productVersion);
        SaveState(state.Version, StringTable.GetText99(), statusMessage);
        WriteLogLine(StringTable.GetText97() + state.Version + StringTable.GetText100() + statusMessage);

        // The wait for the installer's result starts (not awaited) only when no exit code was found at all.
        if (exitCode == null) WaitForInstallerResultAsync(state.Version, logPath);
    }

    /// <summary>
    /// Starts with GetText101 when no code is known, or else with GetText102, the number and its
    /// description. The product version and the message are then appended, each only when present.
    /// </summary>
    private static string BuildStatusMessage(int? exitCode, string? message, string? productVersion)
    {
        string text = exitCode == null ? StringTable.GetText101() : $"{StringTable.GetText102()}{exitCode}{DescribeInstallerError(exitCode.Value)}";
        if (productVersion != null) text += StringTable.GetText103() + productVersion;
        if (message != null) text += StringTable.GetText31() + message + StringTable.GetText104();
        return text;
    }

    /// <summary>
    /// The listed codes get their own text, and every other code gets GetText16.
    /// </summary>
    private static string DescribeInstallerError(int exitCode) => exitCode switch
    {
        1602 => StringTable.GetText105(),
        1603 => StringTable.GetText106(),
        1618 => StringTable.GetText107(),
        1638 => StringTable.GetText108(),
        3010 => StringTable.GetText109(),
        _ => StringTable.GetText16()
    };

    /// <summary>
    /// Returns three nulls when the file is missing. Read, regex or parse failures propagate, and
    /// RecordInstallOutcome catches them.
    /// </summary>
    internal static (int? ExitCode, string? Message, string? ProductVersion) ParseLogFile(string path)
    {
        if (!File.Exists(path)) return (null, null, null);
        byte[] bytes;
        // Sharing ReadWrite and Delete lets the log be read while another process still holds it
        // open. The whole file is copied into memory before it is decoded.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var buffer = new MemoryStream()) { file.CopyTo(buffer); bytes = buffer.ToArray(); }
        // A leading FF FE byte pair marks UTF-16 little-endian, so those two bytes are skipped and
        // the rest is decoded as Unicode. Any other file is decoded as UTF-8.
        var text = bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)
            : Encoding.UTF8.GetString(bytes);

        int? exitCode = null;
        string? message = null, productVersion = null;
        // Splitting on newline and trimming a trailing carriage return handles both LF and CRLF
        // endings. Group 1 of each pattern holds the wanted value.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var codeMatch = Regex.Match(line, StringTable.GetText110());
            // The last matching line wins for the code and the message; the product version
            // keeps the first match only.
            if (codeMatch.Success) exitCode = int.Parse(codeMatch.Groups[1].Value);
            var messageMatch = Regex.Match(line, StringTable.GetText111());
            if (messageMatch.Success) message = messageMatch.Groups[1].Value.Trim();
            if (productVersion == null)
            {
                var versionMatch = Regex.Match(line, StringTable.GetText112());
                if (versionMatch.Success) productVersion = versionMatch.Groups[1].Value;
            }
        }

        return (exitCode, message, productVersion);
    }

    /// <summary>
    /// Deletes packages whose version is at or below the running version, keeping newer ones and
    /// names without a parsable version. An error on one file is logged and the loop goes on, while
    /// any other error ends the method with one log line.
    /// </summary>
    internal void RemoveOldVersions()
    {
        try
        {
            var updatesDirectory = Path.Combine(dataDirectory, StringTable.GetText87());
            if (!Directory.Exists(updatesDirectory) || !Version.TryParse(AgentVersion, out var runningVersion)) return;

            var removedCount = 0;
            long freedBytes = 0;
            foreach (var file in Directory.GetFiles(updatesDirectory, StringTable.GetText113()))
            {
                // The version text is the file name without extension, minus as many leading
                // characters as GetText114 has, so that prefix followed by 2.2.1 gives 2.2.1.
                var versionText = Path.GetFileNameWithoutExtension(file)[StringTable.GetText114().Length..];
                // With a running 2.3.0, packages 2.2.1 and 2.3.0 are deleted and 2.4.0 is kept.
                if (!Version.TryParse(versionText, out var packageVersion) || packageVersion > runningVersion) continue;
                // The size is read before the delete and added only when the delete succeeds, so
                // freedBytes counts removed files only.
                var size = new FileInfo(file).Length;
                try { File.Delete(file); removedCount++; freedBytes += size; }
                catch (Exception exc) { WriteLogLine($"{StringTable.GetText115()}{Path.GetFileName(file)}{StringTable.GetText44()}{exc.Message}"); }
            }

            // Integer division reports whole mebibytes, so 5,500,000 freed bytes show as 5.
            if (removedCount > 0) WriteLogLine($"{StringTable.GetText116()}{removedCount}{StringTable.GetText117()}{freedBytes / 1048576}{StringTable.GetText118()}");
        }
        catch (Exception exc) { WriteLogLine($"{StringTable.GetText119()}{exc.Message}"); }
    }

    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0 for the file, using the action GUID built
    /// from GetText120. Any other result or any exception gives false.
    /// </summary>
    private static bool VerifySignature(string filePath)
    {
        var actionId = new Guid(StringTable.GetText120());
        // The path goes to an unmanaged UTF-16 string because WinTrustFileInfo carries it as a
        // pointer.
        nint filePathPtr = Marshal.StringToHGlobalUni(filePath);
        nint fileInfoPtr = IntPtr.Zero;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePathPtr
            };
            // The file-info struct is marshalled into its own unmanaged buffer so that
            // WinTrustData can point at it.
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            // UIChoice 2 asks for no user interface, and UnionChoice 1 selects the file variant,
            // which makes WinVerifyTrust read FileInfo.
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UIChoice = 2u,
                RevocationChecks = 0u,
                UnionChoice = 1u,
                FileInfo = fileInfoPtr,
                ProvFlags = 16u
            };
            return WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData) == 0;
        }
        catch { return false; }
        finally
        {
            // Both unmanaged buffers are freed in finally, so they are released on success, on a
            // failed call and on an exception; fileInfoPtr is checked because allocation may not
            // have happened yet.
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(filePathPtr);
        }
    }

    /// <summary>
    /// Walks the subtree under rootOid with one GETNEXT per row. It returns the rows on a normal
    /// end and null with error set on any failure, so a null result never carries partial rows.
    /// </summary>
    private static List<Variable>? WalkOid(VersionCode version, IPEndPoint target, OctetString community, string rootOid, int timeout, bool retryOnTimeout, out string? error)
    {
        error = null;
        var rows = new List<Variable>();
        var currentOid = new ObjectIdentifier(rootOid);
        // A row whose OID lacks this prefix lies outside the subtree and ends the walk.
        var prefix = rootOid + StringTable.GetText1();
        var attempt = 1;
        // At most 200 rows are read, and reaching the cap without an end is reported as an error
        // below.
        while (rows.Count < 200)
        {
            Variable variable;
            try
            {
                var request = new GetNextRequestMessage(Messenger.NextRequestId, version, community, [new Variable(currentOid)]);
                // Each timeout retry multiplies the base timeout by the attempt number, so with
                // 1500 ms the waits are 1500, 3000, then 4500; attempt resets to 1 after every
                // good row.
                var pdu = request.GetResponse(timeout * attempt, target).Pdu();
                var errorStatus = pdu.ErrorStatus.ToInt32();
                // Error status 2, which SNMP defines as noSuchName, or an empty variable list ends
                // the walk normally. Any other non-zero status is an error.
                if (errorStatus == 2 || pdu.Variables.Count == 0) return rows;
                if (errorStatus != 0)
                {
                    error = $"{rootOid}{StringTable.GetText121()}{errorStatus}";
                    return null;
                }
                variable = pdu.Variables[0];
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                // Retries on timeout happen only when retryOnTimeout is true, and at most three
                // attempts are made in total.
                if (retryOnTimeout && attempt < 3) { attempt++; continue; }
                error = $"{rootOid}{StringTable.GetText122()}{attempt}{StringTable.GetText123()}{rows.Count}{StringTable.GetText124()}";
                return null;
            }
            catch (Exception exc)
            {
                error = $"{rootOid}{StringTable.GetText44()}{exc.GetType().Name}{StringTable.GetText10()}{exc.Message}";
                return null;
            }

            var oidText = variable.Id.ToString().TrimStart('.');
            if (!oidText.StartsWith(prefix, StringComparison.Ordinal)) return rows;
            // A value whose text equals GetText125 also ends the walk, keeping the rows read so
            // far.
            if ((variable.Data.ToString() ?? StringTable.GetText16()) == StringTable.GetText125()) return rows;
            // The returned OID must be greater than the one requested, or the walk could revisit
            // rows without end, so it stops with an error.
            if (variable.Id.CompareTo(currentOid) <= 0)
            {
                error = rootOid + StringTable.GetText126();
                return null;
            }
            // Each kept row becomes the starting point of the next request.
            rows.Add(variable);
            currentOid = variable.Id;
            attempt = 1;
        }

        error = rootOid + StringTable.GetText127();
        return null;
    }

    /// <summary>
    /// Each of the five walks has its own parser, which fills one dictionary keyed by row index,
    /// and only the first three walks pass retry as true. When an error is recorded, nothing is
    /// added to counters and error carries the message.
    /// </summary>
    private static void CollectCounters(VersionCode version, IPEndPoint target, OctetString community, int timeout, bool retryOnTimeout, List<CounterSet> counters, out string? error)
    {
        var state = new SnmpQueryState
        {
            snmpVersion = version,
            endpoint = target,
            community = community,
            timeout = timeout,
            retryOnTimeout = retryOnTimeout,
            deltas = new Dictionary<int, int>(),
            rawValues = new Dictionary<int, int>(),
            totals = new Dictionary<int, int>(),
            ranks = new Dictionary<int, int>(),
            labels = new Dictionary<int, string>(),
            errorMessage = null
        };
        state.WalkSnmpTable(StringTable.GetText128(), true, state.ParseDelta);
        state.WalkSnmpTable(StringTable.GetText129(), true, state.ParseRawValue);
        state.WalkSnmpTable(StringTable.GetText130(), true, state.ParseTotal);
        state.WalkSnmpTable(StringTable.GetText131(), false, state.ParseRank);
        state.WalkSnmpTable(StringTable.GetText132(), false, state.ParseLabel);
        error = state.errorMessage;
        if (state.errorMessage != null) return;

        // Rows are driven by rawValues, so an index seen only in another table is dropped. Missing
        // values become -1 and a missing label becomes GetText16; for example, index 3 with a raw
        // value and a label but no total gets Total -1.
        foreach (var row in state.rawValues)
        {
            counters.Add(new CounterSet
            {
                Index = row.Key,
                RawValue = row.Value,
                Total = state.totals.TryGetValue(row.Key, out var total) ? total : -1,
                Delta = state.deltas.TryGetValue(row.Key, out var delta) ? delta : -1,
                Rank = state.ranks.TryGetValue(row.Key, out var rank) ? rank : -1,
                Label = state.labels.TryGetValue(row.Key, out var label) ? label : StringTable.GetText16()
            });
        }
    }

    private static int GetLastIndex(ObjectIdentifier oid)
    {
        var text = oid.ToString();
        var dot = text.LastIndexOf('.');
        if (dot < 0 || !int.TryParse(text[(dot + 1)..], out var index)) return -1;
        return index;
    }

    /// <summary>
    /// Checks the colour words in a fixed order and returns the first that matches, so text holding
    /// both the first and second words yields the first. String.Contains compares ordinally and so
    /// is case-sensitive, and the result is null for empty text or no match.
    /// </summary>
    private static string FindColorWord(string text)
    {
        if (string.IsNullOrEmpty(text)) return null!;
        if (text.Contains(StringTable.GetText133()) || text.Contains(StringTable.GetText134())) return StringTable.GetText133();
        if (text.Contains(StringTable.GetText135())) return StringTable.GetText135();
        if (text.Contains(StringTable.GetText136())) return StringTable.GetText136();
        // Two words map to one result here, as in the first rule.
        if (text.Contains(StringTable.GetText137()) || text.Contains(StringTable.GetText138())) return StringTable.GetText137();
        return null!;
    }

    /// <summary>
    /// Tries three rules in order: a colour word in the text, then the GetText139 marker, which
    /// gives GetText133, then one letter captured by the GetText140 pattern. The result is null
    /// when no rule matches.
    /// </summary>
    private static string FindSupplyColor(string description)
    {
        if (string.IsNullOrEmpty(description)) return null!;
        var colorWord = FindColorWord(description);
        // A colour word in the description wins before the other rules are tried.
        if (colorWord != null) return colorWord;
        if (description.Contains(StringTable.GetText139())) return StringTable.GetText133();
        var match = Regex.Match(description, StringTable.GetText140());
        if (match.Success)
        {
            var letter = match.Groups[1].Value;
            string? color;
            if (letter == StringTable.GetText141()) color = StringTable.GetText135();
            else if (letter == StringTable.GetText142()) color = StringTable.GetText136();
            else if (letter == StringTable.GetText143()) color = StringTable.GetText137();
            else if (letter == StringTable.GetText144()) color = StringTable.GetText133();
            else color = null;
            // A captured letter outside the four known ones gives null.
            return color!;
        }
        return null!;
    }
}
