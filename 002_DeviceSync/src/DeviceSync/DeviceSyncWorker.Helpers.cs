/*
 * Nested helper types for the device sync worker: predicates and projections over DeviceDto, an
 * enricher that runs per-device OID queries or a probe and builds SyncDevice records, matchers
 * that each hold one target value for an equality test, and a state object that walks SNMP tables
 * into index-keyed dictionaries. DeviceEnricher's methods share its key map, the worker and
 * enrichedKeys, so EnrichDevice must run for a device before ToSyncDevice decides which counters
 * to report. SnmpQueryState keeps the connection settings across several walks and skips every
 * later walk once a required one has failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Lextm.SharpSnmpLib;
using Localization;
using Microsoft.Extensions.Hosting;
using DalmeBex.Service;

namespace DeviceSync
{
    public partial class DeviceSyncWorker : BackgroundService
    {
        /// <summary>
        /// Stateless checks and projections over devices, addresses and strings, next to static
        /// delegate fields whose signatures match those instance methods; Instance supplies one
        /// shared object for calling them.
        /// </summary>
        private sealed class DeviceFilters
        {
            public static Func<DeviceDto, bool> IsEnabledDevice;
            public static Func<DeviceDto, string> DeviceKeySelector;
            public static Func<IPAddress, bool> IsIPv4Address;
            public static Func<DeviceDto, bool> HasSerialNumber;
            public static Func<DeviceDto, bool> HasName;
            public static Func<DeviceDto, KeyValuePair<DeviceDto, string>> PairWithSerial;
            public static Func<KeyValuePair<DeviceDto, string>, ManagedChange> ToSyncDevice;
            public static Func<string, string> TrimText;
            public static Func<string, bool> ContainsDash;
            public static Func<IPAddress, bool> IsIPv4Candidate;
            public static Func<DeviceDto, Dictionary<string, object>> BuildQueryParams;
            public static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> AcceptAnyCertificate;
            public static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> AcceptAnyCertificateAlt;
            public static Func<string, string> ReturnInput;
            public static Func<string, string> ReturnInputAlt;

            /// <summary>
            /// One shared instance is enough because no method reads or writes instance state.
            /// </summary>
            public static readonly DeviceFilters Instance = new DeviceFilters();

            internal bool IsManaged(DeviceDto device)
            {
                // The Managed flag alone decides whether a device is polled.
                return device.Managed;
            }

            internal string DescribeDevice(DeviceDto device)
            {
                // String concatenation turns a null Model or Ip into an empty segment instead of
                // throwing.
                return device.Model + StringTable.GetText31() + device.Ip + StringTable.GetText104();
            }

            internal bool IsInternetworkAddress(IPAddress address)
            {
                // Only IPv4 addresses pass, so IPv6 and any other address family return false.
                return address.AddressFamily == AddressFamily.InterNetwork;
            }

            internal bool IsUnknownToServer(DeviceDto device)
            {
                return !device.ServerKnown;
            }

            internal bool HasPendingManagedChange(DeviceDto device)
            {
                // A null or empty timestamp means the Managed flag has no unsent change.
                return !string.IsNullOrEmpty(device.ManagedChangedAt);
            }

            internal KeyValuePair<DeviceDto, string> PairWithChangedAt(DeviceDto device)
            {
                return new KeyValuePair<DeviceDto, string>(device, device.ManagedChangedAt);
            }

            internal ManagedChange ToManagedChange(KeyValuePair<DeviceDto, string> entry)
            {
                // The Value half of the pair becomes ChangedAt, so this expects pairs built by
                // PairWithChangedAt, not by serial-based pairing.
                return new ManagedChange
                {
                    IpAddress = entry.Key.Ip,
                    SerialNumber = entry.Key.Serial,
                    Managed = entry.Key.Managed,
                    ChangedAt = entry.Value
                };
            }

            internal string TrimValue(string value)
            {
                // A null value throws NullReferenceException rather than returning null.
                return value.Trim();
            }

            internal bool ContainsHyphen(string value)
            {
                // The char overload compares ordinally, so only the ASCII hyphen-minus matches.
                return value.Contains('-');
            }

            internal bool IsInternetworkCandidate(IPAddress address)
            {
                return address.AddressFamily == AddressFamily.InterNetwork;
            }

            internal Dictionary<string, object> BuildQueryParameters(DeviceDto device)
            {
                // Two entries, keyed by table texts, carry the model and IP; a null Model is
                // stored as a null value, not left out.
                return new Dictionary<string, object>
                {
                    [StringTable.GetText236()] = device.Model,
                    [StringTable.GetText27()] = device.Ip
                };
            }

            internal bool IsCertificateValid(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
            {
                // True only when the TLS handshake reported no policy errors; the request,
                // certificate and chain are not examined.
                return errors == SslPolicyErrors.None;
            }

            internal bool IsCertificateValidAlt(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
            {
                return errors == SslPolicyErrors.None;
            }

            internal string ReturnString(string value)
            {
                // Identity mapping; the input, null included, comes back unchanged.
                return value;
            }

            internal string ReturnStringAlt(string value)
            {
                return value;
            }
        }

        /// <summary>
        /// Per-run enrichment state: the override OID lists keyed by model (or IP), the owning
        /// worker whose cache and query methods it calls, and the set of IPs whose enrichment
        /// succeeded.
        /// </summary>
        private sealed class DeviceEnricher
        {
            public Dictionary<string, List<OidQueryItem>> oidQueriesByKey;
            public DeviceSyncWorker worker;
            /// <summary>
            /// Used as a thread-safe set of IP addresses; the byte value is always 1 and only key
            /// presence is read.
            /// </summary>
            public ConcurrentDictionary<string, byte> enrichedKeys;

            internal bool NeedsEnrichment(DeviceDto device)
            {
                // With no override map every device needs enrichment; otherwise only devices whose
                // key has no entry in the map return true.
                if (oidQueriesByKey != null)
                {
                    return !oidQueriesByKey.ContainsKey(device.Model ?? device.Ip);
                }
                return true;
            }

            internal void EnrichDevice(DeviceDto device)
            {
                try
                {
                    // Model is the lookup key, with the IP as fallback when Model is null,
                    // matching the key used in NeedsEnrichment.
                    string key = device.Model ?? device.Ip;
                    List<OidQueryItem> oids = null;
                    // The null-conditional call leaves oids null when there is no map, which sends
                    // the device down the probe branch.
                    oidQueriesByKey?.TryGetValue(key, out oids);
                    if (oids != null && oids.Count > 0)
                    {
                        Dictionary<string, string> values = worker.QueryDeviceOids(device, oids);
                        // An empty result neither marks the device enriched nor touches the cache,
                        // so ToSyncDevice will report it without counters.
                        if (values.Count > 0)
                        {
                            enrichedKeys[device.Ip] = 1;
                            // The cache is shared across devices, so writes are serialized on the
                            // dictionary itself.
                            lock (worker.resultCache)
                            {
                                worker.resultCache[device.Ip] = values;
                            }
                        }
                    }
                    else if (worker.ProbeDevice(device))
                    {
                        enrichedKeys[device.Ip] = 1;
                    }
                }
                catch (Exception ex)
                {
                    // A failure sets the same status text that ToSyncDevice uses for unenriched
                    // devices, logs the IP and message, and does not rethrow.
                    device.Status = StringTable.GetText42();
                    worker.WriteLogLine(string.Concat(StringTable.GetText237(), device.Ip, StringTable.GetText44(), ex.Message));
                }
            }

            internal SyncDevice ToSyncDevice(DeviceDto device)
            {
                // Devices whose override query or probe did not succeed, or that were never
                // enriched, get null counters and toner levels.
                bool enriched = enrichedKeys.ContainsKey(device.Ip);
                // For example, an unenriched device keeps IP, model, serial and location, while
                // all eight counter and toner fields are null and Status is replaced by the
                // fallback text.
                var syncDevice = new SyncDevice
                {
                    IpAddress = device.Ip,
                    Model = device.Model,
                    SerialNumber = device.Serial,
                    Location = device.Location,
                    TotalPageCount = enriched ? device.PageCountTotal : null,
                    BlackWhitePageCount = enriched ? device.PageCountBw : null,
                    ColorPageCount = enriched ? device.PageCountColor : null,
                    TonerBlackLevel = enriched ? device.TonerBlack : null,
                    TonerCyanLevel = enriched ? device.TonerCyan : null,
                    TonerMagentaLevel = enriched ? device.TonerMagenta : null,
                    TonerYellowLevel = enriched ? device.TonerYellow : null,
                    WasteTonerLevel = enriched ? device.WasteToner : null,
                    Status = enriched ? device.Status : StringTable.GetText42()
                };

                // Raw OID values replace the standard counters when an override query succeeded.
                if (enriched && worker.resultCache.TryGetValue(device.Ip, out var rawValues) && rawValues.Count > 0)
                {
                    syncDevice.RawOidValues = rawValues;
                    // The standard counters are cleared so a device reports either raw OID values
                    // or standard readings, never both.
                    syncDevice.TotalPageCount = null;
                    syncDevice.BlackWhitePageCount = null;
                    syncDevice.ColorPageCount = null;
                    syncDevice.TonerBlackLevel = null;
                    syncDevice.TonerCyanLevel = null;
                    syncDevice.TonerMagentaLevel = null;
                    syncDevice.TonerYellowLevel = null;
                    syncDevice.WasteTonerLevel = null;
                }
                return syncDevice;
            }
        }

        /// <summary>
        /// Each matcher class holds its target value in a field so its method can serve as a
        /// one-argument predicate; comparisons use ordinal string equality, and a null target
        /// matches a null Ip.
        /// </summary>
        private sealed class DeviceIpMatcher
        {
            public string targetAddress;

            internal bool MatchesAddress(DeviceDto device)
            {
                return device.Ip == targetAddress;
            }
        }

        private sealed class DeviceSerialMatcher
        {
            public string targetSerial;
            public string targetAddress;

            internal bool MatchesSerial(DeviceDto device)
            {
                return device.Serial == targetSerial;
            }

            internal bool MatchesAddressValue(DeviceDto device)
            {
                return device.Ip == targetAddress;
            }
        }

        private sealed class DeviceAddressMatcher
        {
            public string targetAddress;

            internal bool MatchesTargetAddress(DeviceDto device)
            {
                return device.Ip == targetAddress;
            }
        }

        private sealed class DeviceIdMatcher
        {
            public string targetId;

            internal bool MatchesTargetId(DeviceDto device)
            {
                // Despite the field name, the device's Ip is what gets compared with targetId.
                return device.Ip == targetId;
            }
        }

        /// <summary>
        /// Holds the SNMP version, endpoint, community, timeout and retry flag shared by successive
        /// table walks, plus the dictionaries the parse handlers fill, each keyed by table row
        /// index.
        /// </summary>
        private sealed class SnmpQueryState
        {
            public string errorMessage;
            public VersionCode snmpVersion;
            public IPEndPoint endpoint;
            public OctetString community;
            public int timeout;
            public bool retryOnTimeout;
            public Dictionary<int, int> deltas;
            public Dictionary<int, int> rawValues;
            public Dictionary<int, int> totals;
            public Dictionary<int, int> ranks;
            public Dictionary<int, string> labels;

            internal void WalkSnmpTable(string oidSuffix, bool required, Action<int, Variable> handler)
            {
                // After a required walk has failed, every later walk, optional ones included,
                // returns at once, so errorMessage keeps the first required failure.
                if (errorMessage != null)
                {
                    return;
                }

                // The OID walked is a fixed table prefix followed by the caller's suffix.
                List<Variable> variables = DeviceSyncWorker.WalkOid(snmpVersion, endpoint, community, StringTable.GetText238() + oidSuffix, timeout, retryOnTimeout, out string error);
                if (variables == null)
                {
                    // A failed optional walk leaves its dictionary unfilled and does not stop
                    // later walks.
                    if (required)
                    {
                        errorMessage = error;
                    }
                    return;
                }

                foreach (Variable variable in variables)
                {
                    // Each variable goes to the handler with the index GetLastIndex derives from
                    // its OID, which becomes the key in the target dictionary.
                    handler(DeviceSyncWorker.GetLastIndex(variable.Id), variable);
                }
            }

            internal void ParseDelta(int index, Variable variable)
            {
                // Non-numeric data such as a text value is skipped silently; a parsed value
                // overwrites any earlier one at the same index, so "42" stores 42.
                if (int.TryParse(variable.Data.ToString(), out int value))
                {
                    deltas[index] = value;
                }
            }

            internal void ParseRawValue(int index, Variable variable)
            {
                if (int.TryParse(variable.Data.ToString(), out int value))
                {
                    rawValues[index] = value;
                }
            }

            internal void ParseTotal(int index, Variable variable)
            {
                if (int.TryParse(variable.Data.ToString(), out int value))
                {
                    totals[index] = value;
                }
            }

            internal void ParseRank(int index, Variable variable)
            {
                if (int.TryParse(variable.Data.ToString(), out int value))
                {
                    ranks[index] = value;
                }
            }

            internal void ParseLabel(int index, Variable variable)
            {
                // Labels keep any text trimmed, falling back to a table text when the data renders
                // as null.
                labels[index] = (variable.Data.ToString() ?? StringTable.GetText16()).Trim();
            }
        }
    }
}
