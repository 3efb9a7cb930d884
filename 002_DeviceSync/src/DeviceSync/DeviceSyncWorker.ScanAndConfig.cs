/*
 * Collects printer data over SNMP and keeps the service configuration and payload files.
 * ScanDevice walks supply tables into a DeviceReport with toner percentages, a waste-toner status
 * and counters. QueryDeviceInfo probes the SNMP version and sysObjectId with GetSysObjectId,
 * orders a list of subtree roots from vendor hints and model text, and walks each root with
 * WalkOidSubtree under a shared time and entry budget, using GetSiblingOid to step past OIDs that
 * keep timing out. API and proxy secrets are DPAPI-protected behind a marker prefix:
 * UnprotectLayers peels nested layers and ProtectConfigSecret collapses several layers into one.
 * GetHttpClient keeps one HttpClient in shared fields keyed by proxy settings.
 */
using System.Net;
using Microsoft.Extensions.Hosting;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Localization;
using DalmeBex.Service;

namespace DeviceSync;

public partial class DeviceSyncWorker : BackgroundService
{
    /// <summary>
    /// Upper bound on how many nested protection layers UnprotectLayers removes, so a value wrapped
    /// over and over cannot keep the loop running; once the bound is hit, the result still carries
    /// the marker.
    /// </summary>
    private const int MaxUnwrapPasses = 8;

    #region Authenticode

