/*
 * Applies the operation flags that a sync answer from the server carries, and reports results back
 * to that server. ApplyOperationsAsync reads the answer's root object and runs its parts in a
 * fixed order: managed flags first, then an optional SNMP rescan of address ranges that adds,
 * saves and posts newly found devices, then an optional diagnose of one address, then an optional
 * update command. Results travel through PostSyncAsync, which also hands back the answer's
 * operations and histories, while TrySyncAsync posts to the same path and gives only success or
 * failure. SendStatusReportAsync turns the saved state file into a status report and deletes the
 * file once the server accepts it. WaitForInstallerResultAsync polls that same saved state through
 * LoadState and SaveState until the installer log yields an exit code.
 */
#region Using directives

using DalmeBex.Service;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

#endregion

namespace DeviceSync
{
    public partial class DeviceSyncWorker : BackgroundService
    {
        /// <summary>
        /// Each step reads its own property from root and does nothing when that property is absent
        /// or of the wrong kind. A missing discovery or diagnose entry therefore never blocks the
        /// update command that follows.
        /// </summary>
        private async Task ApplyOperationsAsync(ServiceConfig config, System.Text.Json.JsonElement root)
        {
            // Runs before the rescan, so the managed flags are already applied when the device
            // list is compared against new candidates.
            ApplyManagedFlags(config, root);

            // Periodic IP range rescan — adds new devices, POSTs newly-found to cloud
            if (root.TryGetProperty(Localization.StringTable.GetText338(), out var discEl) && discEl.GetBoolean()
                && root.TryGetProperty(Localization.StringTable.GetText339(), out var rngEl))
            {
                var ranges = (rngEl.GetString() ?? Localization.StringTable.GetText16()).Split(',')
                    .Select(r => r.Trim()).Where(r => r.Contains('-')).ToList();

                // Holds devices found in every range of this pass, so they can be appended, saved
                // and posted together once the pass ends.
                var newDevices = new List<DeviceDto>();
                foreach (var range in ranges)
                {
                    // An entry with more than one '-' splits into more than two parts and is
                    // skipped without a log line.
                    var parts = range.Split('-');
                    if (parts.Length != 2) continue;
                    // A parse failure on either end throws here and is caught at the bottom of
                    // this try, which logs it and moves on to the next range.
                    try
                    {
                        var startIp = System.Net.IPAddress.Parse(parts[0].Trim());
                        var endIp   = System.Net.IPAddress.Parse(parts[1].Trim());
                        // Ranges whose start or end IsPrivateAddress rejects are logged and
                        // skipped whole, so no address in them is probed.
                        if (!IsPrivateAddress(startIp) || !IsPrivateAddress(endIp))
                        { WriteLogLine(Localization.StringTable.GetText340() + parts[0] + Localization.StringTable.GetText232() + parts[1] + Localization.StringTable.GetText341()); continue; }

                        WriteLogLine(Localization.StringTable.GetText342() + parts[0] + Localization.StringTable.GetText232() + parts[1]);

                        var first = BitConverter.ToUInt32(startIp.GetAddressBytes().Reverse().ToArray(), 0);
                        var last = BitConverter.ToUInt32(endIp.GetAddressBytes().Reverse().ToArray(), 0);

                        // The bounds are inclusive. If the start is numerically above the end, the
                        // loop body never runs and nothing is probed.
                        for (var ip = first; ip <= last; ip++)
                        {
                            // Reverses the conversion above, turning the integer back into the
                            // four address bytes in network order.
                            var bytes = BitConverter.GetBytes(ip).Reverse().ToArray();
                            var candidate = new System.Net.IPAddress(bytes).ToString();

                            // Skip if already in the device list
                            if (config.Devices.Any(d => d.Ip == candidate)) continue;

                            // Any failure for one candidate is swallowed, so a single unreachable
                            // or malformed host never ends the scan.
                            try
                            {
                                var ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(candidate), 161);
                                // Tries each version in SnmpVersions in order on port 161, with a
                                // 1000 ms timeout per request. A timeout or error throws, is
                                // swallowed, and the next version is tried.
                                foreach (var ver in SnmpVersions)
                                {
                                    try
                                    {
                                        var resp = Lextm.SharpSnmpLib.Messaging.Messenger.Get(ver, ep,
                                            new Lextm.SharpSnmpLib.OctetString(Localization.StringTable.GetText40()),
                                            new System.Collections.Generic.List<Lextm.SharpSnmpLib.Variable>
                                            {
                                                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(Localization.StringTable.GetText41())),
                                                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(Localization.StringTable.GetText343())),
                                                new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(Localization.StringTable.GetText344())),
                                            }, 1000);
                                        // The first version that returns any variables ends the
                                        // version loop through the break below. This holds even
                                        // when model and serial both filter to null, and in that
                                        // case the host is not added.
                                        if (resp.Count > 0)
                                        {
                                            // Variables are read by position in request order, so
                                            // the second and third requested OIDs give model and
                                            // serial when present.
                                            var model = resp.Count > 1 ? resp[1].Data.ToString() : null;
                                            var serial = resp.Count > 2 ? resp[2].Data.ToString() : null;
                                            // Values equal to either of the two placeholder
                                            // strings count as no value at all.
                                            if (model == Localization.StringTable.GetText209() || model == Localization.StringTable.GetText210()) model = null;
                                            if (serial == Localization.StringTable.GetText209() || serial == Localization.StringTable.GetText210()) serial = null;
                                            if (model != null || serial != null)
                                            {
                                                // New devices start unmanaged. Any SNMP version
                                                // other than V1 is recorded as 2.
                                                newDevices.Add(new DeviceDto
                                                {
                                                    Ip           = candidate,
                                                    Model        = model,
                                                    Serial       = serial,
                                                    Managed      = false,
                                                    SnmpVersion  = (ver == Lextm.SharpSnmpLib.VersionCode.V1) ? 1 : 2,
                                                });
                                                WriteLogLine(Localization.StringTable.GetText345() + candidate + Localization.StringTable.GetText232() + model);
                                            }
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex) { WriteLogLine(Localization.StringTable.GetText346() + ex.Message); }
                }

                // Devices are added and saved before the post, so they persist even when the
                // server cannot be reached.
                if (newDevices.Count > 0)
                {
                    config.Devices.AddRange(newDevices);
                    SaveConfig(config);
                    WriteLogLine(Localization.StringTable.GetText342() + newDevices.Count + Localization.StringTable.GetText347());

                    try
                    {
                        // Resolution failures fall back to the default address string, and only
                        // the first IPv4 address of the host is reported.
                        var hostName = System.Net.Dns.GetHostName();
                        var firstIp = Localization.StringTable.GetText16();
                        try
                        {
                            firstIp = System.Net.Dns.GetHostAddresses(hostName)
                                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString()
                                ?? Localization.StringTable.GetText16();
                        }
                        catch { }
                        // Devices stays empty, so this post carries only the newly found devices.
                        var discoveryPayload = new SyncPayload
                        {
                            AgentVersion   = AgentVersion,
                            Timestamp      = DateTime.Now.ToString(Localization.StringTable.GetText89()),
                            AgentIp        = firstIp,
                            AgentHostname  = hostName,
                            Devices        = new List<SyncDevice>(),
                            NewDevices     = newDevices,
                        };
                        // The flag is set and saved a second time only after the server accepts
                        // the post. A failed post leaves the devices saved but not marked as known
                        // to the server.
                        var (ok, _, _) = await PostSyncAsync(config.ServerUrl, config.ApiKey, discoveryPayload);
                        if (ok)
                        {
                            foreach (var device in newDevices) device.ServerKnown = true;
                            SaveConfig(config);
                            WriteLogLine(Localization.StringTable.GetText342() + newDevices.Count + Localization.StringTable.GetText348());
                        }
                        else
                        {
                            WriteLogLine(Localization.StringTable.GetText349());
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogLine(Localization.StringTable.GetText350() + ex.Message);
                    }
                }
                else
                    WriteLogLine(Localization.StringTable.GetText351());
            }

            // Only a non-empty JSON string triggers a diagnose, so null, numbers and empty strings
            // are ignored.
            var diagnoseIp = root.TryGetProperty(Localization.StringTable.GetText352(), out var diagnoseEl) && diagnoseEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? diagnoseEl.GetString() : null;
            if (!string.IsNullOrEmpty(diagnoseIp))
            {
                var device = config.Devices.FirstOrDefault(d => d.Ip == diagnoseIp);
                // An address not in the device list still gets an answer: a result with null model
                // and serial, empty live data, and one fixed placeholder history row.
                if (device == null)
                {
                    WriteLogLine(Localization.StringTable.GetText353() + diagnoseIp + Localization.StringTable.GetText354());
                    var snapshot = new List<Dictionary<string, object?>>
                    {
                        new Dictionary<string, object?>
                        {
                            [Localization.StringTable.GetText199()] = Localization.StringTable.GetText355(), [Localization.StringTable.GetText201()] = 0,
                            [Localization.StringTable.GetText202()] = Localization.StringTable.GetText356(),
                            [Localization.StringTable.GetText206()] = 0L,
                        }
                    };
                    var errPayload = new SyncPayload
                    {
                        AgentVersion   = AgentVersion,
                        Timestamp      = DateTime.Now.ToString(Localization.StringTable.GetText89()),
                        Devices        = new List<SyncDevice>(),
                        DiagnoseResult = new Dictionary<string, object?>
                        {
                            [Localization.StringTable.GetText357()] = diagnoseIp,
                            [Localization.StringTable.GetText358()] = null,
                            [Localization.StringTable.GetText359()] = null,
                            [Localization.StringTable.GetText201()] = new Dictionary<string, object?>(),
                            [Localization.StringTable.GetText360()] = snapshot,
                        },
                    };
                    // The outcome of this post is not checked, so a failed send is only logged
                    // inside PostSyncAsync.
                    await PostSyncAsync(config.ServerUrl, config.ApiKey, errPayload);
                }
                else
                {
                    WriteLogLine(Localization.StringTable.GetText361() + diagnoseIp + Localization.StringTable.GetText264());
                    // The stored SNMP version and model are passed on, and the history rows come
                    // back through the out parameter next to the live values.
                    var liveData = QueryDeviceInfo(diagnoseIp, device.SnmpVersion, device.Model, out var histData);
                    // Each history row is read by four fixed keys for the log line.
                    foreach (var row in histData)
                        WriteLogLine(Localization.StringTable.GetText362() + row[Localization.StringTable.GetText199()] +
                            Localization.StringTable.GetText44() + row[Localization.StringTable.GetText201()] +
                            Localization.StringTable.GetText363() + row[Localization.StringTable.GetText202()] +
                            Localization.StringTable.GetText31() + row[Localization.StringTable.GetText206()] + Localization.StringTable.GetText364());
                    var histPayload = new SyncPayload
                    {
                        AgentVersion   = AgentVersion,
                        Timestamp      = DateTime.Now.ToString(Localization.StringTable.GetText89()),
                        Devices        = new List<SyncDevice>(),
                        DiagnoseResult = new Dictionary<string, object?>
                        {
                            [Localization.StringTable.GetText357()] = diagnoseIp,
                            [Localization.StringTable.GetText358()] = device.Model,
                            [Localization.StringTable.GetText359()] = device.Serial,
                            [Localization.StringTable.GetText201()] = liveData,
                            [Localization.StringTable.GetText360()] = histData,
                        },
                    };
                    // As in the branch above, the post result is ignored. The log line that
                    // follows is written even if the send failed.
                    await PostSyncAsync(config.ServerUrl, config.ApiKey, histPayload);
                    WriteLogLine(Localization.StringTable.GetText365() + liveData.Count + Localization.StringTable.GetText366());
                }
            }

            // The update command must be a JSON object, and any other kind is ignored.
            if (root.TryGetProperty(Localization.StringTable.GetText367(), out var cmdEl) && cmdEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                try { await InstallUpdateAsync(config, cmdEl); }
                catch (Exception ex)
                {
                    WriteLogLine(Localization.StringTable.GetText368() + ex.Message);
                    // The version is read from the command itself, since the install attempt threw
                    // before it could record anything.
                    var version = cmdEl.TryGetProperty(Localization.StringTable.GetText300(), out var versionEl)
                        ? versionEl.GetString() ?? Localization.StringTable.GetText16()
                        : Localization.StringTable.GetText16();
                    // A failure state is saved only when the command named a version, so a command
                    // without one is just logged.
                    if (version != Localization.StringTable.GetText16())
                        SaveState(version, Localization.StringTable.GetText369(), Localization.StringTable.GetText370() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Polls up to 30 times, waiting PollTimeout before each check, so the longest wait is 30 ×
        /// PollTimeout. It stops early once the saved state no longer matches this version and
        /// pending marker, which lets a newer request or result cancel this wait.
        /// </summary>
        private async Task WaitForInstallerResultAsync(string version, string logPath)
        {
            try
            {
                // Each attempt waits first, so even an immediate exit code is seen only after one
                // PollTimeout.
                for (var attempt = 0; attempt < 30; attempt++)
                {
                    await Task.Delay(PollTimeout);

                    var state = LoadState();
                    // LoadState may return null, and that ends the wait as well.
                    if (state == null || state.Version != version || state.Result != Localization.StringTable.GetText99()) return;

                    var (exitCode, message, productVersion) = ParseLogFile(logPath);
                    // The log may not hold an exit code yet, so it is checked again on the next
                    // attempt.
                    if (!exitCode.HasValue) continue;

                    var statusMessage = BuildStatusMessage(exitCode, message, productVersion);
                    // Overwrites the waiting state with the built message under the same marker,
                    // as RecordInstallOutcome writes it when the log already holds an exit code. The
                    // return ends the wait, so only one result is written.
                    SaveState(version, Localization.StringTable.GetText99(), statusMessage);
                    WriteLogLine(Localization.StringTable.GetText97() + version + Localization.StringTable.GetText371() + statusMessage);
                    return;
                }

                // Reached only after all 30 attempts passed with the state still pending and no
                // exit code in the log.
                WriteLogLine(Localization.StringTable.GetText97() + version + Localization.StringTable.GetText372() + 30 + Localization.StringTable.GetText373());
            }
            catch (Exception ex)
            {
                WriteLogLine(Localization.StringTable.GetText97() + version + Localization.StringTable.GetText374() + ex.Message);
            }
        }

        /// <summary>
        /// Sends a status report when a state file exists or the server sets the force flag. The
        /// file is read and trimmed, and its text up to the first '|' is sent in the status, with
        /// the rest used as the event text.
        /// </summary>
        private async Task SendStatusReportAsync(ServiceConfig config, System.Text.Json.JsonElement? operations)
        {
            // Only a JSON true counts; the string "true" or a number does not force a report.
            var force = operations.HasValue && operations.Value.ValueKind == System.Text.Json.JsonValueKind.Object
                && operations.Value.TryGetProperty(Localization.StringTable.GetText375(), out var forceEl)
                && forceEl.ValueKind == System.Text.Json.JsonValueKind.True;

            string? fileContent = null;
            try
            {
                // The file is read once here, and a read failure is logged and treated as if no
                // file existed.
                if (File.Exists(StatePath))
                    fileContent = File.ReadAllText(StatePath).Trim();
            }
            catch (Exception ex)
            {
                WriteLogLine(Localization.StringTable.GetText376() + ex.Message);
            }

            // Without a state file or a force flag there is nothing to report, so no request is
            // made.
            if (!force && fileContent == null) return;

            // Splits at the first '|' only. For example, "A|b|c" gives the status "A" and the
            // detail "b|c", and a file without '|' has no detail.
            var parts = (fileContent ?? Localization.StringTable.GetText16()).Split('|', 2);
            var detail = parts.Length > 1 ? parts[1] : null;
            // Forced reports use one of two forced texts, choosing by whether a detail exists.
            // Unforced reports send the detail itself, or a fallback text when the file holds no
            // '|'.
            var eventText = force
                ? (detail != null ? Localization.StringTable.GetText379() + detail : Localization.StringTable.GetText378())
                : detail ?? Localization.StringTable.GetText377();

            // The queued file count is always sent, while the file's status part is added only
            // when a file was read.
            var status = new Dictionary<string, object?>
            {
                [Localization.StringTable.GetText380()] = CountQueuedFiles(),
            };
            if (fileContent != null)
                status[Localization.StringTable.GetText381()] = parts[0];

            // The report also carries the host name, the agent version, and a tail of the log file
            // in dataDirectory.
            var payload = new Dictionary<string, object?>
            {
                [Localization.StringTable.GetText382()] = System.Net.Dns.GetHostName(),
                [Localization.StringTable.GetText383()] = AgentVersion,
                [Localization.StringTable.GetText384()] = Localization.StringTable.GetText385(),
                [Localization.StringTable.GetText386()] = eventText,
                [Localization.StringTable.GetText387()] = status,
                [Localization.StringTable.GetText388()] = ReadLogTail(Path.Combine(dataDirectory, Localization.StringTable.GetText5()), 400, 200_000),
            };

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, config.ServerUrl.TrimEnd('/') + Localization.StringTable.GetText389());
                request.Headers.Add(Localization.StringTable.GetText290(), UnprotectSecret(config.ApiKey));
                request.Content = JsonContent.Create(payload);
                var response = await SharedHttpClient.SendAsync(request);
                // On a rejected response the state file is kept, so the same state is reported
                // again on a later call.
                if (!response.IsSuccessStatusCode)
                {
                    WriteLogLine(Localization.StringTable.GetText390() + (int)response.StatusCode + Localization.StringTable.GetText391());
                    return;
                }

                // The file is deleted only after the server accepts the report. This keeps one
                // state from being lost or sent twice, and a delete failure is just logged.
                if (fileContent != null)
                {
                    try { File.Delete(StatePath); }
                    catch (Exception ex) { WriteLogLine(Localization.StringTable.GetText392() + ex.Message); }
                }
                WriteLogLine(Localization.StringTable.GetText393() + eventText + Localization.StringTable.GetText311());
            }
            catch (Exception ex)
            {
                WriteLogLine(Localization.StringTable.GetText394() + ex.Message + Localization.StringTable.GetText391());
            }
        }

        /// <summary>
        /// Sends to the same path as PostSyncAsync but ignores the response body. logFailures only
        /// controls logging, not the returned value.
        /// </summary>
        private async Task<bool> TrySyncAsync(string apiKey, string serverUrl, SyncPayload payload, bool logFailures)
        {
            try
            {
                // Unprotecting the key runs inside the try, so a failure to unprotect it returns
                // false instead of throwing.
                var token = UnprotectSecret(apiKey);
                var request = new HttpRequestMessage(HttpMethod.Post, serverUrl.TrimEnd('/') + Localization.StringTable.GetText395());
                request.Headers.Add(Localization.StringTable.GetText290(), token);
                request.Content = JsonContent.Create(payload);
                var response = await SharedHttpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                    return true;
                if (logFailures)
                    WriteLogLine(Localization.StringTable.GetText396() + response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                if (logFailures)
                    WriteLogLine(Localization.StringTable.GetText397() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Posts the payload to the sync path, as TrySyncAsync does. On success it returns the
        /// answer's "operations" object and "histories" array (null where the answer has none).
        /// </summary>
        private async Task<(bool ok, System.Text.Json.JsonElement? operations, System.Text.Json.JsonElement? histories)> PostSyncAsync(string serverUrl, string? apiKey, SyncPayload payload)
        {
            // Every failure returns (false, null, null), including a body that does not parse
            // after a successful status code.
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, serverUrl.TrimEnd('/') + Localization.StringTable.GetText395());
                request.Headers.Add(Localization.StringTable.GetText290(), UnprotectSecret(apiKey));
                request.Content = JsonContent.Create(payload);
                var response = await SharedHttpClient!.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    WriteLogLine(Localization.StringTable.GetText396() + response.StatusCode);
                    return (false, null, null);
                }
                var text = await response.Content.ReadAsStringAsync();
                // An empty or whitespace body counts as success with no operations or histories,
                // because the default element's kind is not Object.
                var root = string.IsNullOrWhiteSpace(text) ? default : System.Text.Json.JsonDocument.Parse(text).RootElement;
                System.Text.Json.JsonElement? operations = null, histories = null;
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // Each part is returned only when it has the expected JSON kind: an object for
                    // operations and an array for histories.
                    if (root.TryGetProperty(Localization.StringTable.GetText398(), out var ops) && ops.ValueKind == System.Text.Json.JsonValueKind.Object) operations = ops;
                    if (root.TryGetProperty(Localization.StringTable.GetText399(), out var hist) && hist.ValueKind == System.Text.Json.JsonValueKind.Array) histories = hist;
                }
                return (true, operations, histories);
            }
            catch (Exception ex)
            {
                WriteLogLine(Localization.StringTable.GetText397() + ex.Message);
                return (false, null, null);
            }
        }
    }
}
