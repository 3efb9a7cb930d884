/*
 * Runs an hourly sync cycle as a hosted background service. At start it prepares the payload
 * directory, records the install outcome, removes old versions and runs one poll; it then waits
 * for the top of the next hour and polls once an hour after that. Each poll loads the config,
 * fetches per-device query lists from the server (with retries and a disk cache as fallback),
 * polls the managed devices in parallel through one shared enricher, and builds a payload holding
 * agent identity, discovery ranges, new devices and pending changes. Queued snapshots are sent
 * before the payload is posted. Only a verified response marks devices as known, clears sent
 * changes, applies server histories, sends a status report and applies returned operations.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using DalmeBex.Service;


namespace DeviceSync
{
    public partial class DeviceSyncWorker : BackgroundService
    {
        // ══════════ BACKGROUND SERVICE ══════════

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation(StringTable.GetText273());
            WriteLogLine(StringTable.GetText274());
            // CreateDirectory does nothing when the directory already exists, so repeated starts
            // succeed.
            Directory.CreateDirectory(PayloadDirectory);
            RecordInstallOutcome(null);
            RemoveOldVersions();
            WriteLogLine(StringTable.GetText275());
            // A failure of the first poll is logged as in the loop below, and the next poll runs at
            // the scheduled time.
            try { await PollAndSyncAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                WriteLogLine(StringTable.GetText283() + ex.Message);
                RecordEventOnce(StringTable.GetText284() + ex.Message);
                logger.LogError(ex, StringTable.GetText285());
            }
            // Example: a start at 14:37:20 gives hourStart 14:00 and nextRun 15:00. The wait is
            // 22m40s, logged as 22 because the int cast truncates.
            DateTime now = DateTime.Now;
            DateTime hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            DateTime nextRun = hourStart.AddHours(1);
            TimeSpan wait = nextRun - now;
            WriteLogLine(StringTable.GetText276() + nextRun.ToString(StringTable.GetText277()) + StringTable.GetText31() + (int)wait.TotalMinutes + StringTable.GetText278());
            logger.LogInformation(StringTable.GetText279(), nextRun.ToString(StringTable.GetText277()), (int)wait.TotalMinutes);
            await WaitUntilAsync(nextRun, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await PollAndSyncAsync(stoppingToken);
                    // The next hour boundary is computed after the poll finishes, so a poll's own
                    // running time is absorbed into the wait.
                    DateTime next = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0).AddHours(1);
                    TimeSpan delay = next - DateTime.Now;
                    // Example: a poll ending at 15:59:30 leaves 30 seconds until 16:00, so the
                    // wait becomes a full hour. The log line still names 16:00, but the next poll
                    // starts near 16:59:30.
                    if (delay.TotalMinutes < 1)
                        delay = TimeSpan.FromHours(1);
                    WriteLogLine(StringTable.GetText280() + next.ToString(StringTable.GetText277()) + StringTable.GetText281() + (int)delay.TotalMinutes + StringTable.GetText278());
                    logger.LogInformation(StringTable.GetText282(), next.ToString(StringTable.GetText277()));
                    await WaitUntilAsync(DateTime.Now + delay, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    WriteLogLine(StringTable.GetText283() + ex.Message);
                    RecordEventOnce(StringTable.GetText284() + ex.Message);
                    logger.LogError(ex, StringTable.GetText285());
                    // After a failure the loop retries in five minutes instead of waiting for the
                    // hour. A stop during this delay throws out of the catch block, so the
                    // shutdown log lines below are not written.
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                }
            }
            WriteLogLine(StringTable.GetText286());
            logger.LogInformation(StringTable.GetText287());
        }

        // ══════════ POLLING ══════════

        private async Task PollAndSyncAsync(CancellationToken cancellationToken)
        {
            // A new enricher is created for each poll, so query lists and enriched keys never
            // carry over between polls. It keeps a reference back to this worker.
            var enricher = new DeviceEnricher();
            enricher.worker = this;
            ServiceConfig config = LoadConfig();
            // A missing config or API key ends this poll with only a log line; the next attempt is
            // the next scheduled run.
            if (config == null || string.IsNullOrEmpty(config.ApiKey))
            {
                WriteLogLine(StringTable.GetText239());
                return;
            }
            if (!config.ServerUrl.StartsWith(StringTable.GetText240()))
            {
                WriteLogLine(StringTable.GetText241() + config.ServerUrl);
                return;
            }
            // The fetch below passes ApiKey through UnprotectSecret, while the snapshot and sync
            // calls further down receive config.ApiKey as stored.
            ProtectConfigSecret(config);
            GetHttpClient(config.ProxyServer, config.ProxyUser, config.ProxyPass);
            if (!string.IsNullOrWhiteSpace(config.ProxyServer))
                WriteLogLine(StringTable.GetText242() + config.ProxyServer);
            // Only managed devices are polled and reported; the full config.Devices list is used
            // later to find devices new to the server.
            List<DeviceDto> devices = config.Devices.Where(DeviceFilters.Instance.IsManaged).ToList();
            if (devices.Count == 0)
                WriteLogLine(StringTable.GetText243());
            // Reset to null so the retry loop condition holds on its first pass.
            enricher.oidQueriesByKey = null;
            string authToken = UnprotectSecret(config.ApiKey);
            // Up to three attempts, and only while no query list has arrived; with no managed
            // devices nothing is fetched at all. The loop ends as soon as a call returns a
            // non-null result.
            for (int attemptCount = 1; attemptCount <= 3 && enricher.oidQueriesByKey == null && devices.Count > 0; attemptCount++)
            {
                try
                {
                    enricher.oidQueriesByKey = await FetchOidListsAsync(config.ServerUrl, authToken, devices);
                }
                catch (Exception ex)
                {
                    WriteLogLine(StringTable.GetText244() + attemptCount + StringTable.GetText245() + ex.Message);
                }
                if (enricher.oidQueriesByKey == null && attemptCount < 3)
                {
                    WriteLogLine(StringTable.GetText244() + attemptCount + StringTable.GetText246());
                    // Waits 2 seconds after the first failure and 5 after the second. There is no
                    // wait after the third, so three failures cost about 7 seconds in total.
                    // Cancelling the token ends the wait with an exception.
                    await Task.Delay(attemptCount == 1 ? 2000 : 5000, cancellationToken);
                }
            }
            if (enricher.oidQueriesByKey != null)
            {
                WriteLogLine(StringTable.GetText247() + enricher.oidQueriesByKey.Count + StringTable.GetText248());
                // The fresh list is written to disk so a later poll whose fetch fails can fall
                // back to it.
                SaveOidCache(enricher.oidQueriesByKey);
            }
            else if (devices.Count > 0)
            {
                RecordEventOnce(StringTable.GetText249());
                // This can be null when no cache file exists; polling then goes ahead with no
                // query list.
                enricher.oidQueriesByKey = LoadOidCache();
                if (enricher.oidQueriesByKey != null)
                    WriteLogLine(StringTable.GetText250() + File.GetLastWriteTime(OidCachePath).ToString(StringTable.GetText251()) + StringTable.GetText31() + enricher.oidQueriesByKey.Count + StringTable.GetText252());
                else
                    WriteLogLine(StringTable.GetText253());
                // Devices the cached query list does not cover are logged by model and address; they
                // are still polled below with whatever the cache provides.
                List<DeviceDto> uncovered = devices.Where(enricher.NeedsEnrichment).ToList();
                if (enricher.oidQueriesByKey != null && uncovered.Count > 0)
                    WriteLogLine(StringTable.GetText254() + string.Join(StringTable.GetText48(), uncovered.Select(DeviceFilters.Instance.DescribeDevice)));
            }
            WriteLogLine(StringTable.GetText255() + devices.Count + StringTable.GetText256());
            // resultCache is emptied before any device is polled in this cycle.
            resultCache.Clear();
            // A concurrent dictionary serves as a set (byte values unused), because the parallel
            // EnrichDevice calls add keys at the same time.
            enricher.enrichedKeys = new ConcurrentDictionary<string, byte>();
            // At most ten devices are polled at once; EnrichDevice runs on pool threads, so
            // anything it touches on the shared enricher must tolerate concurrent access.
            Parallel.ForEach(devices, new ParallelOptions { MaxDegreeOfParallelism = 10 }, enricher.EnrichDevice);
            // Saving after polling keeps the polled device data even if the post below fails.
            SaveConfig(config);
            string hostName = Dns.GetHostName();
            // This table value stays in place when the DNS lookup throws or no address passes
            // IsInternetworkAddress.
            string agentIp = StringTable.GetText16();
            try
            {
                // Takes the first host address that passes the filter. The empty catch below keeps
                // DNS failures from ending the poll.
                agentIp = Dns.GetHostAddresses(hostName).FirstOrDefault(DeviceFilters.Instance.IsInternetworkAddress)?.ToString() ?? StringTable.GetText16();
            }
            catch { }
            var payload = new SyncPayload
            {
                AgentVersion = DeviceSyncWorker.AgentVersion,
                Timestamp = DateTime.Now.ToString(StringTable.GetText89()),
                AgentIp = agentIp,
                AgentHostname = hostName,
                UpdateStatus = LoadState(),
                Devices = devices.Select(enricher.ToSyncDevice).ToList()
            };
            // Configured ranges take precedence; only when none are set are ranges derived from
            // the up, non-loopback IPv4 interfaces.
            List<string> ranges = config.DiscoveryRanges;
            if (ranges == null || ranges.Count == 0)
            {
                ranges = new List<string>();
                try
                {
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            continue;
                        foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                                continue;
                            // Each entry repeats the first three octets twice with fixed table
                            // text around them; the fourth octet is dropped. Two addresses in one
                            // x.y.z block therefore yield duplicate entries, since nothing removes
                            // duplicates.
                            string[] parts = address.Address.ToString().Split('.');
                            // Addresses whose first octet equals this table value are skipped.
                            if (parts[0] == StringTable.GetText257())
                                continue;
                            ranges.Add(parts[0] + StringTable.GetText1() + parts[1] + StringTable.GetText1() + parts[2] + StringTable.GetText258()
                                + parts[0] + StringTable.GetText1() + parts[1] + StringTable.GetText1() + parts[2] + StringTable.GetText259());
                        }
                    }
                }
                catch { }
            }
            payload.DiscoveryRanges = ranges;
            // Drawn from config.Devices rather than the managed list, so unmanaged devices the
            // server does not yet know are also sent.
            List<DeviceDto> newDevices = config.Devices.Where(DeviceFilters.Instance.IsUnknownToServer).ToList();
            if (newDevices.Count > 0)
            {
                payload.NewDevices = newDevices;
                WriteLogLine(StringTable.GetText260() + newDevices.Count + StringTable.GetText261());
            }
            // The returned pairs are kept so that only these changes are cleared once the server
            // verifies the post.
            List<KeyValuePair<DeviceDto, string>> managedChanges = BuildSyncBatch(config, payload);
            if (managedChanges.Count > 0)
                WriteLogLine(StringTable.GetText260() + managedChanges.Count + StringTable.GetText262());
            await SendQueuedSnapshotsAsync(config.ServerUrl, config.ApiKey, true);
            WriteLogLine(StringTable.GetText263() + config.ServerUrl + StringTable.GetText264());
            var (verified, operations, histories) = await PostSyncAsync(config.ServerUrl, config.ApiKey, payload);
            if (!verified)
            {
                // On an unverified post the payload is written locally. ServerKnown flags and
                // managed changes are left untouched, so the next poll sends them again.
                WriteSyncSnapshot(payload);
                WriteLogLine(StringTable.GetText271());
                RecordEventOnce(StringTable.GetText272());
                return;
            }
            // Both lists are marked, because newDevices can include devices outside the managed
            // list.
            foreach (DeviceDto device in devices)
                device.ServerKnown = true;
            foreach (DeviceDto device in newDevices)
                device.ServerKnown = true;
            ClearSentManagedChanges(managedChanges);
            // Saved so the ServerKnown flags and cleared changes persist before the histories are
            // applied.
            SaveConfig(config);
            // Server histories are applied only when the response holds a JSON array. Entries
            // without an address or with no matching polled device are skipped. Each field is
            // overwritten only when present with the expected JSON kind, so missing fields keep
            // their local values.
            if (histories.HasValue && histories.Value.ValueKind == JsonValueKind.Array)
            {
                int updated = 0;
                foreach (JsonElement item in histories.Value.EnumerateArray())
                {
                    // A fresh matcher carries each entry's address, and its MatchesAddress method
                    // serves as the predicate that finds the polled device.
                    var matcher = new DeviceIpMatcher();
                    matcher.targetAddress = item.TryGetProperty(StringTable.GetText27(), out JsonElement ip) ? ip.GetString() : null;
                    if (matcher.targetAddress == null) continue;
                    // Only polled (managed) devices can match; entries for other devices are
                    // ignored.
                    DeviceDto device = devices.FirstOrDefault(matcher.MatchesAddress);
                    if (device == null) continue;
                    if (item.TryGetProperty(StringTable.GetText265(), out JsonElement total) && total.ValueKind == JsonValueKind.Number)
                        device.PageCountTotal = total.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText266(), out JsonElement bw) && bw.ValueKind == JsonValueKind.Number)
                        device.PageCountBw = bw.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText267(), out JsonElement color) && color.ValueKind == JsonValueKind.Number)
                        device.PageCountColor = color.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText53(), out JsonElement black) && black.ValueKind == JsonValueKind.Number)
                        device.TonerBlack = black.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText54(), out JsonElement cyan) && cyan.ValueKind == JsonValueKind.Number)
                        device.TonerCyan = cyan.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText55(), out JsonElement magenta) && magenta.ValueKind == JsonValueKind.Number)
                        device.TonerMagenta = magenta.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText56(), out JsonElement yellow) && yellow.ValueKind == JsonValueKind.Number)
                        device.TonerYellow = yellow.GetInt32();
                    if (item.TryGetProperty(StringTable.GetText57(), out JsonElement waste) && waste.ValueKind == JsonValueKind.String)
                        device.WasteToner = waste.GetString();
                    // Counts every matched entry, even one whose fields were all absent or of the
                    // wrong kind.
                    updated++;
                }
                if (updated > 0)
                {
                    // The config is saved again only when at least one entry matched a device.
                    SaveConfig(config);
                    WriteLogLine(StringTable.GetText268() + updated + StringTable.GetText269());
                }
            }
            WriteLogLine(StringTable.GetText270());
            // The status report is sent even when the response carried no operations.
            await SendStatusReportAsync(config, operations);
            // Operations run last, after histories are saved and the status report is sent.
            if (operations.HasValue)
                await ApplyOperationsAsync(config, operations.Value);
        }
    }
}