    /// <summary>
    /// Windows trust verification API: it returns 0 when the subject passes the check named by
    /// pgActionID and a nonzero error code otherwise. CharSet.Unicode makes any string fields
    /// reached through WinTrustData marshal as UTF-16.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        ref Guid pgActionID,
        ref WinTrustData pWVTData
    );

    #endregion

    // Reads the supply tables of a device and derives toner status and per-colour percentages.
    private static DeviceReport ScanDevice(VersionCode version, IPEndPoint target, OctetString community, int timeout, bool retryOnTimeout)
    {
        // Filled step by step; an early return after a failed table walk hands back this object
        // with Error set and whatever was gathered so far.
        var report = new DeviceReport();
        try
        {
            var levels = new Dictionary<int, long>();
            var capacities = new Dictionary<int, long>();
            var descriptions = new Dictionary<int, string>();
            var colorantIndexes = new Dictionary<int, int>();
            var colorantNames = new Dictionary<int, string>();

            // The three supply tables are read through WalkTable, which stops after the first
            // failure, so one Error describes the first table that could not be walked.
            var levelRows = WalkTable(StringTable.GetText145());
            var capacityRows = WalkTable(StringTable.GetText146());
            var descriptionRows = WalkTable(StringTable.GetText147());
            if (levelRows == null || capacityRows == null || descriptionRows == null)
                return report;

            // All three dictionaries are keyed by GetLastIndex of the row OID, so a level, its
            // capacity and its description join on the same row index. Rows whose value does not
            // parse as a number are dropped.
            foreach (var row in levelRows)
            {
                if (long.TryParse(row.Data.ToString(), out var level))
                    levels[GetLastIndex(row.Id)] = level;
            }
            foreach (var row in capacityRows)
            {
                if (long.TryParse(row.Data.ToString(), out var capacity))
                    capacities[GetLastIndex(row.Id)] = capacity;
            }
            // Descriptions are trimmed here and lowercased later, when they are matched.
            foreach (var row in descriptionRows)
                descriptions[GetLastIndex(row.Id)] = (row.Data.ToString() ?? StringTable.GetText16()).Trim();

            string? colorantError;
            var colorantIndexRows = WalkOid(version, target, community, StringTable.GetText148(), timeout, retryOnTimeout, out colorantError);
            // The names table is only walked when the index table succeeded. Otherwise
            // colorantError still holds the first failure. Missing colorant data is recorded as
            // ColorantError and does not stop the scan.
            var colorantNameRows = colorantIndexRows == null
                ? null
                : WalkOid(version, target, community, StringTable.GetText149(), timeout, retryOnTimeout, out colorantError);
            // The colorant link takes two steps: a supply row index maps to a colorant index, and
            // that index maps to a lowercased colorant name. The links are built only when both
            // tables were read.
            if (colorantIndexRows != null && colorantNameRows != null)
            {
                foreach (var row in colorantIndexRows)
                {
                    if (int.TryParse(row.Data.ToString(), out var colorantIndex))
                        colorantIndexes[GetLastIndex(row.Id)] = colorantIndex;
                }
                foreach (var row in colorantNameRows)
                    colorantNames[GetLastIndex(row.Id)] = (row.Data.ToString() ?? StringTable.GetText16()).Trim().ToLower();
            }
            else
            {
                // Holds the error from whichever colorant walk failed; Error stays null, so the
                // scan goes on without colour names.
                report.ColorantError = colorantError;
            }

            // Supply rows whose description contains any of these texts are left out of Samples.
            // The waste check below runs first, so a waste row is never dropped by this list.
            var ignoredDescriptions = new[]
            {
                StringTable.GetText157(), StringTable.GetText158(), StringTable.GetText159(), StringTable.GetText160(),
                StringTable.GetText161(), StringTable.GetText162(), StringTable.GetText163(), StringTable.GetText164(),
                StringTable.GetText165(), StringTable.GetText166(), StringTable.GetText167(), StringTable.GetText168(),
            };

            // Each level row ends up in exactly one of three places: the waste-toner slot, the
            // Samples list, or nowhere (ignored descriptions).
            foreach (var (index, level) in levels)
            {
                // A missing description or capacity gives an empty text or 0, so a row with only a
                // level can still be reported.
                var description = (descriptions.TryGetValue(index, out var text) ? text : StringTable.GetText16()).ToLower();
                var capacity = capacities.TryGetValue(index, out var max) ? max : 0L;
                // A colorant is assigned only when both links exist and the name is not empty;
                // otherwise it stays null and FindSupplyColor falls back to the description.
                var colorant = colorantIndexes.TryGetValue(index, out var colorantIndex)
                    && colorantNames.TryGetValue(colorantIndex, out var colorantName)
                    && colorantName.Length > 0
                        ? colorantName
                        : null;

                // Substring match against the lowercased description; any one of the three texts
                // marks the row as the waste container.
                if (description.Contains(StringTable.GetText150()) || description.Contains(StringTable.GetText151()) || description.Contains(StringTable.GetText152()))
                {
                    // Negative levels are SNMP sentinels, not amounts. -3 is reported with the
                    // same status as a healthy level, -1 and -2 share another status, and other
                    // negative values leave WasteTonerStatus unchanged. Example: level 15 with
                    // capacity 100 gives 15%, which falls in the 20%-or-less band.
                    if (level == -3)
                        report.WasteTonerStatus = StringTable.GetText153();
                    else if (level == -1 || level == -2)
                        report.WasteTonerStatus = StringTable.GetText154();
                    else if (capacity > 0 && level >= 0)
                    {
                        // Math.Round uses banker's rounding by default, so level 1 with capacity
                        // 40 gives 2.5, which rounds to 2.
                        var percent = (int)Math.Round(level * 100d / capacity);
                        // The bands include their upper bounds: 5% gives the lowest status, 6% to
                        // 20% the middle one, and 21% or more the status also used for -3. A
                        // positive level with no known capacity leaves the status unchanged.
                        report.WasteTonerStatus = percent <= 5 ? StringTable.GetText156() : percent <= 20 ? StringTable.GetText155() : StringTable.GetText153();
                    }
                    else if (level == 0)
                        report.WasteTonerStatus = StringTable.GetText156();

                    // Any matching row replaces the previous one, so with several matches the last
                    // one in dictionary order wins WasteToner and WasteTonerStatus.
                    report.WasteTonerSample = new OidSample
                    {
                        OidIndex = index,
                        Value = level,
                        Capacity = capacity,
                        Description = description,
                        Colorant = colorant,
                    };
                }
                else if (!ignoredDescriptions.Any(description.Contains))
                {
                    // Description is stored already lowercased, which FindSupplyColor receives
                    // later.
                    report.Samples.Add(new OidSample
                    {
                        OidIndex = index,
                        Value = level,
                        Capacity = capacity,
                        Description = description,
                        Colorant = colorant,
                    });
                }
            }

            // Counters fill CounterRows and CounterError in place; a counter failure is kept apart
            // from Error and does not remove the supply data gathered above.
            CollectCounters(version, target, community, timeout, retryOnTimeout, report.CounterRows, out report.CounterError);

            // Turns each sample into a 0 to 100 percent and stores it under its colour. A later
            // sample of the same colour overwrites an earlier one.
            foreach (var sample in report.Samples)
            {
                int? percent = null;
                // A negative value is an SNMP sentinel, not an amount, so it gives no percent and
                // the sample is skipped.
                if (sample.Value >= 0)
                {
                    // With a capacity the ratio is rounded and clamped, e.g. 450 of 1000 gives 45
                    // and 1200 of 1000 gives 100. Without a capacity, a value of 0 to 100 is taken
                    // as a percent as it stands, and larger values are skipped.
                    if (sample.Capacity > 0)
                        percent = Math.Clamp((int)Math.Round(sample.Value * 100d / sample.Capacity), 0, 100);
                    else if (sample.Value <= 100)
                        percent = (int)sample.Value;
                }
                if (!percent.HasValue)
                    continue;

                // The colorant name takes precedence, and the description is only searched when
                // the colorant gives no colour word.
                var color = FindColorWord(sample.Colorant) ?? FindSupplyColor(sample.Description);
                // A device with a single supply row and no recognisable colour is treated as the
                // colour that feeds BlackPercent. The count includes samples that had no percent.
                if (color == null && report.Samples.Count == 1)
                    color = StringTable.GetText133();

                // A colour that matches none of the four values leaves every percent field
                // untouched.
                if (color == StringTable.GetText133())
                    report.BlackPercent = percent;
                else if (color == StringTable.GetText135())
                    report.CyanPercent = percent;
                else if (color == StringTable.GetText136())
                    report.MagentaPercent = percent;
                else if (color == StringTable.GetText137())
                    report.YellowPercent = percent;
            }
        }
        catch (Exception exc)
        {
            // Any exception discards the partial report and returns one that carries only the
            // exception type and message.
            return new DeviceReport { Error = exc.GetType().Name + StringTable.GetText44() + exc.Message };
        }
        return report;

        // Returns null without querying once an earlier walk has failed, so after the first
        // failure later tables cost no network time.
        List<Variable>? WalkTable(string oid)
        {
            if (report.Error != null)
                return null;
            var rows = WalkOid(version, target, community, oid, timeout, retryOnTimeout, out var error);
            if (rows == null)
                report.Error = error;
            return rows;
        }
    }

    /// <summary>
    /// Checks IPv4 addresses for the 10/8, 172.16/12, 192.168/16, 100.64/10 shared and 169.254/16
    /// link-local ranges. Any address that is not 4 bytes, such as IPv6, returns false.
    /// </summary>
    private static bool IsPrivateAddress(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4)
            return false;
        if (bytes[0] == 10)
            return true;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            return true;
        if (bytes[0] == 192 && bytes[1] == 168)
            return true;
        if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
            return true;
        if (bytes[0] == 169 && bytes[1] == 254)
            return true;
        return false;
    }

    // Reuses the shared client as long as the proxy settings are unchanged.
    private HttpClient GetHttpClient(string proxyServer, string? proxyUser = null, string? proxyPass = null)
    {
        // The cache key joins the server and user with a separator, so a change in either one
        // builds a new client.
        var key = proxyServer + StringTable.GetText18() + proxyUser;
        if (SharedHttpClient != null && SharedHttpClientKey == key)
            return SharedHttpClient;

        // The previous client is disposed before it is replaced, so SharedHttpClient and
        // SharedHttpClientKey always describe the same instance.
        SharedHttpClient?.Dispose();
        var handler = new HttpClientHandler();
        // With no proxy server the handler keeps its default proxy behaviour.
        if (!string.IsNullOrWhiteSpace(proxyServer))
        {
            var proxy = new WebProxy(proxyServer);
            if (!string.IsNullOrWhiteSpace(proxyUser))
                proxy.Credentials = new NetworkCredential(proxyUser, UnprotectSecret(proxyPass ?? StringTable.GetText16()));
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }
        // Each request through this client times out after 30 seconds.
        SharedHttpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        SharedHttpClientKey = key;
        return SharedHttpClient;
    }

    /// <summary>
    /// Same unwrapping as UnprotectLayers, except that failures are logged and the pass count is
    /// dropped.
    /// </summary>
    private string? UnprotectSecret(string? value)
        => UnprotectLayers(value, out _, logFailures: true);

    /// <summary>
    /// Peels DPAPI layers while the text still starts with the marker: six leading characters are
    /// stripped, the rest is Base64-decoded, unprotected with the machine key and read as UTF-8,
    /// which may expose another marked layer. passes counts the layers removed.
    /// </summary>
    private string? UnprotectLayers(string? value, out int passes, bool logFailures)
    {
        passes = 0;
        // Null and empty values come back unchanged with passes 0.
        if (string.IsNullOrEmpty(value)) return value;
        var current = value;
        while (current.StartsWith(StringTable.GetText172()) && passes < MaxUnwrapPasses)
        {
            try
            {
                var encrypted = Convert.FromBase64String(current.Substring(6));
                var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
                current = Encoding.UTF8.GetString(plain);
                passes++;
            }
            catch (Exception exc)
            {
                if (logFailures)
                    WriteLogLine($"{StringTable.GetText169()}{(passes > 0 ? $"{StringTable.GetText170()}{passes + 1}{StringTable.GetText104()}" : StringTable.GetText16())}{StringTable.GetText44()}{exc.Message}{StringTable.GetText171()}");
                // On failure at the first layer the marker is stripped and the still-encoded text
                // is returned. After at least one successful pass, the last readable layer is
                // returned.
                return passes == 0 ? current.Substring(6) : current;
            }
        }
        // Text without the marker returns unchanged with passes 0, so plain values pass through
        // untouched.
        return current;
    }

    // Collapses a key that was encrypted more than once back into a single protected layer.
    internal void ProtectConfigSecret(ServiceConfig config)
    {
        // Failures are not logged here because an unreadable key is simply left as it is.
        var plain = UnprotectLayers(config.ApiKey, out var passes, logFailures: false);
        // Rewrites only when at least two layers were removed and the result is readable text
        // without the marker. A single layer is already the target form, and a value still marked
        // after eight passes is left alone.
        if (passes < 2 || string.IsNullOrEmpty(plain) || plain.StartsWith(StringTable.GetText172()))
            return;

        try
        {
            // LocalMachine scope lets any account on this machine decrypt the value, and only on
            // this machine. A config file copied elsewhere will fail to unprotect and fall back as
            // described in UnprotectLayers.
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            // Only the in-memory config changes; writing it to disk is up to the caller, for
            // example through SaveConfig.
            config.ApiKey = StringTable.GetText172() + Convert.ToBase64String(protectedBytes);
            WriteLogLine($"{StringTable.GetText173()}{passes}{StringTable.GetText174()}");
        }
        catch (Exception exc)
        {
            WriteLogLine($"{StringTable.GetText175()}{passes}{StringTable.GetText176()}{exc.Message}{StringTable.GetText177()}");
        }
    }

    // Stores the payload as a dated file and keeps only the newest 168 of them.
    private void WriteSyncSnapshot(SyncPayload payload)
    {
        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every snapshot.
        Directory.CreateDirectory(PayloadDirectory);
        // The file name is the current UTC time in a fixed format, so two snapshots within the
        // same formatted time overwrite each other.
        var path = Path.Combine(PayloadDirectory, DateTime.UtcNow.ToString(StringTable.GetText178()) + StringTable.GetText179());
        File.WriteAllText(path, JsonSerializer.Serialize(payload));

        // Files are sorted by name, which treats the timestamped names as chronological; the ones
        // that sort first are the ones removed.
        var files = Directory.GetFiles(PayloadDirectory, StringTable.GetText13()).OrderBy(file => file).ToArray();
        // Example: 170 matching files exceed the limit by 2, so the 2 first in sort order are
        // deleted.
        if (files.Length <= 168)
            return;

        WriteLogLine($"{StringTable.GetText180()}{files.Length - 168}{StringTable.GetText181()}");
        // A file that cannot be deleted is logged and skipped, so it is tried again on the next
        // snapshot.
        foreach (var file in files.Take(files.Length - 168))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exc)
            {
                WriteLogLine(StringTable.GetText182() + Path.GetFileName(file) + StringTable.GetText44() + exc.Message);
            }
        }
    }

    /// <summary>
    /// Returns null when the file is missing. JsonSerializer throws on malformed JSON and returns
    /// null for a JSON null literal.
    /// </summary>
    private ServiceConfig? LoadConfig()
    {
        if (!File.Exists(ConfigPath))
            return null;
        return JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(ConfigPath));
    }

    /// <summary>
    /// Replaces the whole file with indented JSON.
    /// </summary>
    private void SaveConfig(ServiceConfig config)
    {
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Performs a bounded walk of several OID subtrees and returns every collected value keyed by
    /// its OID without a leading dot. walkStatus gets one entry for the version probe, then one per
    /// prefix, each with the same four keys: root, count, status and elapsed milliseconds.
    /// </summary>
    private static Dictionary<string, object?>? QueryDeviceInfo(string ip, int version, string? model, out List<Dictionary<string, object?>> walkStatus)
    {
        var result = new Dictionary<string, object?>();
        walkStatus = new List<Dictionary<string, object?>>();
        // IPAddress.Parse throws on malformed input and nothing here catches it. Port 161 is the
        // standard SNMP agent port.
        var target = new IPEndPoint(IPAddress.Parse(ip), 161);
        var community = new OctetString(StringTable.GetText40());
        var startedAt = DateTime.UtcNow;
        // Any version other than 1 starts with v2c; GetSysObjectId may switch it if only the other
        // version answers.
        var versionCode = version == 1 ? VersionCode.V1 : VersionCode.V2;
        var sysObjectId = GetSysObjectId(target, community, ref versionCode, timeoutMs: ProbeTimeoutMs);

        var prefixes = new List<string>
        {
            StringTable.GetText183(),
            StringTable.GetText184(),
            StringTable.GetText185(),
        };
        // The model text picks extra vendor roots. An unrecognised model marks the vendor as
        // unknown, which widens the search below.
        var modelLower = (model ?? StringTable.GetText16()).ToLower();
        var isKnownVendor = true;
        if (modelLower.Contains(StringTable.GetText186()) || modelLower.Contains(StringTable.GetText187()) || modelLower.Contains(StringTable.GetText188()))
        {
            prefixes.Add(StringTable.GetText189());
        }
        else if (modelLower.Contains(StringTable.GetText190()) || modelLower.Contains(StringTable.GetText191()) || modelLower.Contains(StringTable.GetText192())
            || modelLower.Contains(StringTable.GetText193()) || modelLower.Contains(StringTable.GetText194()) || modelLower.Contains(StringTable.GetText195())
            || modelLower.Contains(StringTable.GetText196()))
        {
            prefixes.Add(StringTable.GetText197());
            prefixes.Add(StringTable.GetText198());
        }
        else
        {
            isKnownVendor = false;
        }

        // Roots from the device's own sysObjectId are added without duplicates. For an unknown
        // vendor these include the whole enterprise subtree, followed by all three vendor fallback
        // roots.
        foreach (var variant in GetSysObjectIdVariants(sysObjectId, isKnownVendor))
            if (!prefixes.Contains(variant)) prefixes.Add(variant);
        if (!isKnownVendor)
        {
            foreach (var fallback in new[] { StringTable.GetText189(), StringTable.GetText197(), StringTable.GetText198() })
                if (!prefixes.Contains(fallback)) prefixes.Add(fallback);
        }
        // Vendor-specific roots are walked first so they are reached within the time budget.
        var vendorHints = GetVendorHints(sysObjectId, modelLower);
        // Removing the hints before inserting them at the front keeps each root only once while
        // moving it to the start.
        prefixes.RemoveAll(vendorHints.Contains);
        prefixes.InsertRange(0, vendorHints);

        walkStatus.Add(new Dictionary<string, object?>
        {
            [StringTable.GetText199()] = StringTable.GetText200(),
            [StringTable.GetText201()] = 0,
            [StringTable.GetText202()] = $"{StringTable.GetText203()}{(versionCode == VersionCode.V1 ? 1 : 2)}{StringTable.GetText204()}{sysObjectId ?? StringTable.GetText205()}",
            [StringTable.GetText206()] = (long)(DateTime.UtcNow - startedAt).TotalMilliseconds,
        });
        // Every prefix gets a status entry, including those skipped once the budget is used, so
        // the status list always lines up with the prefix list.
        foreach (var prefix in prefixes)
        {
            var elapsedMs = (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
            // The 8000-entry limit is checked only between walks; one walk can add up to 3000
            // more, so the total can pass 8000.
            if (elapsedMs > SessionTimeoutMs || result.Count >= 8000)
            {
                walkStatus.Add(new Dictionary<string, object?>
                {
                    [StringTable.GetText199()] = prefix,
                    [StringTable.GetText201()] = 0,
                    [StringTable.GetText202()] = StringTable.GetText207(),
                    [StringTable.GetText206()] = 0L,
                });
                continue;
            }
            // Each walk gets the remaining session time, clamped to 1 to 20 seconds. Example: with
            // 300 ms left a walk still gets 1000 ms, so the session can run past SessionTimeoutMs.
            var perWalk = (int)Math.Min(20000, Math.Max(1000, SessionTimeoutMs - elapsedMs));
            // Every walk writes into the same dictionary, so an OID reached from two overlapping
            // roots is stored once, with the later value.
            walkStatus.Add(WalkOidSubtree(versionCode, target, community, prefix, timeout: 5000, maxTotalMs: perWalk, maxCount: 3000, into: result));
        }

        return result;
    }

    // Tries the requested SNMP version first, then the other one. Reports whichever version
    // succeeded so subsequent walks use it (some printers only respond to one).
    private static string? GetSysObjectId(IPEndPoint target, OctetString community, ref VersionCode version, int timeoutMs)
    {
        // Only the first version in this order depends on the requested one; the other version is
        // always tried as the fallback.
        var tryOrder = version == VersionCode.V1
            ? new[] { VersionCode.V1, VersionCode.V2 }
            : new[] { VersionCode.V2, VersionCode.V1 };
        foreach (var candidate in tryOrder)
        {
            try
            {
                var response = Messenger.Get(
                    candidate,
                    target,
                    community,
                    new List<Variable> { new(new ObjectIdentifier(StringTable.GetText208())) },
                    timeoutMs);
                // An empty response, an empty id or one of the rejected placeholder values counts
                // as no answer, and the other version is tried.
                if (response.Count > 0)
                {
                    var id = (response[0].Data.ToString() ?? StringTable.GetText16()).Trim().TrimStart('.');
                    // The id is trimmed and leading dots are removed, so later StartsWith checks
                    // compare text without a dot.
                    if (id.Length > 0 && id != StringTable.GetText209() && id != StringTable.GetText210() && id != StringTable.GetText125())
                    {
                        version = candidate;
                        return id;
                    }
                }
            }
            catch
            {
            }
        }
        // When neither version answers, version stays as it was passed in and null is returned.
        return null;
    }

    // Derives the enterprise roots to walk from the device's sysObjectId.
    private static List<string> GetSysObjectIdVariants(string? sysObjectId, bool hasVendor)
    {
        var prefixes = new List<string>();
        // An empty id or one outside the enterprise branch yields no extra roots.
        if (string.IsNullOrWhiteSpace(sysObjectId))
            return prefixes;
        var enterprisePrefix = StringTable.GetText211();
        if (!sysObjectId.StartsWith(enterprisePrefix, StringComparison.Ordinal))
            return prefixes;
        var suffix = sysObjectId.Substring(enterprisePrefix.Length);
        var parts = suffix.Split('.');
        if (parts.Length == 0 || parts[0].Length == 0)
            return prefixes;
        // Example: an id equal to the enterprise prefix plus 99.2.7 splits into 99, 2 and 7. The
        // model root is the prefix plus 99, the separator and 2, and the enterprise root is the
        // prefix plus 99.
        var enterprise = string.Concat(enterprisePrefix, parts[0]);
        // Model subtree first (more specific).
        if (parts.Length >= 2 && parts[1].Length > 0)
            prefixes.Add(string.Concat(enterprise, StringTable.GetText1(), parts[1]));
        // The whole enterprise container only when no known vendor roots are walked.
        if (!hasVendor)
            prefixes.Add(enterprise);
        return prefixes;
    }

    /// <summary>
    /// Returns roots that QueryDeviceInfo puts at the very front. The first two are always
    /// included, and the last two only when the sysObjectId or the lowercased model starts with the
    /// matching text.
    /// </summary>
    private static List<string> GetVendorHints(string? sysObjectId, string model)
    {
        var hints = new List<string> { StringTable.GetText212(), StringTable.GetText213() };
        if ((sysObjectId ?? StringTable.GetText16()).StartsWith(StringTable.GetText214(), StringComparison.Ordinal) || model.StartsWith(StringTable.GetText215()))
        {
            hints.Add(StringTable.GetText216());
            hints.Add(StringTable.GetText217());
        }
        return hints;
    }

    /// <summary>
    /// Walks one subtree with GetNext requests and writes each value into the dictionary passed in.
    /// It stops at the end of the subtree, a non-increasing OID, an agent error, the time or count
    /// limit, or repeated timeouts, and returns a status entry with the same four keys used by
    /// QueryDeviceInfo.
    /// </summary>
    private static Dictionary<string, object?> WalkOidSubtree(VersionCode version, IPEndPoint target, OctetString community,
        string rootOid, int timeout, int maxTotalMs, int maxCount, Dictionary<string, object?> into)
    {
        var startedAt = DateTime.UtcNow;
        var currentOid = new ObjectIdentifier(rootOid);
        var prefix = rootOid + StringTable.GetText1();
        var count = 0;
        var status = StringTable.GetText218();
        // Counts timeouts in a row without a good reply. It selects how many levels up
        // GetSiblingOid jumps, and it is reset by every successful reply.
        var consecutiveFails = 0;
        // After the first timeout the same request is repeated once; only a second timeout moves
        // the walk forward.
        var retryAttempt = 0;
        // Caps the number of skipped OIDs at six; they are also listed in the status, and only the
        // first three are shown.
        var failedOids = new List<string>();

        while (true)
        {
            var elapsedMs = (DateTime.UtcNow - startedAt).TotalMilliseconds;
            // Time is checked only between requests, so one slow request can push the walk past
            // maxTotalMs by up to the request timeout.
            if (elapsedMs > maxTotalMs)
            {
                status = $"{StringTable.GetText219()}{maxTotalMs}{StringTable.GetText220()}";
                break;
            }
            if (count >= maxCount)
            {
                status = $"{StringTable.GetText221()}{maxCount}{StringTable.GetText222()}";
                break;
            }

            Variable variable;
            try
            {
                var request = new GetNextRequestMessage(
                    Messenger.NextRequestId,
                    version, // v1 / v2c as detected by GetSysObjectId
                    community,
                    new List<Variable> { new(currentOid) }
                );

                var pdu = request.GetResponse(timeout, target).Pdu();
                var errStatus = pdu.ErrorStatus.ToInt32();
                // Error status 2 is SNMP noSuchName, which v1 agents return at the end of the MIB;
                // it is treated the same as leaving the subtree.
                if (errStatus == 2)
                {
                    status = StringTable.GetText223();
                    break;
                }
                if (errStatus != 0)
                {
                    status = $"{StringTable.GetText224()}{errStatus}";
                    break;
                }
                if (pdu.Variables.Count == 0)
                {
                    status = StringTable.GetText223();
                    break;
                }
                variable = pdu.Variables[0];
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                // The first timeout on an OID retries it unchanged.
                if (retryAttempt == 0)
                {
                    retryAttempt = 1;
                    continue;
                }
                retryAttempt = 0;
                // Once six OIDs have been skipped, or the jump would climb above the root, the
                // walk ends with a timeout status.
                var nextOid = failedOids.Count < 6
                    ? GetSiblingOid(currentOid, rootOid, consecutiveFails)
                    : null;
                if (nextOid == null)
                {
                    status = $"{StringTable.GetText225()}{timeout}{StringTable.GetText226()}";
                    break;
                }
                // Records the OID that failed, then moves on from the sibling. A further failure
                // there climbs one level higher because consecutiveFails has grown.
                failedOids.Add(currentOid.ToString().TrimStart('.'));
                consecutiveFails++;
                currentOid = nextOid;
                continue;
            }
            catch (Exception exc)
            {
                status = exc.GetType().Name + StringTable.GetText227();
                break;
            }

            // An agent that returns the same or an earlier OID would make the loop repeat forever,
            // so the walk stops there.
            if (variable.Id.CompareTo(currentOid) <= 0)
            {
                status = StringTable.GetText228();
                break;
            }

            var oidText = variable.Id.ToString().TrimStart('.');
            // The root itself or any OID under the root followed by the separator belongs to the
            // subtree. A reply past it means the subtree is finished.
            if (oidText != rootOid && !oidText.StartsWith(prefix, StringComparison.Ordinal))
            {
                status = StringTable.GetText223();
                break;
            }

            var value = variable.Data.ToString() ?? StringTable.GetText16();
            // This value ends the walk with its own status, separate from the normal end of the
            // subtree.
            if (value == StringTable.GetText125())
            {
                status = StringTable.GetText229();
                break;
            }
            // Values that match these two texts are skipped and not counted, but the walk still
            // advances past them.
            if (value != StringTable.GetText209() && value != StringTable.GetText210())
            {
                into[oidText] = new Dictionary<string, object?>
                {
                    [StringTable.GetText230()] = value,
                    [StringTable.GetText231()] = variable.Data.TypeCode.ToString(),
                };
                count++;
            }
            currentOid = variable.Id;
            retryAttempt = 0;
            consecutiveFails = 0;
        }

        // Skipped OIDs are appended to the status so a partial walk can be told apart from a
        // complete one.
        if (failedOids.Count > 0)
        {
            status += $"{StringTable.GetText232()}{failedOids.Count}{StringTable.GetText233()}{string.Join(StringTable.GetText48(), failedOids.Take(3))}";
        }

        return new Dictionary<string, object?>
        {
            [StringTable.GetText199()] = rootOid,
            [StringTable.GetText201()] = count,
            [StringTable.GetText202()] = status,
            [StringTable.GetText206()] = (long)(DateTime.UtcNow - startedAt).TotalMilliseconds,
        };
    }

    /// <summary>
    /// Builds the next OID to try after a timeout by incrementing one component and dropping
    /// everything after it. skippedCount picks how far up from the last component to go, and null
    /// means the jump would touch the root's own components.
    /// </summary>
    private static ObjectIdentifier? GetSiblingOid(ObjectIdentifier currentOid, string rootOid, int skippedCount)
    {
        var parts = currentOid.ToNumerical();
        var rootParts = rootOid.Split('.').Length;
        var newIndex = parts.Length - 1 - skippedCount;
        if (newIndex < rootParts)
            return null;
        var newParts = parts.Take(newIndex + 1).ToArray();
        newParts[newIndex] += 1; // skip past the problematic OID at this depth
        return new ObjectIdentifier(newParts);
    }

    // Stores the first returned value under the item's field name; counters with the summing suffix are added up.
    private static void AccumulateOidValue(OidQueryItem item, IList<Variable> variables, Dictionary<string, string> values)
    {
        // Values that are empty, whitespace or one of the two placeholder texts are ignored, so
        // they never overwrite a stored value.
        if (variables.Count == 0)
            return;
        var value = variables[0].Data.ToString();
        if (value == StringTable.GetText209() || value == StringTable.GetText210() || string.IsNullOrWhiteSpace(value))
            return;

        // The OID is used as the key when the item has no field name.
        var key = item.FieldName ?? item.Oid;
        // For a key with the summing suffix that already has a value, both are parsed and added,
        // e.g. 10 and 5 give 15. If either does not parse, the stored value is kept. The first
        // value for such a key is stored through the else branch.
        if (key.EndsWith(StringTable.GetText234()) && values.ContainsKey(key))
        {
            if (long.TryParse(values[key], out var existing) && long.TryParse(value, out var added))
            {
                values[key] = (existing + added).ToString();
                return;
            }
        }
        else
        {
            values[key] = value;
        }
    }

    /// <summary>
    /// One supply row: Value is the raw level and may be a negative sentinel, Capacity is 0 when
    /// unknown, and Description is lowercased.
    /// </summary>
    private sealed class OidSample
    {
        public int OidIndex;
        public long Value;
        public long Capacity;
        public string? Colorant;
        public string Description = StringTable.GetText16();
    }

    private sealed class CounterSet
    {
        public int Index;
        public int RawValue;
        public int Total;
        public int Delta;
        public int Rank;
        public string Label = StringTable.GetText16();
    }

    /// <summary>
    /// Result of ScanDevice. A null percent means no sample for that colour gave a usable value.
    /// Error marks a failed table walk or exception, while ColorantError and CounterError record
    /// partial failures that leave the rest of the report usable.
    /// </summary>
    private sealed class DeviceReport
    {
        public int? BlackPercent;
        public int? CyanPercent;
        public int? MagentaPercent;
        public int? YellowPercent;
        public string? WasteTonerStatus;
        public OidSample? WasteTonerSample;
        public string? Error;
        public string? CounterError;
        public string? ColorantError;
        public List<OidSample> Samples = new List<OidSample>();
        public List<CounterSet> CounterRows = new List<CounterSet>();
    }
}
