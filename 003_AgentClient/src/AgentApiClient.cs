/*
 * Wraps the agent's HTTP traffic with its server, covering enrollment, connection checks, OID
 * mapping lookup, the device heartbeat, device uploads and event posts. The static enrollment and
 * connect methods each build a short-lived HttpClient from a handler passed through ConfigureProxy
 * and dispose it when they return. The instance methods share one HttpClient, created in the
 * constructor with the API key already set as a default header, and each appends a path from
 * StringTable to the trimmed server URL. Most methods turn transport errors and timeouts into a
 * false result with a message instead of throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using App.Strings;
using DalmeBex.Agent.Models;

namespace Agent.Client;

/// <summary>
/// Owns a single HttpClient for the authenticated calls, and Dispose releases it; the static
/// members keep no state and can be called before any key exists.
/// </summary>
public class AgentApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _serverUrl;
    private readonly string _apiKey;

    public AgentApiClient(string serverUrl, string apiKey, string? proxyServer = null, string? proxyUser = null, string? proxyPass = null)
    {
        // Trailing slashes are removed so that paths from StringTable can be appended directly;
        // "server//" becomes "server". Every instance call relies on this form.
        _serverUrl = serverUrl.TrimEnd('/');
        // The stored key is passed through SettingsStore.UnprotectSecret once, and the result is
        // kept for the client's whole lifetime.
        _apiKey = SettingsStore.UnprotectSecret(apiKey);

        var handler = new HttpClientHandler();
        // The callback accepts a certificate only when the platform reports no policy errors.
        handler.ServerCertificateCustomValidationCallback =
            (message, cert, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None;
        ConfigureProxy(handler, proxyServer, proxyUser, proxyPass);

        // A 30-second timeout applies to every request on this client; when it expires, the
        // methods below catch a TaskCanceledException.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // The key is added to the default headers once, so every request made through _http
        // carries it without setting it per call.
        _http.DefaultRequestHeaders.Add(StringTable.GetString13(), _apiKey);
    }

    // --- Enrollment (static, no auth) ---

    public static async Task<(bool, string, string)> RedeemInviteAsync(
        string serverUrl, string inviteCode, string? proxyServer = null, string? proxyUser = null, string? proxyPass = null)
    {
        // Returns (success, apiKey, message). On failure the key slot holds
        // StringTable.GetString14() and the message explains why. The key is returned exactly as
        // the server sent it and is not stored here.
        try
        {
            var handler = new HttpClientHandler();
            ConfigureProxy(handler, proxyServer, proxyUser, proxyPass);
            // The handler is disposed along with this client when the method returns, so each call
            // opens fresh connections.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

            var resp = await http.PostAsJsonAsync(
                serverUrl.TrimEnd('/') + StringTable.GetString240(),
                new Dictionary<string, object?> { [StringTable.GetString241()] = inviteCode });

            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<JsonElement>();
                // GetProperty throws if the field is missing. That exception is neither
                // HttpRequestException nor TaskCanceledException, so it reaches the caller.
                var apiKey = result.GetProperty(StringTable.GetString242()).GetString() ?? StringTable.GetString14();
                var tenant = result.GetProperty(StringTable.GetString243()).GetString() ?? StringTable.GetString14();
                // The message wraps the tenant name between two fixed strings, and the issued key
                // is returned as the second element.
                return (true, apiKey, StringTable.GetString244() + tenant + StringTable.GetString245());
            }
            // For a non-success status, the raw response body is appended to the message so that
            // the server's reason is shown.
            var body = await resp.Content.ReadAsStringAsync();
            return (false, StringTable.GetString14(), StringTable.GetString246() + body);
        }
        catch (HttpRequestException ex)
        {
            // Transport failures such as DNS or connection errors keep their exception message.
            return (false, StringTable.GetString14(), StringTable.GetString247() + ex.Message);
        }
        catch (TaskCanceledException)
        {
            // Reached when the 30-second timeout expires.
            return (false, StringTable.GetString14(), StringTable.GetString248());
        }
    }

    /// <summary>
    /// Returns the same tuple shape as RedeemInviteAsync, (success, apiKey, message), and parses
    /// the reply in the same way.
    /// </summary>
    public static async Task<(bool, string, string)> RegisterAgentAsync(
        string serverUrl, string code, string customerName, string? proxyServer = null, string? proxyUser = null, string? proxyPass = null)
    {
        try
        {
            var handler = new HttpClientHandler();
            ConfigureProxy(handler, proxyServer, proxyUser, proxyPass);
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

            // This is the same path as invite redemption. The server tells the two apart by the
            // code field, and the customer name is sent alongside it.
            var resp = await http.PostAsJsonAsync(
                serverUrl.TrimEnd('/') + StringTable.GetString240(),
                new Dictionary<string, object?>
                {
                    [StringTable.GetString249()] = code,
                    [StringTable.GetString243()] = customerName
                });

            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<JsonElement>();
                var apiKey = result.GetProperty(StringTable.GetString242()).GetString() ?? StringTable.GetString14();
                var tenant = result.GetProperty(StringTable.GetString243()).GetString() ?? StringTable.GetString14();
                return (true, apiKey, StringTable.GetString244() + tenant + StringTable.GetString245());
            }
            var body = await resp.Content.ReadAsStringAsync();
            return (false, StringTable.GetString14(), StringTable.GetString246() + body);
        }
        catch (HttpRequestException ex)
        {
            return (false, StringTable.GetString14(), StringTable.GetString247() + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, StringTable.GetString14(), StringTable.GetString248());
        }
    }

    /// <summary>
    /// Unlike the other static methods, this returns the tenant name as its second element, not a
    /// key. Because it needs no instance, a key can be checked before an AgentApiClient is built
    /// with it.
    /// </summary>
    public static async Task<(bool, string, string)> ConnectAsync(
        string serverUrl, string apiKey, string? proxyServer = null, string? proxyUser = null, string? proxyPass = null)
    {
        try
        {
            // Uses the same certificate rule as the constructor, so a key that passes here reaches
            // the server under the same conditions later.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (m, cert, chain, errors) =>
                    errors == System.Net.Security.SslPolicyErrors.None
            };
            ConfigureProxy(handler, proxyServer, proxyUser, proxyPass);

            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            // Send key via header (not URL) so it’s not visible in server logs or browser history
            http.DefaultRequestHeaders.Add(StringTable.GetString13(), SettingsStore.UnprotectSecret(apiKey));

            // Uses the same path as TestConnectionAsync, so the two methods give matching answers
            // for the same key.
            var resp = await http.GetAsync(serverUrl.TrimEnd('/') + StringTable.GetString288());
            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadFromJsonAsync<JsonElement>();
                var tenant = json.GetProperty(StringTable.GetString243()).GetString() ?? StringTable.GetString14();
                return (true, tenant, StringTable.GetString289() + tenant);
            }
            // Status codes 401 and 403 get their own messages. Any other failure appends the enum
            // name of the status code, for example "NotFound".
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => (false, StringTable.GetString14(), StringTable.GetString290()),
                System.Net.HttpStatusCode.Forbidden    => (false, StringTable.GetString14(), StringTable.GetString291()),
                _ => (false, StringTable.GetString14(), StringTable.GetString292() + resp.StatusCode)
            };
        }
        catch (HttpRequestException ex)
        {
            return (false, StringTable.GetString14(), StringTable.GetString247() + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, StringTable.GetString14(), StringTable.GetString248());
        }
    }

    /// <summary>
    /// Changes the handler only when a proxy address is given. With a blank address the handler
    /// keeps its default proxy behaviour.
    /// </summary>
    public static void ConfigureProxy(
        HttpClientHandler handler, string? proxyServer, string? proxyUser = null, string? proxyPass = null)
    {
        if (string.IsNullOrWhiteSpace(proxyServer)) return;

        var proxy = new System.Net.WebProxy(proxyServer);
        // Credentials are attached only when a user name is present. A password without a user
        // name is ignored.
        if (!string.IsNullOrWhiteSpace(proxyUser))
        {
            // A null password becomes StringTable.GetString14() before it goes through the same
            // UnprotectSecret step as the API key.
            var pass = SettingsStore.UnprotectSecret(proxyPass ?? StringTable.GetString14());
            proxy.Credentials = new System.Net.NetworkCredential(proxyUser, pass);
        }
        handler.Proxy = proxy;
        // Setting UseProxy makes the handler actually route requests through the proxy assigned
        // above.
        handler.UseProxy = true;
    }

    // --- Authenticated API ---

    public async Task<(bool, string)> TestConnectionAsync()
    {
        try
        {
            // Returns (success, message) only; the tenant name is folded into the message. A null
            // tenant adds nothing after the prefix.
            var resp = await _http.GetAsync(_serverUrl + StringTable.GetString288());

            if (resp.IsSuccessStatusCode)
            {
                var json = await resp.Content.ReadFromJsonAsync<JsonElement>();
                var tenant = json.GetProperty(StringTable.GetString243()).GetString();
                return (true, StringTable.GetString289() + tenant);
            }

            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => (false, StringTable.GetString290()),
                System.Net.HttpStatusCode.Forbidden    => (false, StringTable.GetString291()),
                _ => (false, StringTable.GetString292() + resp.StatusCode)
            };
        }
        catch (HttpRequestException ex)
        {
            return (false, StringTable.GetString247() + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, StringTable.GetString248());
        }
    }

    /// <summary>
    /// Asks the server for OID mappings for the given devices, identified by model, hostname and
    /// IP. Returns null on any failure, whether a bad status, a missing field or any exception, so
    /// callers can tell a failure (null) from an empty map.
    /// </summary>
    public async Task<Dictionary<string, List<DevicePoller.OidMapping>>?> FetchOidMappingsAsync(List<Device> devices)
    {
        try
        {
            var body = new Dictionary<string, object?>
            {
                [StringTable.GetString235()] = devices.Select(d => new Dictionary<string, object?>
                {
                    [StringTable.GetString226()] = d.Model,
                    [StringTable.GetString227()] = d.Hostname,
                    [StringTable.GetString228()] = d.IpAddress
                }).ToArray()
            };

            var resp = await _http.PostAsJsonAsync(_serverUrl + StringTable.GetString236(), body);
            if (!resp.IsSuccessStatusCode)
                return null;

            var result = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A successful reply without the states object still counts as a failure.
            if (!result.TryGetProperty(StringTable.GetString237(), out var states))
                return null;

            var map = new Dictionary<string, List<DevicePoller.OidMapping>>();
            // Each property name of the states object becomes a map key, and its value supplies
            // the OID list.
            foreach (var entry in states.EnumerateObject())
            {
                var list = new List<DevicePoller.OidMapping>();
                // An entry without an OID array still gets a key, mapped to an empty list.
                if (entry.Value.TryGetProperty(StringTable.GetString195(), out var oids))
                {
                    foreach (var oid in oids.EnumerateArray())
                    {
                        var mapping = new DevicePoller.OidMapping();
                        // An OID object without the expected field throws, and the catch below
                        // turns that into a null result for the whole call.
                        mapping.SetOid(oid.GetProperty(StringTable.GetString238()).GetString() ?? StringTable.GetString14());
                        mapping.Label = oid.TryGetProperty(StringTable.GetString239(), out var label) ? label.GetString() : null;
                        list.Add(mapping);
                    }
                }
                // The indexer overwrites an existing key, so a repeated name keeps only its last
                // list.
                map[entry.Name] = list;
            }
            return map;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Holds one entry of the server's list of managed devices, read in SyncDevicesAsync: an IP
    /// address, an optional serial number and the managed flag to apply.
    /// </summary>
    public class ManagedDeviceEntry
    {
        public string GetIpAddress() => _ipAddress;
        public void SetIpAddress(string value) => _ipAddress = value;

        public string? SerialNumber { get => _serialNumber; set => _serialNumber = value; }

        public bool GetManaged() => _managed;
        public void SetManaged(bool value) => _managed = value;

        private string _ipAddress = StringTable.GetString14();
        private string? _serialNumber;
        private bool _managed;
    }

    /// <summary>
    /// Carries the outcome of SyncDevicesAsync. Success defaults to false and the managed list
    /// starts empty, so failure results set only the message.
    /// </summary>
    public class SyncResult
    {
        public bool GetSuccess() => _success;
        public void SetSuccess(bool value) => _success = value;

        public string GetMessage() => _message;
        public void SetMessage(string value) => _message = value;

        public bool GetDiscoveryEnabled() => _discoveryEnabled;
        public void SetDiscoveryEnabled(bool value) => _discoveryEnabled = value;

        private bool _success;
        private string _message = StringTable.GetString14();
        public string? ScanRanges { get => _scanRanges; set => _scanRanges = value; }
        private bool _discoveryEnabled;
        private string? _scanRanges;
        public string? DiagnoseIp { get => _diagnoseIp; set => _diagnoseIp = value; }
        private string? _diagnoseIp;
        public List<ManagedDeviceEntry> GetManagedDevices() => _managedDevices;
        public void SetManagedDevices(List<ManagedDeviceEntry> value) => _managedDevices = value;
        private List<ManagedDeviceEntry> _managedDevices = new();
        /// <summary>
        /// Counts the managed-state changes reported in the heartbeat, not the number of devices
        /// sent.
        /// </summary>
        public int GetDeviceCount() => _deviceCount;
        public void SetDeviceCount(int value) => _deviceCount = value;
        private int _deviceCount;
    }

    /// <summary>
    /// Sends one heartbeat carrying agent identity, polled device readings, discovery ranges,
    /// optional discovery and diagnostic results, and any pending managed-state changes. The reply
    /// then updates the devices passed in and fills a SyncResult with server instructions.
    /// Transport errors and timeouts return an unsuccessful SyncResult, while parse errors in the
    /// reply propagate to the caller.
    /// </summary>
    public async Task<SyncResult> SyncDevicesAsync(
        List<Device> devices,
        List<string>? discoveryRanges = null,
        List<Device>? newDevices = null,
        object? diagnoseResult = null,
        Dictionary<string, Dictionary<string, string>>? rawOidValues = null,
        IList<Device>? configDevices = null)
    {
        try
        {
            var hostname = System.Net.Dns.GetHostName();
            var agentIp = StringTable.GetString14();
            try
            {
                // The first IPv4 address of the local host is reported. If the lookup fails, the
                // default value from StringTable stays in place.
                agentIp = System.Net.Dns.GetHostAddresses(hostname)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ?.ToString() ?? StringTable.GetString14();
            }
            catch { }

            // Without configured ranges, the agent reports the subnets of its own active IPv4 interfaces.
            if (discoveryRanges is null || discoveryRanges.Count == 0)
            {
                // A new list is created, so a caller's empty list is never filled in.
                discoveryRanges = new List<string>();
                try
                {
                    foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                        if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                            // Only the first three octets are used, so every address on the same
                            // first three octets produces the same range. Identical entries are
                            // not removed.
                            var parts = addr.Address.ToString().Split('.');
                            // Addresses whose first octet matches a fixed value from StringTable
                            // are skipped.
                            if (parts[0] == StringTable.GetString267()) continue;
                            var dot = StringTable.GetString107();
                            // Each range is built from the first three octets, repeated twice,
                            // with fixed suffixes from StringTable.
                            discoveryRanges.Add($"{parts[0]}{dot}{parts[1]}{dot}{parts[2]}{StringTable.GetString268()}{parts[0]}{dot}{parts[1]}{dot}{parts[2]}{StringTable.GetString269()}");
                        }
                    }
                }
                catch { }
            }

            // Devices whose managed state was changed locally carry a change timestamp
            // that is reported with this heartbeat.
            var managedTimestamps = (configDevices ?? new List<Device>())
                .Where(d => !string.IsNullOrEmpty(d.ManagedChangedAt))
                .Select(d => (device: d, ts: d.ManagedChangedAt!))
                .ToList();

            var body = new Dictionary<string, object?>
            {
                [StringTable.GetString251()] = AppConstants.AgentVersion,
                [StringTable.GetString270()] = DateTime.Now.ToString(StringTable.GetString4()),
                [StringTable.GetString271()] = agentIp,
                [StringTable.GetString250()] = hostname,
                [StringTable.GetString235()] = devices.Select(d =>
                {
                    var record = new Dictionary<string, object?>
                    {
                        [StringTable.GetString228()] = d.IpAddress,
                        [StringTable.GetString226()] = d.Model,
                        [StringTable.GetString229()] = d.SerialNumber,
                        [StringTable.GetString232()] = d.Hostname,
                        [StringTable.GetString233()] = d.Location,
                        [StringTable.GetString55()] = d.PageCountTotal,
                        [StringTable.GetString60()] = d.PageCountBW,
                        [StringTable.GetString63()] = d.PageCountColor,
                        [StringTable.GetString181()] = d.TonerBlack,
                        [StringTable.GetString182()] = d.TonerCyan,
                        [StringTable.GetString183()] = d.TonerMagenta,
                        [StringTable.GetString184()] = d.TonerYellow,
                        [StringTable.GetString185()] = d.WasteToner,
                        [StringTable.GetString186()] = d.Status
                    };
                    // Raw OID values are looked up by device IP and attached only when that IP has
                    // an entry.
                    if (rawOidValues is not null && rawOidValues.TryGetValue(d.IpAddress, out var raw))
                        record[StringTable.GetString234()] = raw;
                    return record;
                }).ToArray(),
                [StringTable.GetString272()] = discoveryRanges,
                [StringTable.GetString273()] = newDevices,
                [StringTable.GetString274()] = diagnoseResult,
                [StringTable.GetString275()] = managedTimestamps.Select(x => new Dictionary<string, object?>
                {
                    [StringTable.GetString228()] = x.device.IpAddress,
                    [StringTable.GetString229()] = x.device.SerialNumber,
                    [StringTable.GetString230()] = x.device.Managed,
                    [StringTable.GetString231()] = x.ts
                }).ToArray()
            };

            // Any JSON null fields, such as newDevices or diagnoseResult, are serialized as they
            // are.
            var resp = await _http.PostAsJsonAsync(_serverUrl + StringTable.GetString276(), body);

            // On a failed status the message combines the status name and the response body, and
            // Success stays false.
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync();
                var failed = new SyncResult();
                failed.SetMessage(StringTable.GetString285() + resp.StatusCode + StringTable.GetString286() + errBody);
                return failed;
            }

            var result = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // The enrolled count is required. If it is missing or not an integer, an exception
            // reaches the caller.
            var enrolled = result.GetProperty(StringTable.GetString277()).GetInt32();

            var ret = new SyncResult();
            ret.SetSuccess(true);
            ret.SetMessage(enrolled + StringTable.GetString278());

            // Clear the reported timestamps unless the device was changed again meanwhile.
            foreach (var (dev, ts) in managedTimestamps)
            {
                // A timestamp is cleared only if it still equals the reported value. If the device
                // was changed during the request, for example from t1 to t2, t2 survives and is
                // sent at the next sync.
                if (dev.ManagedChangedAt == ts)
                    dev.ManagedChangedAt = null;
            }
            ret.SetDeviceCount(managedTimestamps.Count);

            // Apply the counters and toner levels returned by the server to the polled devices.
            if (result.TryGetProperty(StringTable.GetString279(), out var histories) && histories.ValueKind == JsonValueKind.Array)
            {
                // The server's history entries are matched to polled devices by IP, and only the
                // first device with that IP is updated. Entries with no IP, or with an IP that
                // isn't among the polled devices, are skipped.
                foreach (var hist in histories.EnumerateArray())
                {
                    var ip = hist.TryGetProperty(StringTable.GetString228(), out var ipEl) ? ipEl.GetString() : null;
                    if (ip is null) continue;
                    var device = devices.FirstOrDefault(d => d.IpAddress == ip);
                    if (device is null) continue;

                    // Each field is overwritten only when the JSON value is a number. A number
                    // with a fraction or outside the Int32 range makes GetInt32 throw, and that
                    // exception is not caught here.
                    if (hist.TryGetProperty(StringTable.GetString55(), out var total) && total.ValueKind == JsonValueKind.Number)
                        device.PageCountTotal = total.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString60(), out var bw) && bw.ValueKind == JsonValueKind.Number)
                        device.PageCountBW = bw.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString63(), out var color) && color.ValueKind == JsonValueKind.Number)
                        device.PageCountColor = color.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString181(), out var black) && black.ValueKind == JsonValueKind.Number)
                        device.TonerBlack = black.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString182(), out var cyan) && cyan.ValueKind == JsonValueKind.Number)
                        device.TonerCyan = cyan.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString183(), out var magenta) && magenta.ValueKind == JsonValueKind.Number)
                        device.TonerMagenta = magenta.GetInt32();
                    if (hist.TryGetProperty(StringTable.GetString184(), out var yellow) && yellow.ValueKind == JsonValueKind.Number)
                        device.TonerYellow = yellow.GetInt32();
                    // Unlike the other fields, waste toner is expected as a string.
                    if (hist.TryGetProperty(StringTable.GetString185(), out var waste) && waste.ValueKind == JsonValueKind.String)
                        device.WasteToner = waste.GetString();
                }
            }

            // Each operation field is optional and is left at its default when absent.
            if (result.TryGetProperty(StringTable.GetString280(), out var operations))
            {
                if (operations.TryGetProperty(StringTable.GetString281(), out var discoveryEnabled))
                    ret.SetDiscoveryEnabled(discoveryEnabled.GetBoolean());
                if (operations.TryGetProperty(StringTable.GetString282(), out var scanRanges))
                    ret.ScanRanges = scanRanges.GetString();
                if (operations.TryGetProperty(StringTable.GetString283(), out var diagnoseIp))
                    ret.DiagnoseIp = diagnoseIp.GetString();

                if (operations.TryGetProperty(StringTable.GetString284(), out var managedDevices) && managedDevices.ValueKind == JsonValueKind.Array)
                {
                    foreach (var d in managedDevices.EnumerateArray())
                    {
                        var entry = new ManagedDeviceEntry();
                        // The IP and managed fields are required on every entry; a missing one
                        // throws out of this method.
                        entry.SetIpAddress(d.GetProperty(StringTable.GetString228()).GetString() ?? StringTable.GetString14());
                        entry.SerialNumber = d.TryGetProperty(StringTable.GetString229(), out var sn) ? sn.GetString() : null;
                        entry.SetManaged(d.GetProperty(StringTable.GetString230()).GetBoolean());
                        ret.GetManagedDevices().Add(entry);
                    }
                }
            }

            return ret;
        }
        catch (HttpRequestException ex)
        {
            // A transport failure keeps its exception message.
            var failed = new SyncResult();
            failed.SetMessage(StringTable.GetString247() + ex.Message);
            return failed;
        }
        catch (TaskCanceledException)
        {
            // A timeout uses a message of its own, separate from the one used by the static
            // methods.
            var failed = new SyncResult();
            failed.SetMessage(StringTable.GetString287());
            return failed;
        }
    }

    /// <summary>
    /// Uploads one device's identity, the collected info and an optional walk status. Any exception
    /// becomes (false, exception message). A failed status reports the enum name, for example
    /// "NotFound".
    /// </summary>
    public async Task<(bool, string)> PostDeviceAsync(Device device, Dictionary<string, object?> info, List<Dictionary<string, object?>>? walkStatus = null)
    {
        try
        {
            var body = new Dictionary<string, object?>
            {
                [StringTable.GetString261()] = device.IpAddress,
                [StringTable.GetString262()] = device.Model,
                [StringTable.GetString263()] = device.SerialNumber,
                [StringTable.GetString195()] = info,
                [StringTable.GetString264()] = walkStatus
            };
            var resp = await _http.PostAsJsonAsync(_serverUrl + StringTable.GetString265(), body);

            if (resp.IsSuccessStatusCode) return (true, StringTable.GetString145());
            return (false, StringTable.GetString266() + resp.StatusCode);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Posts a named event with a status dictionary and a log text, tagged with the host name, the
    /// agent version and a fixed source value from StringTable.
    /// </summary>
    public async Task<(bool, string)> PostEventAsync(
        string eventName, Dictionary<string, object?> status, string log)
    {
        try
        {
            var body = new Dictionary<string, object?>
            {
                [StringTable.GetString250()] = System.Net.Dns.GetHostName(),
                [StringTable.GetString251()] = AppConstants.AgentVersion,
                [StringTable.GetString252()] = StringTable.GetString253(),
                [StringTable.GetString254()] = eventName,
                [StringTable.GetString255()] = status,
                [StringTable.GetString256()] = log
            };

            var resp = await _http.PostAsJsonAsync($"{_serverUrl}{StringTable.GetString257()}", body);

            if (resp.IsSuccessStatusCode)
                return (true, StringTable.GetString258());

            // Unlike PostDeviceAsync, this reports the numeric code, for example 404 rather than
            // "NotFound".
            return (false, StringTable.GetString259() + (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout, becomes a false result that carries its message.
            return (false, StringTable.GetString260() + ex.Message);
        }
    }

    public void Dispose()
    {
        // Disposing the client also disposes the handler built in the constructor, so the instance
        // can't be used after this.
        _http.Dispose();
    }
}
