/*
 * Polls network printers over SNMP. It finds them across an IPv4 range, reads page counters, toner
 * levels and status into Device records, reads mapped OIDs, and walks MIB subtrees for raw
 * collection. Discovery runs ProbeDeviceAsync for each address under a 50-slot semaphore, and all
 * probes share one ScanState. PollDevice, PollOids and CollectDeviceWithWalkStatus each settle on
 * an SNMP version, trying V2 before V1, then issue gets and GetNext walks. Supply reading goes
 * through ReadSupplies, which walks columns through WalkForRequest and WalkColumn and stops at the
 * first failed walk. Devices passed in are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using DalmeBex.Agent.Models;

namespace Agent.Client
{
    public static class DevicePoller
    {
        /// <summary>
        /// The order in which versions are tried when a device's version is unknown; it is filled
        /// in by the static constructor.
        /// </summary>
        private static readonly VersionCode[] VersionOrder;
        /// <summary>
        /// The timeout used for the supply walks started from PollDevice and PollOids.
        /// </summary>
        private const int DefaultTimeoutMs = 1500;
        private const string DefaultCommunity = "public";

        /// <summary>
        /// Runs once, before the first use of any member. Assigning OctetString.DefaultEncoding is
        /// a static library setting, so it changes how every OctetString in the process decodes
        /// text, including those created outside this class.
        /// </summary>
        static DevicePoller()
        {
            // V2 comes first, so a device that answers both versions is recorded as version 2 by
            // every detection loop that uses this array.
            VersionOrder = [VersionCode.V2, VersionCode.V1];
            OctetString.DefaultEncoding = DeviceSync.LenientUtf8Encoding.Instance;
        }

        /// <summary>
        /// Returns the last numeric component of an OID, which is the row index for single-index
        /// columns; for example, 1.3.6.1.2.1.43.11.1.1.9.1.3 gives 3. An OID with no dot or a
        /// non-numeric tail gives -1, so all such rows collide on key -1 in the callers'
        /// dictionaries.
        /// </summary>
        private static int GetLastSubId(ObjectIdentifier oid)
        {
            string text = oid.ToString();
            int dot = text.LastIndexOf('.');
            return (dot < 0 || !int.TryParse(text[(dot + 1)..], out int value)) ? -1 : value;
        }

        /// <summary>
        /// Walks one table column with repeated GetNext requests starting at rootOid. It returns
        /// every variable under the root in order, or null with error set on failure; an empty list
        /// means the device had nothing there. At most 200 rows are read, and reaching that limit
        /// counts as failure. Each request waits timeoutMs times the current attempt, so with retry
        /// on and 1500ms the waits are 1500, 3000 and 4500ms before that row is given up.
        /// </summary>
        private static List<Variable> WalkColumn(VersionCode version, IPEndPoint endpoint, OctetString community, string rootOid, int timeoutMs, bool retry, out string error)
        {
            error = null;
            List<Variable> rows = [];
            ObjectIdentifier current = new ObjectIdentifier(rootOid);
            // The trailing dot keeps a root such as ...1.1.9 from also matching a sibling column
            // such as ...1.1.90.
            string prefix = rootOid + ".";
            // attempt goes back to 1 after each good row, so the retry limit applies to each step,
            // not to the whole walk.
            int attempt = 1;
            while (rows.Count < 200)
            {
                ISnmpPdu pdu;
                int status;
                try
                {
                    pdu = new GetNextRequestMessage(Messenger.NextRequestId, version, community, new List<Variable> { new Variable(current) }).GetResponse(timeoutMs * attempt, endpoint).Pdu();
                    status = pdu.ErrorStatus.ToInt32();
                    // Error status 2 (noSuchName under SNMPv1) or an empty varbind list is taken
                    // as the normal end of the column, and the rows gathered so far are returned.
                    if (status == 2 || pdu.Variables.Count == 0)
                        return rows;
                    if (status != 0)
                    {
                        error = $"{rootOid}{StringTable.GetString108()}{status}";
                        return null;
                    }
                    Variable variable = pdu.Variables[0];
                    // Leaving the prefix is the ordinary end of a GetNext walk: the next OID
                    // belongs to a different column.
                    if (!variable.Id.ToString().TrimStart('.').StartsWith(prefix, StringComparison.Ordinal))
                        return rows;
                    if ((variable.Data.ToString() ?? "") == "endOfMibView")
                        return rows;
                    // A reply OID that is not greater than the request would make this loop repeat
                    // forever, so it is treated as a failure.
                    if (variable.Id.CompareTo(current) <= 0)
                    {
                        error = rootOid + ".*: device returned a non-increasing OID";
                        return null;
                    }
                    rows.Add(variable);
                    current = variable.Id;
                    attempt = 1;
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    // Without retry, the first timeout fails the whole walk. With retry, up to
                    // three attempts are made on the same OID.
                    if (retry && attempt < 3)
                    {
                        attempt++;
                        continue;
                    }
                    error = $"{rootOid}: no response (SNMP timeout, {attempt} attempt(s)) after {rows.Count} row(s)";
                    return null;
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a socket error, fails the walk at once with no
                    // retry.
                    error = $"{rootOid}: {ex.GetType().Name}{StringTable.GetString31()}{ex.Message}";
                    return null;
                }
            }
            error = rootOid + ".*: aborted after 200 rows";
            return null;
        }

        /// <summary>
        /// Builds a map from supply row index to a lowercase colorant name by walking a
        /// supply-to-colorant index column and a colorant-name column. If either walk fails, an
        /// empty map is returned and callers fall back to description text. Example: an index row
        /// ending .1.2 with value 3 and a name row ending .1.3 with value " Cyan " give
        /// colorByIndex[2] = "cyan".
        /// </summary>
        private static Dictionary<int, string> GetColorantNames(VersionCode version, IPEndPoint endpoint, OctetString community, int timeoutMs, bool retry)
        {
            Dictionary<int, string> colorByIndex = [];
            string error;
            List<Variable> indexRows = WalkColumn(version, endpoint, community, StringTable.GetString116(), timeoutMs, retry, out error);
            // The name walk is skipped when the index walk failed, so an unresponsive device does
            // not cost a second round of timeouts.
            List<Variable> nameRows = indexRows == null ? null : WalkColumn(version, endpoint, community, StringTable.GetString117(), timeoutMs, retry, out error);
            if (indexRows == null || nameRows == null)
                return colorByIndex;
            Dictionary<int, string> names = [];
            foreach (Variable nameRow in nameRows)
                names[GetLastSubId(nameRow.Id)] = (nameRow.Data.ToString() ?? "").Trim().ToLower();
            foreach (Variable indexRow in indexRows)
            {
                int supplyIndex = GetLastSubId(indexRow.Id);
                int colorantIndex;
                string name;
                // Rows whose colorant index has no name, or only an empty name, are left out
                // rather than mapped to "".
                if (int.TryParse(indexRow.Data.ToString(), out colorantIndex) && names.TryGetValue(colorantIndex, out name) && !string.IsNullOrEmpty(name))
                    colorByIndex[supplyIndex] = name;
            }
            return colorByIndex;
        }

        /// <summary>
        /// Guesses a toner colour from description text, which the caller has already lowercased.
        /// The checks run in the order black, cyan, magenta, yellow, so a description naming two
        /// colours gets the first one in that order. If no word matches, a bracketed code after a
        /// numbered cartridge phrase is compared with four table strings. Anything else returns
        /// null.
        /// </summary>
        private static string ColorFromDescription(string description)
        {
            if (string.IsNullOrEmpty(description))
                return null;
            if (description.Contains("black") || description.Contains("schwarz") || description.Contains("noir"))
                return "black";
            if (description.Contains("cyan"))
                return "cyan";
            if (description.Contains("magenta"))
                return "magenta";
            if (description.Contains("yellow") || description.Contains("gelb"))
                return "yellow";
            // The lazy .+? takes the shortest bracketed text, and only cartridge numbers 1 to 4
            // match.
            Match match = Regex.Match(description, "toner\\s*cartridge\\s+[1-4]\\s*\\[(.+?)\\]");
            if (match.Success)
            {
                string code = match.Groups[1].Value;
                if (code == StringTable.GetString124())
                    return "cyan";
                if (code == StringTable.GetString125())
                    return "magenta";
                if (code == StringTable.GetString126())
                    return "yellow";
                if (code == StringTable.GetString127())
                    return "black";
                return null;
            }
            return null;
        }

        /// <summary>
        /// Reads supply levels, maxima and descriptions as three column walks. It then turns the
        /// rows into a waste-toner state and toner percentages for each colour. Rows are matched
        /// across the columns by their last sub-id. If any walk fails, the result carries only that
        /// walk's Error. If anything throws later, a new PollResult holding only the exception text
        /// replaces any values already set.
        /// </summary>
        private static PollResult ReadSupplies(VersionCode version, IPEndPoint endpoint, OctetString community, int timeoutMs, bool retry)
        {
            // The request struct is passed by ref into WalkForRequest, so each walk reads the same
            // settings and the shared Result. Once Result.Error is set, later walks return null at
            // once.
            PollRequest request = default(PollRequest);
            request.Version = version;
            request.Endpoint = endpoint;
            request.Community = community;
            request.TimeoutMs = timeoutMs;
            // The retry flag is passed on as the retry argument of every column walk.
            request.Retry = retry;
            request.Result = new PollResult();
            try
            {
                List<Variable> levels = WalkForRequest(StringTable.GetString130(), ref request);
                List<Variable> maxima = WalkForRequest(StringTable.GetString131(), ref request);
                List<Variable> descriptions = WalkForRequest(StringTable.GetString132(), ref request);
                // A null list means that walk failed, and its error is already stored on
                // request.Result.
                if (levels == null || maxima == null || descriptions == null)
                    return request.Result;
                // A failed colorant lookup is silent here; the map is simply empty.
                Dictionary<int, string> colorants = GetColorantNames(request.Version, request.Endpoint, request.Community, request.TimeoutMs, request.Retry);
                Dictionary<int, long> maxByIndex = [];
                foreach (Variable maxRow in maxima)
                {
                    long max;
                    // A non-numeric maximum is skipped, which later gives that row a capacity of
                    // 0.
                    if (long.TryParse(maxRow.Data.ToString(), out max))
                        maxByIndex[GetLastSubId(maxRow.Id)] = max;
                }
                Dictionary<int, string> descByIndex = [];
                foreach (Variable descRow in descriptions)
                    descByIndex[GetLastSubId(descRow.Id)] = descRow.Data.ToString()?.ToLower() ?? "";
                // tonerCount counts rows that look like real toner: not waste, none of the
                // excluded description words, and a positive capacity. A device with exactly one
                // such row can then treat a level with no known colour as black.
                int tonerCount = 0;
                foreach (Variable levelRow in levels)
                {
                    int index = GetLastSubId(levelRow.Id);
                    string desc, descValue;
                    desc = descByIndex.TryGetValue(index, out descValue) ? descValue : "";
                    long capacity, capacityValue;
                    capacity = maxByIndex.TryGetValue(index, out capacityValue) ? capacityValue : 0;
                    if (!desc.Contains("waste") && !desc.Contains("resid") && !desc.Contains("used")
                        && !desc.Contains(StringTable.GetString136()) && !desc.Contains(StringTable.GetString137())
                        && !desc.Contains(StringTable.GetString138()) && !desc.Contains(StringTable.GetString139())
                        && !desc.Contains(StringTable.GetString140()) && !desc.Contains(StringTable.GetString141())
                        && !desc.Contains(StringTable.GetString142()) && !desc.Contains(StringTable.GetString143())
                        && !desc.Contains(StringTable.GetString144()) && capacity > 0)
                        tonerCount++;
                }
                for (int position = 0; position < levels.Count; position++)
                {
                    long level;
                    // A row whose level is not numeric is ignored entirely.
                    if (long.TryParse(levels[position].Data.ToString(), out level))
                    {
                        int index = GetLastSubId(levels[position].Id);
                        long capacity, capacityValue;
                        capacity = maxByIndex.TryGetValue(index, out capacityValue) ? capacityValue : 0;
                        string desc, descValue;
                        desc = descByIndex.TryGetValue(index, out descValue) ? descValue : "";
                        // Waste rows are checked first, so a description holding both a waste word
                        // and a colour word is never read as toner.
                        if (desc.Contains("waste") || desc.Contains("resid") || desc.Contains("used"))
                        {
                            // Negative levels are special values: -3 maps to a table string, and
                            // -1 and -2 map to "unknown". Any other negative level, or a positive
                            // level with no capacity, leaves WasteToner unchanged.
                            if (level == -3)
                                request.Result.WasteToner = StringTable.GetString145();
                            else if (level == -1 || level == -2)
                                request.Result.WasteToner = "unknown";
                            else if (capacity > 0 && level >= 0)
                            {
                                // Example: a level of 150 out of 1000 gives 15 percent, reported
                                // as "low", and 40 out of 1000 gives 4, reported as "empty".
                                // Anything above 20 gets the table string.
                                int wastePercent = (int)Math.Round(level * 100.0 / capacity);
                                request.Result.WasteToner = wastePercent <= 5 ? "empty" : wastePercent <= 20 ? "low" : StringTable.GetString145();
                            }
                            else if (level == 0)
                                request.Result.WasteToner = "empty";
                        }
                        else if (!desc.Contains(StringTable.GetString136()) && !desc.Contains(StringTable.GetString137())
                            && !desc.Contains(StringTable.GetString138()) && !desc.Contains(StringTable.GetString139())
                            && !desc.Contains(StringTable.GetString140()) && !desc.Contains(StringTable.GetString141())
                            && !desc.Contains(StringTable.GetString142()) && !desc.Contains(StringTable.GetString143())
                            && !desc.Contains(StringTable.GetString144()) && !desc.Contains(StringTable.GetString149())
                            && !desc.Contains(StringTable.GetString150()) && !desc.Contains(StringTable.GetString151())
                            && level >= 0)
                        {
                            // With a capacity, the percentage is level over capacity, scaled and
                            // clamped to 0..100; for example, 3000 of 12000 gives 25. Without a
                            // capacity, a level from 0 to 100 is taken as the percentage itself,
                            // and a larger level is skipped because it cannot be scaled.
                            int percent;
                            if (capacity > 0)
                                percent = Math.Clamp((int)Math.Round(level * 100.0 / capacity), 0, 100);
                            else
                            {
                                if (level > 100)
                                    continue;
                                percent = (int)level;
                            }
                            string color, colorValue;
                            // The colour comes first from the colorant table, then from the
                            // description, and finally, on a single-toner device, defaults to
                            // black. Rows still without a colour are dropped, and a later row of
                            // the same colour overwrites an earlier one.
                            color = colorants.TryGetValue(index, out colorValue) ? colorValue : null;
                            if (string.IsNullOrEmpty(color))
                                color = ColorFromDescription(desc);
                            if (string.IsNullOrEmpty(color) && tonerCount == 1)
                                color = "black";
                            if (color == "black")
                                request.Result.BlackToner = percent;
                            else if (color == "cyan")
                                request.Result.CyanToner = percent;
                            else if (color == "magenta")
                                request.Result.MagentaToner = percent;
                            else if (color == "yellow")
                                request.Result.YellowToner = percent;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Values gathered before the exception are discarded, so callers see only Error.
                return new PollResult
                {
                    Error = ex.GetType().Name + ": " + ex.Message
                };
            }
            return request.Result;
        }

        private static bool IsPrivateAddress(byte[] bytes)
        {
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
            return bytes[0] == 169 && bytes[1] == 254;
        }

        /// <summary>
        /// Probes every IPv4 address from startIp to endIp inclusive and returns those that answer
        /// SNMP and look like printers, in the order the probes finish rather than address order.
        /// Up to 50 probes run at once. After each address finishes, progress reports the number
        /// done, the total and that address. An invalid address, a reversed range, more than 65,536
        /// addresses, or a non-private start address without allowNonPrivate throws
        /// ArgumentException before any probe starts.
        /// </summary>
        public static async Task<List<Device>> ScanRangeAsync(
            string startIp,
            string endIp,
            IProgress<(int Scanned, int Total, string Ip)> progress = null,
            CancellationToken cancellation = default,
            bool allowNonPrivate = false)
        {
            ScanState state = new ScanState();
            state.progress = progress;
            state.Devices = [];
            if (!IPAddress.TryParse(startIp, out IPAddress startAddr) ||
                !IPAddress.TryParse(endIp, out IPAddress endAddr))
                throw new ArgumentException("Invalid IP address format");
            byte[] startBytes = startAddr.GetAddressBytes();
            byte[] endBytes = endAddr.GetAddressBytes();
            uint startInt = BitConverter.ToUInt32([.. startBytes.Reverse()], 0);
            uint endInt = BitConverter.ToUInt32([.. endBytes.Reverse()], 0);
            if (startInt > endInt)
                throw new ArgumentException("Start IP must be less than or equal to end IP");
            state.total = (int)(endInt - startInt + 1);
            if (state.total > 65536)
                throw new ArgumentException("Range too large. Please scan a /16 subnet or smaller (max 65,536 addresses).");
            // Only the start address is checked against the private ranges.
            if (!allowNonPrivate && !IsPrivateAddress(startBytes))
                throw new ArgumentException("Start IP is not in RFC 1918 private address space (10.x, 172.16-31.x, or 192.168.x). Public IPs can take minutes to scan.");
            state.completed = 0;
            // A slot is taken before each host task starts and released in PollHostAsync's finally
            // block. So at most 50 host tasks are in flight, and the loop waits whenever all slots
            // are busy.
            state.gate = new SemaphoreSlim(50);
            List<Task> tasks = [];
            // A long counter, so an end address of 255.255.255.255 does not wrap it to 0.
            for (long currentInt = startInt; currentInt <= endInt; currentInt++)
            {
                // Each address gets its own context object, so each task reads its own address
                // rather than a loop variable that changes later.
                ScanHostContext host = new ScanHostContext();
                host.state = state;
                // Cancellation throws OperationCanceledException from this loop before the next
                // address is queued. Probes that have already started are not awaited by this
                // call.
                cancellation.ThrowIfCancellationRequested();
                // The number's bytes are reversed back into network order to build the IPAddress.
                byte[] ipBytes = [.. BitConverter.GetBytes((uint)currentInt).Reverse()];
                host.address = new IPAddress(ipBytes).ToString();
                await host.state.gate.WaitAsync(cancellation);
                tasks.Add(Task.Run(host.PollHostAsync, cancellation));
            }
            // WhenAll waits for every queued probe, so Devices is complete when it is returned.
            await Task.WhenAll(tasks);
            return state.Devices;
        }

        /// <summary>
        /// Decides whether one address is an SNMP printer and builds a Device for it, trying each
        /// version in VersionOrder with the community "public". If a version's system get fails or
        /// returns nothing, the next version is tried. The first version that answers decides,
        /// returning either a Device or null. Every failure, including an address that cannot be
        /// parsed, ends in null rather than an exception.
        /// </summary>
        private static async Task<Device> ProbeDeviceAsync(string address)
        {
            try
            {
                SnmpTarget target = new SnmpTarget();
                target.Endpoint = new IPEndPoint(IPAddress.Parse(address), 161);
                target.community = new OctetString("public");
                VersionCode[] versions = VersionOrder;

                for (int versionIndex = 0; versionIndex < versions.Length; versionIndex++)
                {
                    VersionProbe probe = new VersionProbe();
                    probe.target = target;
                    probe.version = versions[versionIndex];
                    try
                    {
                        // Only this first get runs on the thread pool. The later gets below are
                        // blocking calls on whichever thread continues.
                        IList<Variable> system = await Task.Run<IList<Variable>>(probe.GetSystemVariables);
                        if (system == null || system.Count == 0)
                        {
                            continue;
                        }
                        // The system list holds sysDescr, sysName and sysLocation in the order
                        // they were requested, and they are read by position.
                        string sysDescr = system.Count > 0 ? system[0].Data.ToString() : null;
                        string sysName = system.Count > 1 ? system[1].Data.ToString() : null;
                        string location = system.Count > 2 ? system[2].Data.ToString() : null;
                        // A missing or blank location becomes null rather than the marker text.
                        if (location == "noSuchObject" || location == "noSuchInstance" || string.IsNullOrWhiteSpace(location))
                            location = null;
                        string model = null;
                        // The model OIDs are tried in order, and the first readable value that is
                        // not a placeholder wins. A failed get just moves on to the next OID.
                        string[] modelOids = new[] { "1.3.6.1.2.1.25.3.2.1.3.1", "1.3.6.1.4.1.367.3.2.1.1.1.11" };
                        foreach (string modelOid in modelOids)
                        {
                            try
                            {
                                IList<Variable> modelVars = Messenger.Get(probe.version, target.Endpoint, target.community, new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier(modelOid))
                                }, 1500);
                                if (modelVars.Count > 0)
                                {
                                    string value = modelVars[0].Data.ToString();
                                    if (!string.IsNullOrWhiteSpace(value) && value != StringTable.GetString303() && value != "noSuchObject" && value != "noSuchInstance")
                                    {
                                        model = value;
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }

                        // sysName is used as the model when no model OID gave any text.
                        if (string.IsNullOrWhiteSpace(model) && !string.IsNullOrWhiteSpace(sysName))
                        {
                            model = sysName;
                        }
                        string serial = null;
                        // Each OID in this array is tried in turn until one gives a value, which
                        // becomes the serial number.
                        string[] serialOids = new[] { "1.3.6.1.2.1.43.5.1.1.17.1", "1.3.6.1.2.1.43.5.1.1.17.1" };
                        foreach (string oid in serialOids)
                        {
                            try
                            {
                                IList<Variable> result = Messenger.Get(probe.version, target.Endpoint, target.community, new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier(oid))
                                }, 1500);
                                if (result.Count > 0)
                                {
                                    string value = result[0].Data.ToString();
                                    if (!string.IsNullOrWhiteSpace(value) && value != StringTable.GetString303() && value != "noSuchObject" && value != "noSuchInstance")
                                    {
                                        serial = value;
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                        // The printer checks run from strongest to weakest: a serial number, then
                        // a readable device-status entry, then a readable page counter, then
                        // keywords in sysName. Each check runs only if the earlier ones failed.
                        bool isPrinter = !string.IsNullOrWhiteSpace(serial);
                        if (!isPrinter)
                        {
                            try
                            {
                                IList<Variable> statusVars = Messenger.Get(probe.version, target.Endpoint, target.community, new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1"))
                                }, 1500);
                                if (statusVars.Count > 0)
                                {
                                    string statusText = statusVars[0].Data.ToString();
                                    // Any returned value other than the missing-object markers
                                    // counts, whatever its content.
                                    isPrinter = statusText != "noSuchObject" && statusText != "noSuchInstance";
                                }
                            }
                            catch { }
                        }
                        if (!isPrinter)
                        {
                            try
                            {
                                IList<Variable> counterVars = Messenger.Get(probe.version, target.Endpoint, target.community, new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1.1"))
                                }, 1500);
                                if (counterVars.Count > 0)
                                {
                                    string counterText = counterVars[0].Data.ToString();
                                    isPrinter = counterText != "noSuchObject" && counterText != "noSuchInstance";
                                }
                            }
                            catch { }
                        }
                        if (!isPrinter && !string.IsNullOrWhiteSpace(sysName))
                        {
                            string lowerName = sysName.ToLower();
                            // The lowercased sysName is matched by substring against the listed
                            // table strings and one literal.
                            isPrinter = lowerName.Contains(StringTable.GetString305()) || lowerName.Contains(StringTable.GetString306()) ||
                                lowerName.Contains(StringTable.GetString307()) || lowerName.Contains(StringTable.GetString308()) ||
                                lowerName.Contains(StringTable.GetString32()) || lowerName.Contains(StringTable.GetString21()) ||
                                lowerName.Contains(StringTable.GetString20()) || lowerName.Contains(StringTable.GetString43()) ||
                                lowerName.Contains(StringTable.GetString49()) || lowerName.Contains(StringTable.GetString52()) ||
                                lowerName.Contains("ricoh") || lowerName.Contains(StringTable.GetString46()) ||
                                lowerName.Contains(StringTable.GetString34()) || lowerName.Contains(StringTable.GetString36()) ||
                                lowerName.Contains(StringTable.GetString35()) || lowerName.Contains(StringTable.GetString50()) ||
                                lowerName.Contains(StringTable.GetString309()) || lowerName.Contains(StringTable.GetString310()) ||
                                lowerName.Contains(StringTable.GetString311()) || lowerName.Contains(StringTable.GetString312()) ||
                                lowerName.Contains(StringTable.GetString313()) || lowerName.Contains(StringTable.GetString314());
                        }

                        if (!isPrinter)
                        {
                            return null;
                        }

                        // Hostname holds sysDescr, not sysName. Status starts as "Online" because
                        // the device has just answered, and SnmpVersion stores 1 for V1 and 2
                        // otherwise.
                        return new Device
                        {
                            IpAddress = address,
                            Hostname = sysDescr,
                            Model = model,
                            SerialNumber = serial,
                            Location = location,
                            Status = "Online",
                            SnmpVersion = probe.version == VersionCode.V1 ? 1 : 2
                        };
                    }
                    catch { }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gets one OID, with optional retries on a timeout or socket error: up to three attempts
        /// with timeouts of 1500, 3000 and 4500ms. The last attempt's exception, and any other
        /// exception type on any attempt, reach the caller, because the when filters apply only
        /// while attempts remain.
        /// </summary>
        private static IList<Variable> GetWithRetry(VersionCode version, IPEndPoint endpoint, OctetString community, string oid, bool retry)
        {
            int maxAttempts = retry ? 3 : 1;
            int attempt = 1;
            IList<Variable> result;
            while (true)
            {
                try
                {
                    result = Messenger.Get(version, endpoint, community, new List<Variable>
                    {
                        new Variable(new ObjectIdentifier(oid))
                    }, 1500 * attempt);
                    break;
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) when (attempt < maxAttempts)
                {
                }
                catch (System.Net.Sockets.SocketException) when (attempt < maxAttempts)
                {
                }
                // This line is reached only after a filtered catch has swallowed the exception.
                attempt++;
            }
            return result;
        }

        /// <summary>
        /// Refreshes one device's page counters, toner levels, status and SNMP version in place,
        /// and returns the same object. Counters come first from driver-catalog entries for the
        /// model, then from derived sums, then from fixed fallback OIDs; supplies and status are
        /// read after that. found becomes true once any of these reads succeeds, and it switches on
        /// retries for later gets. The first version that sets found returns early.
        /// </summary>
        public static Device PollDevice(Device device)
        {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(device.IpAddress), 161);
            OctetString community = new OctetString("public");
            bool found = false;
            // A version of 0 means unknown. A 1000ms sysDescr get for each candidate picks the
            // first version that answers. If none answers, the device is marked Offline and its
            // counts are left untouched.
            if (device.SnmpVersion == 0)
            {
                bool detected = false;
                foreach (VersionCode candidate in VersionOrder)
                {
                    try
                    {
                        if (Messenger.Get(candidate, endpoint, community, new List<Variable>
                        {
                            new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0"))
                        }, 1000).Count > 0)
                        {
                            device.SnmpVersion = candidate == VersionCode.V1 ? 1 : 2;
                            detected = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                if (!detected)
                {
                    device.Status = "Offline";
                    device.LastPolled = DateTime.UtcNow;
                    return device;
                }
            }
            // The counts are read afresh on each poll, so values kept from the last one do not
            // skip the derived counts below; a device that answers nothing gets them back.
            var lastCounts = (device.PageCountTotal, device.PageCountBW, device.PageCountColor);
            device.PageCountTotal = device.PageCountBW = device.PageCountColor = null;
            // After detection the stored version is 1 or 2, so only one version is tried. Any
            // other stored value tries both, in VersionOrder.
            VersionCode[] versions = device.SnmpVersion switch
            {
                1 => new[] { VersionCode.V1 },
                2 => new[] { VersionCode.V2 },
                _ => VersionOrder,
            };
            foreach (VersionCode version in versions)
            {
                try
                {
                    // The catalog is queried for each field with the model class and the model, so
                    // the OIDs tried depend on what the catalog holds for this model.
                    string modelClass = DriverCatalog.ClassifyModel(device.Model);
                    Dictionary<string, long> counters = [];
                    string[] fields = ["pageCountTotal", "pageCountBW", "pageCountColor",
                               "pageCountBWPrinter", "pageCountColorPrinter", "pageCountBWCopier", "pageCountColorCopier",
                               StringTable.GetString159(), StringTable.GetString160(), StringTable.GetString161(), StringTable.GetString162(),
                               "pageCountBWCopierPrinter", "pageCountColorCopierPrinter",
                               StringTable.GetString165(), StringTable.GetString166(), StringTable.GetString167(),
                               StringTable.GetString168(), StringTable.GetString169(), StringTable.GetString170(),
                               "copierPageCountBW", "printerPageCountBW", "copierPageCountColor", "printerPageCountColor"];
                    foreach (string field in fields)
                    {
                        foreach (CatalogEntry entry in DriverCatalog.FindDriversByVendor(field, modelClass, device.Model))
                        {
                            // Field names ending in ".0" are summed across every matching catalog
                            // entry, and zero is allowed. All other fields take the first positive
                            // value and skip the remaining entries.
                            if (field.EndsWith(".0"))
                            {
                                try
                                {
                                    // found doubles as the retry flag, so retries are spent only
                                    // on a device that has already answered in this poll.
                                    IList<Variable> sumVars = GetWithRetry(version, endpoint, community, entry.Oid, found);
                                    if (sumVars.Count > 0)
                                    {
                                        string sumText = sumVars[0].Data.ToString();
                                        if (sumText != "noSuchObject" && sumText != "noSuchInstance" && long.TryParse(sumText, out long sumValue) && sumValue >= 0)
                                        {
                                            counters[field] = counters.GetValueOrDefault(field, 0L) + sumValue;
                                            found = true;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                // Once a non-summed field holds a value, the rest of its entries
                                // are skipped.
                                if (counters.ContainsKey(field))
                                {
                                    break;
                                }
                                try
                                {
                                    IList<Variable> valueVars = GetWithRetry(version, endpoint, community, entry.Oid, found);
                                    if (valueVars.Count > 0)
                                    {
                                        string valueText = valueVars[0].Data.ToString();
                                        // Zero is rejected here, so a counter that reads 0 leaves
                                        // the field to later entries or to the fallbacks.
                                        if (valueText != "noSuchObject" && valueText != "noSuchInstance" && long.TryParse(valueText, out long counterValue) && counterValue > 0)
                                        {
                                            counters[field] = counterValue;
                                            found = true;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    // Direct totals take priority; the derived steps below only fill values that
                    // are still null.
                    if (counters.TryGetValue("pageCountTotal", out long total))
                    {
                        device.PageCountTotal = (int)total;
                    }
                    if (counters.TryGetValue("pageCountBW", out long bwTotal))
                    {
                        device.PageCountBW = (int)bwTotal;
                    }
                    if (counters.TryGetValue("pageCountColor", out long colorTotal))
                    {
                        device.PageCountColor = (int)colorTotal;
                    }
                    if (!device.PageCountBW.HasValue && counters.TryGetValue("copierPageCountBW", out long copierBw) && counters.TryGetValue("printerPageCountBW", out long printerBw))
                    {
                        // Copier counts are weighted double in this sum; for example, copier 1000
                        // and printer 500 give 2500.
                        device.PageCountBW = (int)(copierBw * 2 + printerBw);
                        found = true;
                    }
                    if (!device.PageCountColor.HasValue && counters.TryGetValue("copierPageCountColor", out long copierColor) && counters.TryGetValue("printerPageCountColor", out long printerColor))
                    {
                        device.PageCountColor = (int)(copierColor * 2 + printerColor);
                        found = true;
                    }
                    if (!device.PageCountBW.HasValue)
                    {
                        // Adds whichever of the printer, copier and copier-printer parts exist;
                        // any one of them is enough to set the BW count.
                        long bwSum = 0;
                        bool hasBwPart = false;
                        if (counters.TryGetValue("pageCountBWPrinter", out long bwPrinter)) { bwSum += bwPrinter; hasBwPart = true; }
                        if (counters.TryGetValue("pageCountBWCopier", out long bwCopier)) { bwSum += bwCopier; hasBwPart = true; }
                        if (counters.TryGetValue("pageCountBWCopierPrinter", out long bwCopierPrinter)) { bwSum += bwCopierPrinter; hasBwPart = true; }
                        if (hasBwPart)
                        {
                            device.PageCountBW = (int)bwSum;
                            found = true;
                        }
                    }
                    if (!device.PageCountColor.HasValue)
                    {
                        long colorSum = 0;
                        bool hasColorPart = false;
                        if (counters.TryGetValue("pageCountColorPrinter", out long colorPrinter)) { colorSum += colorPrinter; hasColorPart = true; }
                        if (counters.TryGetValue("pageCountColorCopier", out long colorCopier)) { colorSum += colorCopier; hasColorPart = true; }
                        if (counters.TryGetValue("pageCountColorCopierPrinter", out long colorCopierPrinter)) { colorSum += colorCopierPrinter; hasColorPart = true; }
                        // The two table-named fields are used only when none of the three colour
                        // parts was found.
                        if (!hasColorPart)
                        {
                            if (counters.TryGetValue(StringTable.GetString160(), out long colorFallback1)) { colorSum += colorFallback1; hasColorPart = true; }
                            if (counters.TryGetValue(StringTable.GetString162(), out long colorFallback2)) { colorSum += colorFallback2; hasColorPart = true; }
                        }
                        if (hasColorPart)
                        {
                            device.PageCountColor = (int)colorSum;
                            found = true;
                        }
                    }
                    if (!device.PageCountTotal.HasValue && device.PageCountBW.HasValue)
                    {
                        // A total is derived only from a known BW count, and a missing colour
                        // count is taken as 0; for example, BW 8000 with no colour gives a total
                        // of 8000.
                        device.PageCountTotal = device.PageCountBW.Value + device.PageCountColor.GetValueOrDefault();
                        found = true;
                    }
                    // The fallback chain runs unless a total exists and something was read in this
                    // poll.
                    if (!(device.PageCountTotal.HasValue && found))
                    {
                        try
                        {
                            // Three counters are requested in one get and read by position. A
                            // numeric first value sets PageCountTotal even when it is zero.
                            IList<Variable> baseVarsCounters = Messenger.Get(version, endpoint, community, new List<Variable>
                            {
                                new Variable(new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1")),
                                new Variable(new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1.2")),
                                new Variable(new ObjectIdentifier("1.3.6.1.2.1.43.10.2.1.4.1.3"))
                            }, 1500);

                            if (baseVarsCounters.Count >= 1 && long.TryParse(baseVarsCounters[0].Data.ToString(), out long countTotal))
                            {
                                device.PageCountTotal = (int)countTotal;
                                found = true;
                            }
                            long countBw = 0, countColor = 0;
                            // BW and colour from this get count only when they are positive.
                            bool hasBw = baseVarsCounters.Count >= 2 && long.TryParse(baseVarsCounters[1].Data.ToString(), out countBw) && countBw > 0;
                            bool hasColor = baseVarsCounters.Count >= 3 && long.TryParse(baseVarsCounters[2].Data.ToString(), out countColor) && countColor > 0;

                            if (hasBw) device.PageCountBW = (int)countBw;
                            if (hasColor) device.PageCountColor = (int)countColor;

                            if (!hasBw || !hasColor)
                            {
                                try
                                {
                                    IList<Variable> procCounters = Messenger.Get(version, endpoint, community, new List<Variable>
                                    {
                                        new Variable(new ObjectIdentifier(StringTable.GetString64())),
                                        new Variable(new ObjectIdentifier(StringTable.GetString67())),
                                        new Variable(new ObjectIdentifier(StringTable.GetString70())),
                                        new Variable(new ObjectIdentifier(StringTable.GetString73()))
                                    }, 1500);
                                    if (!hasBw && procCounters.Count >= 2 && long.TryParse(procCounters[0].Data.ToString(), out long bwLife) &&
                                        long.TryParse(procCounters[1].Data.ToString(), out long bwPerc))
                                    {
                                        // This uses the same double weighting as the derived
                                        // copier sums: the first value of each pair counts twice,
                                        // so 300 and 100 give 700.
                                        device.PageCountBW = (int)(bwLife * 2 + bwPerc);
                                    }
                                    if (!hasColor && procCounters.Count >= 4 && long.TryParse(procCounters[2].Data.ToString(), out long colLife) &&
                                        long.TryParse(procCounters[3].Data.ToString(), out long colPerc))
                                    {
                                        device.PageCountColor = (int)(colLife * 2 + colPerc);
                                    }
                                }
                                catch { }
                            }
                        }
                        catch
                        {
                        }
                        // Each OID is tried in turn, and the first numeric answer becomes the
                        // total.
                        if (!device.PageCountTotal.HasValue)
                        {
                            foreach (string oid in new[] { "1.3.6.1.2.1.43.10.2.1.4.1.1", "1.3.6.1.2.1.43.10.2.1.4" })
                            {
                                try
                                {
                                    IList<Variable> result = Messenger.Get(version, endpoint, community, new List<Variable>
                                    {
                                        new Variable(new ObjectIdentifier(oid))
                                    }, 1500);
                                    if (result.Count > 0)
                                    {
                                        string value = result[0].Data.ToString();
                                        if (value != "noSuchObject" && value != "noSuchInstance" && long.TryParse(value, out long count))
                                        {
                                            device.PageCountTotal = (int)count;
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        // The BW fallbacks run in two more steps. The values they set, like those
                        // from the step above, do not set found, so on their own they do not count
                        // as a successful poll.
                        if (!device.PageCountBW.HasValue)
                        {
                            try
                            {
                                IList<Variable> baseVars = Messenger.Get(version, endpoint, community, new List<Variable>
                                {
                                    new Variable(new ObjectIdentifier(StringTable.GetString78())),
                                    new Variable(new ObjectIdentifier(StringTable.GetString80()))
                                }, 1500);
                                if (baseVars.Count >= 1)
                                {
                                    string bwStr = baseVars[0].Data.ToString();
                                    // Unlike most fallback reads, this one accepts zero for BW;
                                    // colour must still be positive.
                                    if (bwStr != "noSuchObject" && bwStr != "noSuchInstance" && long.TryParse(bwStr, out long bw))
                                    {
                                        device.PageCountBW = (int)bw;
                                    }
                                }
                                if (baseVars.Count >= 2)
                                {
                                    string colStr = baseVars[1].Data.ToString();
                                    if (colStr != "noSuchObject" && colStr != "noSuchInstance" && long.TryParse(colStr, out long col) && col > 0)
                                    {
                                        device.PageCountColor = (int)col;
                                    }
                                }
                            }
                            catch
                            {
                            }
                            if (!device.PageCountBW.HasValue)
                            {
                                try
                                {
                                    IList<Variable> hrVars = Messenger.Get(version, endpoint, community, new List<Variable>
                                    {
                                        new Variable(new ObjectIdentifier("1.3.6.1.4.1.367.3.2.1.2.19.4.1.1")),
                                        new Variable(new ObjectIdentifier("1.3.6.1.4.1.993.3.1.70.1.7.1.4.64"))
                                    }, 1500);
                                    if (hrVars.Count >= 1)
                                    {
                                        string bwStr = hrVars[0].Data.ToString();
                                        if (bwStr != "noSuchObject" && bwStr != "noSuchInstance" && long.TryParse(bwStr, out long bw) && bw > 0)
                                        {
                                            device.PageCountBW = (int)bw;
                                        }
                                    }
                                    if (hrVars.Count >= 2)
                                    {
                                        string colStr = hrVars[1].Data.ToString();
                                        if (colStr != "noSuchObject" && colStr != "noSuchInstance" && long.TryParse(colStr, out long col) && col > 0)
                                        {
                                            device.PageCountColor = (int)col;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    try
                    {
                        // The supply walks use the default timeout and retry only if something has
                        // already answered in this poll.
                        PollResult supplies = ReadSupplies(version, endpoint, community, DefaultTimeoutMs, found);
                        if (supplies.BlackToner.HasValue)
                            device.TonerBlack = supplies.BlackToner.Value;
                        if (supplies.CyanToner.HasValue)
                            device.TonerCyan = supplies.CyanToner.Value;
                        if (supplies.MagentaToner.HasValue)
                            device.TonerMagenta = supplies.MagentaToner.Value;
                        if (supplies.YellowToner.HasValue)
                            device.TonerYellow = supplies.YellowToner.Value;
                        if (supplies.WasteToner != null)
                            device.WasteToner = supplies.WasteToner;
                        // Only a supply value counts toward found; a walk error on its own does
                        // not.
                        if (supplies.HasAnyValue())
                            found = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        IList<Variable> statusVars = Messenger.Get(version, endpoint, community, new List<Variable>
                        {
                            new Variable(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1"))
                        }, 1500);
                        if (statusVars.Count > 0 && int.TryParse(statusVars[0].Data.ToString(), out int statusCode))
                        {
                            // Here status code 2 gives "Error", which the found branch below turns
                            // into "Online". Code 5 and any unknown code give "Offline".
                            device.Status = statusCode switch
                            {
                                1 => StringTable.GetString175(),
                                2 => "Error",
                                3 => "Low Toner",
                                4 => "Online",
                                5 => "Offline",
                                _ => "Offline",
                            };
                            found = true;
                        }
                    }
                    catch
                    {
                    }
                    if (found)
                    {
                        device.SnmpVersion = version == VersionCode.V1 ? 1 : 2;
                        // Reading a status sets found, so a status of "Error" always reaches this
                        // branch and becomes "Online".
                        if (device.Status == "Error")
                        {
                            device.Status = "Online";
                        }
                        device.LastPolled = DateTime.UtcNow;
                        // Returning here means that, once one version yields data, a later version
                        // in the list is never tried.
                        return device;
                    }
                }
                catch
                {
                }
            }
            // When nothing was found, the device goes Offline and the counts saved before this
            // poll are put back.
            if (!found)
            {
                device.Status = "Offline";
                (device.PageCountTotal, device.PageCountBW, device.PageCountColor) = lastCounts;
            }
            device.LastPolled = DateTime.UtcNow;
            return device;
        }

        /// <summary>
        /// Polls each device in turn on the calling thread and blocks until all are done. It
        /// reports (done, total) after each device and returns the same list, whose devices have
        /// been updated in place.
        /// </summary>
        public static List<Device> PollAll(List<Device> devices, IProgress<(int Polled, int Total)> progress = null)
        {
            for (int index = 0; index < devices.Count; index++)
            {
                PollDevice(devices[index]);
                progress?.Report((index + 1, devices.Count));
            }
            return devices;
        }

        /// <summary>
        /// Reads each mapped OID with one get, plus toner levels and device status, into a
        /// dictionary keyed by label, or by OID when there is no label. An unknown version is
        /// detected as in PollDevice. An empty result marks the device Offline and resets its
        /// version to 0, so the next call detects it again.
        /// </summary>
        public static Dictionary<string, string> PollOids(Device device, List<OidMapping> mappings)
        {
            Dictionary<string, string> values = [];
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(device.IpAddress), 161);
            OctetString community = new OctetString("public");
            if (device.SnmpVersion == 0)
            {
                foreach (VersionCode candidate in VersionOrder)
                {
                    try
                    {
                        if (Messenger.Get(candidate, endpoint, community, new List<Variable>
                        {
                            new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0"))
                        }, 1000).Count > 0)
                        {
                            device.SnmpVersion = candidate == VersionCode.V1 ? 1 : 2;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                if (device.SnmpVersion == 0)
                {
                    device.Status = "Offline";
                    return values;
                }
            }
            // Any stored version other than 1 is polled as V2.
            VersionCode version = device.SnmpVersion == 1 ? VersionCode.V1 : VersionCode.V2;
            foreach (OidMapping mapping in mappings)
            {
                // Mappings with an empty OID, or whose OID starts with the 1.3.6.1.2.1.2.2 prefix
                // written with a leading dot, are skipped. The same prefix without the dot is not
                // skipped.
                if (!string.IsNullOrEmpty(mapping.GetOid()) && !mapping.GetOid().StartsWith(".1.3.6.1.2.1.2.2"))
                {
                    try
                    {
                        IList<Variable> result = Messenger.Get(version, endpoint, community, new List<Variable>
                        {
                            new Variable(new ObjectIdentifier(mapping.GetOid()))
                        }, 1500);
                        if (result.Count > 0)
                        {
                            string value = result[0].Data.ToString();
                            if (value != "noSuchObject" && value != "noSuchInstance" && !string.IsNullOrWhiteSpace(value))
                            {
                                string key = mapping.Label ?? mapping.GetOid();
                                // A key ending in ".0" that was seen before is summed; for
                                // example, "120" then "30" give "150". If either value is not
                                // numeric, the first value stays. Any other repeated key is
                                // overwritten by the later value.
                                if (key.EndsWith(".0") && values.ContainsKey(key))
                                {
                                    if (long.TryParse(values[key], out long existing) && long.TryParse(value, out long added))
                                    {
                                        values[key] = (existing + added).ToString();
                                    }
                                }
                                else
                                {
                                    values[key] = value;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            {
                try
                {
                    bool anyValues = values.Count > 0;
                    // The supply walks retry only when at least one mapped OID answered. In that
                    // case a walk error is also recorded under _walkError; a device that returned
                    // nothing gets no error entry.
                    PollResult supplies = ReadSupplies(version, endpoint, community, DefaultTimeoutMs, anyValues);
                    if (anyValues && supplies.Error != null)
                    {
                        values["_walkError"] = supplies.Error;
                    }
                    if (supplies.BlackToner.HasValue)
                        values["tonerLevelBlack"] = supplies.BlackToner.Value.ToString();
                    if (supplies.CyanToner.HasValue)
                        values["tonerLevelCyan"] = supplies.CyanToner.Value.ToString();
                    if (supplies.MagentaToner.HasValue)
                        values["tonerLevelMagenta"] = supplies.MagentaToner.Value.ToString();
                    if (supplies.YellowToner.HasValue)
                        values["tonerLevelYellow"] = supplies.YellowToner.Value.ToString();
                    if (supplies.WasteToner != null)
                        values["wasteTonerLevel"] = supplies.WasteToner;
                }
                catch
                {
                }
                try
                {
                    IList<Variable> statusVars = Messenger.Get(version, endpoint, community, new List<Variable>
                    {
                        new Variable(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1"))
                    }, 1500);
                    if (statusVars.Count > 0 && int.TryParse(statusVars[0].Data.ToString(), out int statusCode))
                    {
                        // The same hrDeviceStatus codes as in PollDevice; 2 (running) is Online.
                        values["deviceStatus"] = statusCode switch
                        {
                            1 => StringTable.GetString175(),
                            2 => "Online",
                            3 => "Low Toner",
                            4 => "Online",
                            5 => "Offline",
                            _ => "Offline",
                        };
                    }
                }
                catch
                {
                }
            }
            if (values.Count > 0)
            {
                // The status is the mapped device status when one was read, and otherwise Online,
                // because some value was returned.
                device.Status = values.GetValueOrDefault("deviceStatus", "Online");
            }
            else
            {
                device.Status = "Offline";
                device.SnmpVersion = 0;
            }
            device.LastPolled = DateTime.UtcNow;
            return values;
        }

        /// <summary>
        /// Runs the same collection as CollectDeviceWithWalkStatus but discards the walk record for
        /// each root.
        /// </summary>
        public static Dictionary<string, object> CollectDevice(Device device)
        {
            return CollectDeviceWithWalkStatus(device, out _);
        }

        /// <summary>
        /// Collects raw SNMP data by walking a list of subtree roots into one dictionary keyed by
        /// OID, where each entry holds the value text and the type name. The roots come from a
        /// fixed base set, the model text, the device's sysObjectID and the vendor prefixes, which
        /// are walked first. walkStatus gets a start record plus one record for each root, skipped
        /// roots included. No new root is started after 90 seconds or once 8000 entries are stored.
        /// </summary>
        public static Dictionary<string, object> CollectDeviceWithWalkStatus(Device device, out List<Dictionary<string, object>> walkStatus)
        {
            Dictionary<string, object> dictionary = [];
            walkStatus = [];
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(device.IpAddress), 161);
            OctetString community = new OctetString("public");
            DateTime start = DateTime.UtcNow;
            VersionCode version = device.SnmpVersion == 1 ? VersionCode.V1 : VersionCode.V2;
            // This may switch version to whichever one answered the sysObjectID get, and the walks
            // below use that version. The device object itself is not updated.
            string detectedSysObjectId = DetectSysObjectId(endpoint, community, ref version, 5000);
            List<string> roots = ["1.3.6.1.2.1.27.10", "1.3.6.1.4.1.4658.1.1", "1.3.6.1.2.1.7828.2.1"];
            string maker = (device.Model ?? "").ToLower();
            bool makerMatched = true;
            // The lowercase model is matched against table strings to choose vendor roots. No
            // match leaves makerMatched false.
            if (maker.Contains(StringTable.GetString32()) || maker.Contains(StringTable.GetString33()) || maker.Contains(StringTable.GetString34()))
                roots.Add("1.3.6.1.4.1.1602.1.2");
            else if (maker.Contains(StringTable.GetString21()) || maker.Contains(StringTable.GetString20()) ||
                     maker.Contains(StringTable.GetString35()) || maker.Contains(StringTable.GetString36()) ||
                     maker.Contains(StringTable.GetString37()) || maker.Contains(StringTable.GetString38()) ||
                     maker.Contains(StringTable.GetString39()))
                roots.AddRange(new[] { "1.3.6.1.4.1.367.1.5", "1.3.6.1.4.1.1248.1.2" });
            else
                makerMatched = false;
            // Enterprise roots derived from sysObjectID are appended only if they are not already
            // listed.
            foreach (string prefix in GetEnterpriseRoots(detectedSysObjectId, makerMatched))
            {
                if (!roots.Contains(prefix))
                    roots.Add(prefix);
            }
            // When no model matched, every vendor root is added so that none is missed.
            if (!makerMatched)
            {
                foreach (string prefix in new[] { "1.3.6.1.4.1.1602.1.2", "1.3.6.1.4.1.367.1.5", "1.3.6.1.4.1.1248.1.2" })
                {
                    if (!roots.Contains(prefix))
                        roots.Add(prefix);
                }
            }
            var vendorPrefixes = GetVendorPrefixes(detectedSysObjectId, maker);
            // Removing the vendor prefixes and then reinserting them at the front means they are
            // walked first and appear only once.
            roots.RemoveAll(vendorPrefixes.Contains);
            roots.InsertRange(0, vendorPrefixes);
            var ws = new Dictionary<string, object>
            {
                ["oid"] = "walk:start",
                ["pdus"] = 0
            };
            // The start record's error slot carries the chosen version and the sysObjectID text;
            // for example, "v2; sysObjectID=none" when detection failed.
            ws["error"] = $"v{(version == VersionCode.V1 ? 1 : 2)}; sysObjectID={detectedSysObjectId ?? "none"}";
            ws["ms"] = (long)(DateTime.UtcNow - start).TotalMilliseconds;
            walkStatus.Add(ws);
            foreach (string root in roots)
            {
                long elapsedMs = (long)(DateTime.UtcNow - start).TotalMilliseconds;
                // A root past the limit still gets a record, marked skipped:deadline, so
                // walkStatus keeps one entry for each root.
                if (elapsedMs > 90000L || dictionary.Count >= 8000)
                {
                    walkStatus.Add(new Dictionary<string, object>
                    {
                        ["oid"] = root,
                        ["pdus"] = 0,
                        ["error"] = "skipped:deadline",
                        ["ms"] = 0L
                    });
                    continue;
                }
                // Each root's budget is what remains of the 90 seconds, held between 1 and 20
                // seconds. At 50000ms elapsed a root gets 20000, at 85000ms it gets 5000, and at
                // 89500ms it still gets 1000.
                int budgetMs = (int)Math.Min(20000L, Math.Max(1000L, 90000L - elapsedMs));
                walkStatus.Add(WalkSubtree(version, endpoint, community, root, 5000, budgetMs, 3000, dictionary));
            }
            return dictionary;
        }

        /// <summary>
        /// Reads sysObjectID, trying the given version first and then the other. On success it sets
        /// version to the one that answered and returns the OID without a leading dot. When neither
        /// answers with a usable value, it returns null and leaves version unchanged.
        /// </summary>
        private static string DetectSysObjectId(IPEndPoint endpoint, OctetString community, ref VersionCode version, int timeoutMs)
        {
            foreach (VersionCode candidate in (version == VersionCode.V1 ? new[] { VersionCode.V1, VersionCode.V2 } : new[] { VersionCode.V2, VersionCode.V1 }))
            {
                try
                {
                    IList<Variable> result = Messenger.Get(candidate, endpoint, community, new List<Variable>
                    {
                        new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.2.0"))
                    }, timeoutMs);
                    if (result.Count > 0)
                    {
                        string value = (result[0].Data.ToString() ?? "").Trim().TrimStart('.');
                        if (value.Length > 0 && value != "noSuchObject" && value != "noSuchInstance" && value != "endOfMibView")
                        {
                            version = candidate;
                            return value;
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// From an enterprise sysObjectID, returns the root two levels in (the enterprise number
        /// plus the next arc). When no model matched, it also returns the bare enterprise root.
        /// Example: 1.3.6.1.4.1.9999.5.2 gives 1.3.6.1.4.1.9999.5, plus 1.3.6.1.4.1.9999 if
        /// unmatched. Anything outside 1.3.6.1.4.1 gives an empty list.
        /// </summary>
        private static List<string> GetEnterpriseRoots(string sysObjectId, bool makerMatched)
        {
            var roots = new List<string>();
            if (string.IsNullOrWhiteSpace(sysObjectId))
                return roots;
            if (!sysObjectId.StartsWith("1.3.6.1.4.1.", StringComparison.Ordinal))
                return roots;

            var suffix = sysObjectId["1.3.6.1.4.1.".Length..].Split('.');
            if (suffix.Length == 0 || suffix[0].Length == 0)
                return roots;

            var enterpriseRoot = "1.3.6.1.4.1." + suffix[0];
            if (suffix.Length >= 2 && suffix[1].Length > 0)
                roots.Add(enterpriseRoot + "." + suffix[1]);
            if (!makerMatched)
                roots.Add(enterpriseRoot);
            return roots;
        }

        /// <summary>
        /// Two prefixes are always returned. Two more are added when sysObjectID lies under the
        /// 1.3.6.1.4.1.367 arc or the lowercase model starts with the literal tested. The caller
        /// walks these ahead of all other roots.
        /// </summary>
        private static List<string> GetVendorPrefixes(string sysObjectId, string maker)
        {
            var prefixes = new List<string>
            {
                "1.3.6.1.4.1.367.3.2.1.2.19.5.1",
                "1.3.6.1.4.1.367.3.2.1.2.19.2"
            };

            if ((sysObjectId ?? "").StartsWith("1.3.6.1.4.1.367.", StringComparison.Ordinal) ||
                maker.StartsWith("ricoh"))
            {
                prefixes.Add("1.3.6.1.4.1.367.3.2.1.2.1.4.1");
                prefixes.Add("1.3.6.1.4.1.367.3.2.1.2.19.4.1.2");
            }

            return prefixes;
        }

        /// <summary>
        /// Builds an OID past a stuck one by cutting it after a chosen component and incrementing
        /// that component, so the next GetNext skips the rest of that branch. depth counts back
        /// from the last component. Example: with root 1.3.6.1.4.1.9999 (7 parts) and OID
        /// 1.3.6.1.4.1.9999.1.2.5, depth 0 gives ...9999.1.2.6, depth 1 gives ...9999.1.3, depth 2
        /// gives ...9999.2, and depth 3 gives null because the cut would fall inside the root.
        /// </summary>
        private static ObjectIdentifier BackstepOid(ObjectIdentifier oid, string root, int depth)
        {
            uint[] numerical = oid.ToNumerical();
            int rootLength = root.Split('.').Length;
            int position = numerical.Length - 1 - depth;
            if (position < rootLength)
            {
                return null;
            }
            uint[] next = numerical.Take(position + 1).ToArray();
            next[position]++;
            return new ObjectIdentifier(next);
        }

        /// <summary>
        /// Walks one subtree with GetNext, storing each value in results under its OID without the
        /// leading dot. It returns a record of the root, the stored count, the reason the walk
        /// ended and the elapsed ms. The walk stops at the deadline, at maxPdus stored values, on
        /// leaving the subtree, on an error status or on any exception other than a timeout; every
        /// stop sets the reason text. A timeout is retried once on the same OID, and a second one
        /// backsteps past the stuck OID, up to six times per walk.
        /// </summary>
        private static Dictionary<string, object> WalkSubtree(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            string root,
            int timeoutMs,
            int deadlineMs,
            int maxPdus,
            Dictionary<string, object> results)
        {
            DateTime utcNow = DateTime.UtcNow;
            ObjectIdentifier lastOid = new ObjectIdentifier(root);
            string prefix = root + ".";
            int pdus = 0;
            string walkError = null;
            bool retried = false;
            // backstepAttempts deepens the backstep when stuck points come one after another, and
            // it returns to 0 after any good reply. backstepped records each OID that was skipped.
            int backstepAttempts = 0;
            var backstepped = new List<string>();

            while (true)
            {
                TimeSpan elapsed = DateTime.UtcNow - utcNow;
                // The deadline is checked only between requests, so a walk can run up to one
                // request timeout past it.
                if (elapsed.TotalMilliseconds > deadlineMs)
                {
                    walkError = $"deadline exceeded ({deadlineMs}ms)";
                    break;
                }

                // pdus counts stored values, not requests, so missing-object replies do not use up
                // the limit.
                if (pdus >= maxPdus)
                {
                    walkError = $"max pdus reached ({maxPdus})";
                    break;
                }

                ISnmpPdu response;
                Variable variable;
                try
                {
                    response = new GetNextRequestMessage(Messenger.NextRequestId, version, community, new List<Variable>
                    {
                        new Variable(lastOid)
                    }).GetResponse(timeoutMs, endpoint).Pdu();

                    int errorStatus = response.ErrorStatus.ToInt32();
                    if (errorStatus == 2)
                    {
                        walkError = StringTable.GetString214();
                        break;
                    }

                    if (errorStatus != 0)
                    {
                        walkError = $"error status {errorStatus}";
                        break;
                    }

                    if (response.Variables.Count == 0)
                    {
                        walkError = StringTable.GetString214();
                        break;
                    }

                    variable = response.Variables[0];
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    if (!retried)
                    {
                        retried = true;
                        continue;
                    }

                    // Clearing retried gives the backstepped OID its own retry.
                    retried = false;
                    // When six backsteps have been made, or no backstep fits inside the root, the
                    // walk ends with a timeout reason.
                    ObjectIdentifier step = backstepped.Count < 6 ? BackstepOid(lastOid, root, backstepAttempts) : null;
                    if (step == null)
                    {
                        walkError = $"timeout after {timeoutMs}ms";
                        break;
                    }

                    backstepped.Add(lastOid.ToString().TrimStart('.'));
                    backstepAttempts++;
                    lastOid = step;
                    continue;
                }
                catch (Exception ex)
                {
                    walkError = ex.GetType().Name + StringTable.GetString216();
                    break;
                }

                if (variable.Id.CompareTo(lastOid) <= 0)
                {
                    walkError = "device did not advance OID";
                    break;
                }

                string responseOid = variable.Id.ToString().TrimStart('.');
                // The root itself is accepted, as well as anything under the root followed by a
                // dot.
                if (responseOid != root && !responseOid.StartsWith(prefix, StringComparison.Ordinal))
                {
                    walkError = StringTable.GetString214();
                    break;
                }

                string valueText = variable.Data.ToString() ?? "";
                if (valueText == "endOfMibView")
                {
                    walkError = "device returned endOfMibView";
                    break;
                }

                // Missing-object markers move the walk forward but are neither stored nor counted.
                if (valueText != "noSuchObject" && valueText != "noSuchInstance")
                {
                    // All roots share one dictionary, so an OID reached from two roots keeps the
                    // later value.
                    results[responseOid] = new Dictionary<string, object>
                    {
                        ["value"] = valueText,
                        ["type"] = variable.Data.TypeCode.ToString()
                    };
                    pdus++;
                }
                lastOid = variable.Id;
                retried = false;
                backstepAttempts = 0;
            }

            if (backstepped.Count > 0)
            {
                // At most the first three skipped OIDs are listed after the end reason, together
                // with the total number of backsteps.
                walkError = $"{walkError}; backstepped {backstepped.Count}x from: {string.Join(", ", backstepped.Take(3))}";
            }

            var wRecord = new Dictionary<string, object>
            {
                ["oid"] = root,
                ["pdus"] = pdus,
                ["error"] = walkError
            };
            wRecord["ms"] = (long)(DateTime.UtcNow - utcNow).TotalMilliseconds;
            return wRecord;
        }

        /// <summary>
        /// Returns null at once if an earlier walk on this request failed. Otherwise it walks the
        /// column and, on failure, stores the error on the shared result, so later walks are
        /// skipped.
        /// </summary>
        private static List<Variable> WalkForRequest(string rootOid, ref PollRequest request)
        {
            if (request.Result.Error != null)
            {
                return null;
            }

            string error;
            List<Variable> list = WalkColumn(request.Version, request.Endpoint, request.Community, rootOid, request.TimeoutMs, request.Retry, out error);
            if (list == null)
            {
                request.Result.Error = error;
            }

            return list;
        }

        /// <summary>
        /// A null field means the value was not read. Toner values are percentages from 0 to 100,
        /// and WasteToner is a status word.
        /// </summary>
        public sealed class PollResult
        {
            public int? BlackToner;
            public int? CyanToner;
            public int? MagentaToner;
            public int? YellowToner;
            public string WasteToner;
            public string Error;

            /// <summary>
            /// Error is not counted, so a result holding only an error reports no value.
            /// </summary>
            public bool HasAnyValue()
            {
                return BlackToner.HasValue || CyanToner.HasValue || MagentaToner.HasValue || YellowToner.HasValue || WasteToner != null;
            }
        }

        /// <summary>
        /// oid starts as "", so GetOid is non-null unless it was set to null. Label may be null, in
        /// which case PollOids keys the value by the OID.
        /// </summary>
        public class OidMapping
        {
            private string label;

            public string GetOid() => oid;

            public void SetOid(string value)
            {
                oid = value;
            }

            public string Label
            {
                get => label;
                set => label = value;
            }

            private string oid = "";
        }

        /// <summary>
        /// Shared by every host task of one scan: Devices is locked on each add, completed is
        /// changed only through Interlocked, and gate limits how many probes run at once.
        /// </summary>
        private sealed class ScanState
        {
            public List<Device> Devices;
            public int completed;
            public IProgress<(int Scanned, int Total, string Ip)> progress;
            public int total;
            public SemaphoreSlim gate;
        }

        private sealed class ScanHostContext
        {
            public string address;
            public ScanState state;

            /// <summary>
            /// The finally block counts the host, reports progress and frees the semaphore slot
            /// even when probing throws; without the release, the scan loop would stall after 50
            /// hosts. Progress can be reported from several threads at once and out of address
            /// order.
            /// </summary>
            internal async Task PollHostAsync()
            {
                try
                {
                    Device device = await ProbeDeviceAsync(address);
                    if (device != null)
                    {
                        lock (state.Devices)
                        {
                            state.Devices.Add(device);
                        }
                    }
                }
                finally
                {
                    int completed = Interlocked.Increment(ref state.completed);
                    state.progress?.Report((completed, state.total, address));
                    state.gate.Release();
                }
            }
        }

        /// <summary>
        /// Holds the endpoint (port 161) and community shared by all version probes of one address.
        /// </summary>
        private sealed class SnmpTarget
        {
            public IPEndPoint Endpoint;
            public OctetString community;
        }

        private sealed class VersionProbe
        {
            public VersionCode version;
            public SnmpTarget target;

            /// <summary>
            /// Requests sysDescr, sysName and sysLocation in that order. Any exception gives null,
            /// which the caller treats the same as an empty reply.
            /// </summary>
            internal IList<Variable> GetSystemVariables()
            {
                try
                {
                    return Messenger.Get(version, target.Endpoint, target.community, new List<Variable>
                    {
                        new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0")),
                        new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")),
                        new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.6.0"))
                    }, 1500);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Named OID constants for standard system, host-resources and printer-MIB objects.
        /// </summary>
        private static class SysOids
        {
            public const string SysDescr = "1.3.6.1.2.1.1.1.0";

            public const string SysName = "1.3.6.1.2.1.1.5.0";

            public const string SysLocation = "1.3.6.1.2.1.1.6.0";

            public const string HrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3";

            public const string SerialNumber = "1.3.6.1.2.1.43.5.1.1.17.1";

            public const string PageCounter = "1.3.6.1.2.1.43.10.2.1.4.1.1";

            public const string SupplyLevel = "1.3.6.1.2.1.43.11.1.1.9";

            public const string SupplyMax = "1.3.6.1.2.1.43.11.1.1.8";

            public const string SupplyDescription = "1.3.6.1.2.1.43.11.1.1.6";

            public const string SupplyColorantIndex = "1.3.6.1.2.1.43.11.1.1.3";

            public const string ColorantName = "1.3.6.1.2.1.43.12.1.1.4";

            public const string PrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1";
        }

        /// <summary>
        /// Holds the settings and result for one ReadSupplies call. Result is a class, so changes
        /// to it are seen through every copy of the struct.
        /// </summary>
        private struct PollRequest
        {
            public PollResult Result;
            public VersionCode Version;
            public IPEndPoint Endpoint;
            public OctetString Community;
            public int TimeoutMs;
            public bool Retry;
        }
    }
}
