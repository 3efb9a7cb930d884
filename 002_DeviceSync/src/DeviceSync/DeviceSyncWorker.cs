/*
 * Polls networked devices over SNMP and keeps its working files (daily logs, a state file, an OID
 * result cache and a payload folder) under one folder in the common application data directory.
 * QueryDeviceOids finds a device's SNMP version when it is unknown, reads each configured OID and
 * retries timed-out ones, merges a ScanDevice report into one flat string dictionary, and sets the
 * device status. ApplyManagedFlags takes managed flags from a JSON document and saves the config
 * when a flag changes. BuildSyncBatch and ClearSentManagedChanges work as a pair around one send.
 * Failures are logged through WriteLogLine, which never throws.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Localization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalmeBex.Service;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DeviceSync;

public partial class DeviceSyncWorker : BackgroundService
{
    private readonly ILogger<DeviceSyncWorker> logger;
    private readonly string dataDirectory;
    private readonly string ConfigPath;
    private readonly string PayloadDirectory;

    public static readonly string AgentVersion = BuildVersionString();

    private static string BuildVersionString()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v != null
            ? $"{v.Major}{StringTable.GetText1()}{v.Minor}{StringTable.GetText1()}{v.Build}"
            : StringTable.GetText0();
    }
    private static TimeSpan SyncInterval = TimeSpan.FromMinutes(5);
    private HttpClient? SharedHttpClient;
    private string? SharedHttpClientKey;
    private Dictionary<string, Dictionary<string, string>> resultCache = new();
    /// <summary>
    /// Serializes log appends only among callers on this instance; another worker instance has its
    /// own lock object.
    /// </summary>
    private readonly object fileLock = new();

    /// <summary>
    /// The order sets the probe order in QueryDeviceOids: V2 is tried before V1.
    /// </summary>
    private static readonly VersionCode[] SnmpVersions = { VersionCode.V2, VersionCode.V1 };
    private static Func<string> HostNameProvider = Dns.GetHostName;
    private const int MaxRetryCount = 8;
    private const int ProbeTimeoutMs = 5000;
    private const int RequestTimeoutMs = 20000;
    private const int SessionTimeoutMs = 90000;
    private const int RetryDelayMs = 3000;
    private const int BackoffDelayMs = 8000;
    internal static TimeSpan PollTimeout = TimeSpan.FromSeconds(30);
    internal const int PollTimeoutSeconds = 30;

    /// <summary>
    /// Sets the library-wide OctetString.DefaultEncoding before any instance exists. Every
    /// OctetString built afterwards in the process uses it, including the community string in
    /// QueryDeviceOids.
    /// </summary>
    static DeviceSyncWorker()
    {
        OctetString.DefaultEncoding = LenientUtf8Encoding.Instance;
    }

    /// <summary>
    /// Only derives paths from CommonApplicationData and the GetText2 folder name; no directory is
    /// created here.
    /// </summary>
    public DeviceSyncWorker(ILogger<DeviceSyncWorker> logger)
    {
        this.logger = logger;
        dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetText2());
        ConfigPath = Path.Combine(dataDirectory, StringTable.GetText3());
        PayloadDirectory = Path.Combine(dataDirectory, StringTable.GetText4());
    }

    /// <summary>
    /// Writes one file per day, named from the GetText6 prefix, today's date in GetText7 format and
    /// the GetText8 suffix. The directory is created on every call, so logging keeps working if it
    /// was deleted. After each append, files matching GetText12 whose creation time is more than
    /// seven days old are deleted, outside the lock. Every exception is swallowed, so callers can
    /// log from catch blocks without a new failure.
    /// </summary>
    private void WriteLogLine(string message)
    {
        try
        {
            var logDir = Path.Combine(dataDirectory, StringTable.GetText5());
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, StringTable.GetText6() + DateTime.Now.ToString(StringTable.GetText7()) + StringTable.GetText8());
            lock (fileLock)
            {
                var logLine = DateTime.Now.ToString(StringTable.GetText9()) + StringTable.GetText10() + message;
                File.AppendAllText(logPath, logLine + StringTable.GetText11());
            }
            foreach (var f in Directory.GetFiles(logDir, StringTable.GetText12()))
            {
                if (File.GetCreationTime(f) < DateTime.Now.AddDays(-7))
                    try { File.Delete(f); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns 0 both when the payload folder is missing and when listing it fails; the failure is
    /// logged.
    /// </summary>
    private int CountQueuedFiles()
    {
        try
        {
            return Directory.Exists(PayloadDirectory) ? Directory.GetFiles(PayloadDirectory, StringTable.GetText13()).Length : 0;
        }
        catch (Exception ex)
        {
            WriteLogLine(StringTable.GetText14() + ex.Message);
            return 0;
        }
    }

    private string StatePath => Path.Combine(dataDirectory, StringTable.GetText15());

    /// <summary>
    /// The state file holds a head part, then a separator, then an event list split by GetText19.
    /// Events are added once each, in order, and the head is kept as first written. A missing or
    /// empty file gets a fresh timestamp head.
    /// </summary>
    private void RecordEventOnce(string eventName)
    {
        try
        {
            var content = File.Exists(StatePath) ? File.ReadAllText(StatePath).Trim() : StringTable.GetText16();
            if (content.Length == 0)
            {
                File.WriteAllText(StatePath, DateTime.Now.ToString(StringTable.GetText17()) + StringTable.GetText18() + eventName);
                return;
            }

            // Splits only at the first '|', so an event list that contains '|' stays whole in
            // parts[1].
            var parts = content.Split('|', 2, StringSplitOptions.None);
            var events = parts.Length > 1 ? parts[1] : StringTable.GetText16();
            // Duplicates are not appended. Once the list is longer than 300 characters, no new
            // events are recorded at all.
            if (events.Split(StringTable.GetText19(), StringSplitOptions.None).Contains(eventName) || events.Length > 300)
                return;

            File.WriteAllText(StatePath, parts[0] + StringTable.GetText18() + (events.Length > 0 ? events + StringTable.GetText19() : StringTable.GetText16()) + eventName);
        }
        catch (Exception ex)
        {
            WriteLogLine(StringTable.GetText20() + ex.Message);
        }
    }

    /// <summary>
    /// Reads yesterday's file, then today's, each preceded by a header line; a read error becomes a
    /// single line. Files are opened with ReadWrite and Delete sharing, so appends or pruning by
    /// WriteLogLine do not block the read. Header lines count toward maxLines.
    /// </summary>
    internal static string ReadLogTail(string directory, int maxLines = 400, int maxChars = 200000)
    {
        var lines = new List<string>();
        foreach (var day in new[] { DateTime.Now.AddDays(-1), DateTime.Now })
        {
            var file = Path.Combine(directory, StringTable.GetText6() + day.ToString(StringTable.GetText7()) + StringTable.GetText8());
            if (File.Exists(file))
            {
                try
                {
                    using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    lines.Add(StringTable.GetText21() + Path.GetFileName(file) + StringTable.GetText22());
                    string? row;
                    while ((row = sr.ReadLine()) != null) lines.Add(row);
                }
                catch (Exception ex) { lines.Add(StringTable.GetText21() + Path.GetFileName(file) + StringTable.GetText23() + ex.Message + StringTable.GetText22()); }
            }
        }
        if (lines.Count == 0) return StringTable.GetText24();
        // Example: 500 collected lines with maxLines 400 skip the first 100. If the joined text is
        // then 250000 characters, only its last 200000 are returned, which can cut the first kept
        // line partway.
        var tail = string.Join(StringTable.GetText11(), lines.Skip(Math.Max(0, lines.Count - maxLines)));
        return tail.Length > maxChars ? tail[^maxChars..] : tail;
    }

    /// <summary>
    /// Reads the array under the GetText25 property. Entries that are not objects, or whose
    /// GetText26 value is not a JSON boolean, are skipped. The config is saved once, after all
    /// entries, and only if some device changed.
    /// </summary>
    private void ApplyManagedFlags(ServiceConfig config, JsonElement root)
    {
        if (!root.TryGetProperty(StringTable.GetText25(), out var devices) || devices.ValueKind != JsonValueKind.Array)
            return;

        var changed = false;
        foreach (var item in devices.EnumerateArray())
        {
            var matcher = new DeviceSerialMatcher();
            if (item.ValueKind != JsonValueKind.Object) continue;
            if (!item.TryGetProperty(StringTable.GetText26(), out var managedProp) ||
                (managedProp.ValueKind != JsonValueKind.True && managedProp.ValueKind != JsonValueKind.False))
            {
                continue;
            }

            bool managed = managedProp.GetBoolean();
            matcher.targetAddress = item.TryGetProperty(StringTable.GetText27(), out var addressProp) && addressProp.ValueKind == JsonValueKind.String
                ? addressProp.GetString()
                : null;
            matcher.targetSerial = item.TryGetProperty(StringTable.GetText28(), out var serialProp) && serialProp.ValueKind == JsonValueKind.String
                ? serialProp.GetString()
                : null;

            // Matching by serial is tried first, and only for values that pass IsUsableSerial;
            // the address is the fallback.
            var dev = IsUsableSerial(matcher.targetSerial)
                ? config.Devices.FirstOrDefault(matcher.MatchesSerial)
                : null;
            if (dev == null && !string.IsNullOrEmpty(matcher.targetAddress))
                dev = config.Devices.FirstOrDefault(matcher.MatchesAddressValue);

            // A device whose ManagedChangedAt is set is left alone, so an incoming value never
            // overwrites a change that still has a recorded change time.
            if (dev != null && dev.Managed != managed && string.IsNullOrEmpty(dev.ManagedChangedAt))
            {
                dev.Managed = managed;
                changed = true;
                WriteLogLine(StringTable.GetText29() + (dev.Model ?? StringTable.GetText30()) + StringTable.GetText31() + dev.Ip
                    + (managed ? StringTable.GetText33() : StringTable.GetText32()));
            }
        }

        if (changed)
            SaveConfig(config);
    }

    /// <summary>
    /// Only devices with a pending managed change are included; the returned pairs are what
    /// ClearSentManagedChanges later compares against.
    /// </summary>
    internal static List<KeyValuePair<DeviceDto, string>> BuildSyncBatch(ServiceConfig config, SyncPayload payload)
    {
        // The ManagedChanges list on the payload is replaced, not appended to, so it holds exactly
        // the devices returned here.
        var sent = config.Devices
            .Where(DeviceFilters.Instance.HasPendingManagedChange)
            .Select(DeviceFilters.Instance.PairWithChangedAt)
            .ToList();
        payload.ManagedChanges = sent.Select(DeviceFilters.Instance.ToManagedChange).ToList();
        return sent;
    }

    /// <summary>
    /// Clears ManagedChangedAt only if it still equals the string paired with it when the batch was
    /// built. If the device changed again after the batch was made, the values differ, and the
    /// change stays pending for the next batch.
    /// </summary>
    internal static void ClearSentManagedChanges(List<KeyValuePair<DeviceDto, string>> sent)
    {
        foreach (var entry in sent)
        {
            if (entry.Key.ManagedChangedAt == entry.Value)
                entry.Key.ManagedChangedAt = null;
        }
    }

    /// <summary>
    /// Rejects null or whitespace, any value starting with the GetText34 prefix, and the exact
    /// GetText35 value. All comparisons ignore case.
    /// </summary>
    private static bool IsUsableSerial(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !value.StartsWith(StringTable.GetText34(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, StringTable.GetText35(), StringComparison.OrdinalIgnoreCase);
    }

    private string OidCachePath => Path.Combine(dataDirectory, StringTable.GetText36());

    /// <summary>
    /// Merges into the stored cache instead of replacing it. A key with an empty result list does
    /// not overwrite earlier results, so a poll that returned nothing keeps the last good data. The
    /// file is written to a temp path and moved over the target, so a reader never sees a partly
    /// written cache.
    /// </summary>
    private void SaveOidCache(Dictionary<string, List<OidQueryItem>> results)
    {
        try
        {
            var cache = LoadOidCache() ?? new Dictionary<string, List<OidQueryItem>>();
            foreach (var entry in results)
            {
                if (entry.Value.Count > 0)
                    cache[entry.Key] = entry.Value;
            }
            var tempPath = OidCachePath + StringTable.GetText37();
            File.WriteAllText(tempPath, JsonSerializer.Serialize(cache));
            File.Move(tempPath, OidCachePath, true);
        }
        catch (Exception ex)
        {
            WriteLogLine(StringTable.GetText38() + ex.Message);
        }
    }

    private Dictionary<string, List<OidQueryItem>>? LoadOidCache()
    {
        try
        {
            if (!File.Exists(OidCachePath))
                return null;
            var cache = JsonSerializer.Deserialize<Dictionary<string, List<OidQueryItem>>>(File.ReadAllText(OidCachePath));
            // An empty or null result is treated like a missing file, and SaveOidCache then starts
            // from a new dictionary.
            return cache != null && cache.Count > 0 ? cache : null;
        }
        catch (Exception ex)
        {
            WriteLogLine(StringTable.GetText39() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Library timeouts and socket errors set timedOut. Any other exception returns null with
    /// timedOut false, which QueryDeviceOids counts as the device having answered. The specific
    /// catch clauses must stay before the general one.
    /// </summary>
    private static IList<Variable>? GetSnmpVariables(VersionCode version, IPEndPoint endpoint, OctetString community, string oid, int timeout, out bool timedOut)
    {
        timedOut = false;
        try
        {
            return Messenger.Get(version, endpoint, community, new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, timeout);
        }
        catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
        {
            timedOut = true;
            return null;
        }
        catch (SocketException)
        {
            timedOut = true;
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private Dictionary<string, string> QueryDeviceOids(DeviceDto device, List<OidQueryItem> items)
    {
        var polled = new PolledValues { Values = new Dictionary<string, string>() };
        var endpoint = new IPEndPoint(IPAddress.Parse(device.Ip), 161);
        var community = new OctetString(StringTable.GetText40());

        // A stored SnmpVersion of 0 means unknown. Each version is probed on the GetText41 OID
        // with a 1000 ms timeout, and the first one to return any variable is stored as 1 or 2.
        if (device.SnmpVersion == 0)
        {
            foreach (var version in SnmpVersions)
            {
                try
                {
                    var probe = Messenger.Get(version, endpoint, community,
                        new List<Variable> { new Variable(new ObjectIdentifier(StringTable.GetText41())) }, 1000);
                    if (probe.Count > 0)
                    {
                        device.SnmpVersion = version == VersionCode.V1 ? 1 : 2;
                        break;
                    }
                }
                catch { }
            }
            // When no version answered the probe, the device is marked and an empty value set is
            // returned without querying any item.
            if (device.SnmpVersion == 0)
            {
                device.Status = StringTable.GetText42();
                return polled.Values;
            }
        }

        // Any stored value other than 1 is treated as V2.
        var snmpVersion = device.SnmpVersion == 1 ? VersionCode.V1 : VersionCode.V2;
        var timedOutItems = new List<OidQueryItem>();
        var responded = false;
        foreach (var item in items)
        {
            // Items with no OID, or whose OID starts with GetText43, are never queried.
            if (string.IsNullOrEmpty(item.Oid) || item.Oid.StartsWith(StringTable.GetText43()))
                continue;

            var variables = GetSnmpVariables(snmpVersion, endpoint, community, item.Oid, 1500, out var timedOut);
            if (timedOut)
            {
                timedOutItems.Add(item);
            }
            else
            {
                responded = true;
                if (variables != null)
                    AccumulateOidValue(item, variables, polled.Values);
            }
        }

        // Retries happen only when the device answered at least one item; if every item timed out,
        // the device is treated as unreachable and nothing is retried. Each item gets attempt 2
        // (3000 ms) and attempt 3 (4500 ms), stopping at the first outcome that is not a timeout.
        // For example, an item that times out at 1500 ms and answers at 3000 ms counts as
        // recovered.
        if (responded && timedOutItems.Count > 0)
        {
            var failed = new List<string>();
            foreach (var item in timedOutItems)
            {
                IList<Variable>? variables = null;
                var timedOut = true;
                for (var attempt = 2; attempt <= 3 && timedOut; attempt++)
                    variables = GetSnmpVariables(snmpVersion, endpoint, community, item.Oid, 1500 * attempt, out timedOut);

                if (timedOut)
                    failed.Add(item.FieldName ?? item.Oid);
                else if (variables != null)
                    AccumulateOidValue(item, variables, polled.Values);
            }
            // The logged recovered count is the timed-out count minus the failures. Failures are
            // named by FieldName, or by OID when FieldName is null.
            WriteLogLine(device.Ip + StringTable.GetText44() + timedOutItems.Count + StringTable.GetText45()
                + (timedOutItems.Count - failed.Count) + StringTable.GetText46()
                + (failed.Count > 0 ? StringTable.GetText47() + string.Join(StringTable.GetText48(), failed) : StringTable.GetText1()));
        }

        // ScanDevice runs even when nothing responded. Its errors are stored or logged only when
        // the device responded, but the level and sample values below are added either way.
        var report = ScanDevice(snmpVersion, endpoint, community, 1500, responded);
        if (responded)
        {
            if (report.Error != null)
            {
                polled.Values[StringTable.GetText49()] = report.Error;
                WriteLogLine(device.Ip + StringTable.GetText50() + report.Error);
            }
            if (report.CounterError != null)
                WriteLogLine(device.Ip + StringTable.GetText51() + report.CounterError);
            if (report.ColorantError != null)
                WriteLogLine(device.Ip + StringTable.GetText52() + report.ColorantError);
        }

        if (report.BlackPercent.HasValue)
            polled.Values[StringTable.GetText53()] = report.BlackPercent.Value.ToString();
        if (report.CyanPercent.HasValue)
            polled.Values[StringTable.GetText54()] = report.CyanPercent.Value.ToString();
        if (report.MagentaPercent.HasValue)
            polled.Values[StringTable.GetText55()] = report.MagentaPercent.Value.ToString();
        if (report.YellowPercent.HasValue)
            polled.Values[StringTable.GetText56()] = report.YellowPercent.Value.ToString();
        if (report.WasteTonerStatus != null)
            polled.Values[StringTable.GetText57()] = report.WasteTonerStatus;

        foreach (var sample in report.Samples)
        {
            // Keys are the GetText58 prefix plus the OID index plus a field suffix. Descriptions
            // are cut to 48 characters here; counter labels below are cut to 64.
            var prefix = StringTable.GetText58() + sample.OidIndex;
            polled.Values[prefix + StringTable.GetText59()] = sample.Value.ToString();
            polled.Values[prefix + StringTable.GetText60()] = sample.Capacity.ToString();
            if (!string.IsNullOrEmpty(sample.Description))
                polled.Values[prefix + StringTable.GetText61()] = sample.Description.Length > 48 ? sample.Description.Substring(0, 48) : sample.Description;
            if (!string.IsNullOrEmpty(sample.Colorant))
                polled.Values[prefix + StringTable.GetText62()] = sample.Colorant;
        }

        // The waste toner sample is written after the sample loop, so its value, capacity and
        // description replace any sample entry that has the same OID index.
        if (report.WasteTonerSample != null)
        {
            var wasteToner = report.WasteTonerSample;
            var prefix = StringTable.GetText58() + wasteToner.OidIndex;
            polled.Values[prefix + StringTable.GetText59()] = wasteToner.Value.ToString();
            polled.Values[prefix + StringTable.GetText60()] = wasteToner.Capacity.ToString();
            if (!string.IsNullOrEmpty(wasteToner.Description))
                polled.Values[prefix + StringTable.GetText61()] = wasteToner.Description.Length > 48 ? wasteToner.Description.Substring(0, 48) : wasteToner.Description;
        }

        foreach (var counter in report.CounterRows)
        {
            var prefix = StringTable.GetText63() + counter.Index;
            polled.Values[prefix + StringTable.GetText64()] = counter.RawValue.ToString();
            polled.Values[prefix + StringTable.GetText65()] = counter.Total.ToString();
            polled.Values[prefix + StringTable.GetText66()] = counter.Delta.ToString();
            polled.Values[prefix + StringTable.GetText67()] = counter.Rank.ToString();
            if (!string.IsNullOrEmpty(counter.Label))
                polled.Values[prefix + StringTable.GetText61()] = counter.Label.Length > 64 ? counter.Label.Substring(0, 64) : counter.Label;
        }

        // Status code 1 maps to GetText69, 3 or 4 to GetText70, 5 to GetText71, and any other
        // number to GetText42. A non-numeric value or a failed request leaves no status key, so
        // the default below applies.
        try
        {
            var statusVars = Messenger.Get(snmpVersion, endpoint, community,
                new List<Variable> { new Variable(new ObjectIdentifier(StringTable.GetText68())) }, 1500);
            if (statusVars.Count > 0 && int.TryParse(statusVars[0].Data.ToString(), out var statusCode))
            {
                polled.Values[StringTable.GetText72()] = statusCode switch
                {
                    1 => StringTable.GetText69(),
                    3 or 4 => StringTable.GetText70(),
                    5 => StringTable.GetText71(),
                    _ => StringTable.GetText42()
                };
            }
        }
        catch { }

        // An empty value set means nothing was read; the stored version is reset to 0 so the next
        // poll probes again.
        if (polled.Values.Count > 0)
        {
            // Status defaults to the GetText70 value when no status code was read but other
            // values were.
            device.Status = polled.Values.GetValueOrDefault(StringTable.GetText72(), StringTable.GetText70()) ?? StringTable.GetText70();
        }
        else
        {
            device.Status = StringTable.GetText42();
            device.SnmpVersion = 0;
        }
        return polled.Values;
    }
}
