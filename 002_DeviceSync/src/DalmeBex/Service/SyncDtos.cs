/*
 * Defines the JSON shapes the device sync code reads and writes with System.Text.Json. SyncPayload
 * gathers agent details, discovery ranges, a diagnosis result, per-printer readings (SyncDevice),
 * managed-flag changes (ManagedChange) and an optional UpdateState into one object for
 * serialization. ServiceConfig and DeviceDto map config.json, and their JsonExtensionData
 * dictionaries keep every undeclared property so that writing the object back preserves it. Each
 * property's JSON name comes from JsonPropertyName, so renaming a C# member leaves the wire format
 * unchanged, while editing a name string breaks the other side.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using DeviceSync;

namespace DalmeBex.Service {
/// <summary>
/// One printer's readings in a payload. The counters and toner levels are nullable, so a value that
/// was not read is written as JSON null rather than 0.
/// </summary>
public class SyncDevice {
[JsonPropertyName("ip")] public string IpAddress {
get => ip; set => ip = value;
}
/// <summary>
/// Starts from the value returned by Localization.StringTable.GetText16, the same initializer used
/// by the other address and timestamp fields in this document.
/// </summary>
string? ip = Localization.StringTable.GetText16();
[JsonPropertyName("model")] public string? Model { get => model; set => model = value; }
string? model;
[JsonPropertyName("serial")] public string? SerialNumber { get => serial; set => serial = value; }
string? serial;
[JsonPropertyName("location")] public string? Location { get => location; set => location = value; }
string? location;
/// <summary>
/// Total, black-and-white and colour counts are stored independently, and nothing here checks that
/// the total equals the sum of the other two.
/// </summary>
[JsonPropertyName("pageCountTotal")] public int? TotalPageCount { get => pageCountTotal; set => pageCountTotal = value; }
int? pageCountTotal;
[JsonPropertyName("pageCountBW")] public int? BlackWhitePageCount { get => pageCountBW; set => pageCountBW = value; }
int? pageCountBW;
[JsonPropertyName("pageCountColor")] public int? ColorPageCount { get => pageCountColor; set => pageCountColor = value; }
int? pageCountColor;
[JsonPropertyName("tonerBlack")] public int? TonerBlackLevel { get => tonerBlack; set => tonerBlack = value; }
int? tonerBlack;
[JsonPropertyName("tonerCyan")] public int? TonerCyanLevel { get => tonerCyan; set => tonerCyan = value; }
int? tonerCyan;
[JsonPropertyName("tonerMagenta")] public int? TonerMagentaLevel { get => tonerMagenta; set => tonerMagenta = value; }
int? tonerMagenta;
[JsonPropertyName("tonerYellow")] public int? TonerYellowLevel { get => tonerYellow; set => tonerYellow = value; }
int? tonerYellow;
/// <summary>
/// Waste toner is text, unlike the numeric toner levels, so it holds whatever string the reading
/// produced.
/// </summary>
[JsonPropertyName("wasteToner")] public string? WasteTonerLevel { get => wasteToner; set => wasteToner = value; }
string? wasteToner;
[JsonPropertyName("status")] public string Status {
get => status; set => status = value;
}
string? status = Localization.StringTable.GetText86();
/// <summary>
/// Omitted from the JSON when null, but an empty dictionary is still written as {}.
/// </summary>
[JsonPropertyName("rawOidValues")]
[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
public Dictionary<string, string>? RawOidValues { get => rawOidValues; set => rawOidValues = value; }
Dictionary<string, string>? rawOidValues;
}
public class OidQueryItem {
[JsonPropertyName("oid")] public string Oid {
get => oid; set => oid = value;
}
string? oid = Localization.StringTable.GetText16();
[JsonPropertyName("field")] public string FieldName {
get => fieldName; set => fieldName = value;
}
string? fieldName;
}
public class SyncPayload {
[JsonPropertyName("agentVersion")] public string AgentVersion { get => agentVersion; set => agentVersion = value; }
/// <summary>
/// Taken from DeviceSyncWorker.AgentVersion each time a payload is constructed. Deserializing
/// overwrites it with the incoming value when the JSON contains the key.
/// </summary>
string agentVersion = DeviceSyncWorker.AgentVersion;
[JsonPropertyName("timestamp")] public string Timestamp {
get => timestamp; set => timestamp = value;
}
string? timestamp = Localization.StringTable.GetText16();
[JsonPropertyName("agentIp")] public string AgentIp {
get => agentIp; set => agentIp = value;
}
string? agentIp = Localization.StringTable.GetText16();
[JsonPropertyName("agentHostname")] public string AgentHostname {
get => agentHostname; set => agentHostname = value;
}
string? agentHostname = Localization.StringTable.GetText16();
[JsonPropertyName("discoveryRanges")] public List<string> DiscoveryRanges {
get => discoveryRanges; set => discoveryRanges = value;
}
List<string>? discoveryRanges;
/// <summary>
/// Declared as object, so the serializer writes the properties of the runtime type. On
/// deserialization the value arrives as a JsonElement, not as the original type.
/// </summary>
[JsonPropertyName("diagnoseResult")] public object DiagnoseResult {
get => diagnoseResult; set => diagnoseResult = value;
}
object? diagnoseResult;
/// <summary>
/// New devices use the config.json shape (DeviceDto) rather than the SyncDevice reading shape.
/// </summary>
[JsonPropertyName("newDevices")] public List<DeviceDto> NewDevices { get => newDevices; set => newDevices = value; }
List<DeviceDto>? newDevices;
[JsonPropertyName("devices")] public List<SyncDevice> Devices { get => devices; set => devices = value; }
/// <summary>
/// Devices and ManagedChanges start as empty lists, so callers can Add without a null check, and
/// they serialize as [] when unused. NewDevices and DiscoveryRanges have no initializer and
/// serialize as null.
/// </summary>
List<SyncDevice> devices = new List<SyncDevice>();
[JsonPropertyName("managedChanges")] public List<ManagedChange> ManagedChanges { get => managedChanges; set => managedChanges = value; }
List<ManagedChange> managedChanges = new List<ManagedChange>();
/// <summary>
/// Left out of the JSON entirely when no update state is set.
/// </summary>
[JsonPropertyName("updateStatus")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public UpdateState? UpdateStatus { get => updateStatus; set => updateStatus = value; }
UpdateState? updateStatus;
}
/// <summary>
/// config.json, shared with the client: only the fields the service uses; the client's other fields
/// stay in Extra, so a SaveConfig writes them back unchanged.
/// </summary>
public class ServiceConfig {
[JsonPropertyName("serverUrl")] public string ServerUrl { get; set; } = Localization.StringTable.GetText16();
[JsonPropertyName("apiKey")] public string? ApiKey { get; set; }
[JsonPropertyName("proxyServer")] public string? ProxyServer { get; set; }
[JsonPropertyName("proxyUser")] public string? ProxyUser { get; set; }
[JsonPropertyName("proxyPass")] public string? ProxyPass { get; set; }
/// <summary>
/// Left out when null, so saving a config that had no ranges does not add a discoveryRanges: null
/// key.
/// </summary>
[JsonPropertyName("discoveryRanges")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? DiscoveryRanges { get; set; }
[JsonPropertyName("devices")] public List<DeviceDto> Devices { get; set; } = new List<DeviceDto>();
/// <summary>
/// When reading, each top-level property not matched above lands here. When writing, each entry is
/// emitted again as a top-level property, which is how the client's own settings survive a save.
/// </summary>
[JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
/// <summary>
/// A printer in config.json; fields written by the client alone stay in Extra.
/// </summary>
public class DeviceDto {
[JsonPropertyName("ip")] public string Ip { get; set; } = Localization.StringTable.GetText16();
[JsonPropertyName("model")] public string? Model { get; set; }
[JsonPropertyName("serial")] public string? Serial { get; set; }
[JsonPropertyName("location")] public string? Location { get; set; }
[JsonPropertyName("status")] public string? Status { get; set; }
/// <summary>
/// Not nullable, so a missing key reads as 0.
/// </summary>
[JsonPropertyName("snmpVersion")] public int SnmpVersion { get; set; }
/// <summary>
/// Managed and ServerKnown read as false when absent, and ManagedChangedAt stays null.
/// </summary>
[JsonPropertyName("managed")] public bool Managed { get; set; }
[JsonPropertyName("managedChangedAt")] public string? ManagedChangedAt { get; set; }
[JsonPropertyName("serverKnown")] public bool ServerKnown { get; set; }
[JsonPropertyName("pageCountTotal")] public int? PageCountTotal { get; set; }
[JsonPropertyName("pageCountBW")] public int? PageCountBw { get; set; }
[JsonPropertyName("pageCountColor")] public int? PageCountColor { get; set; }
[JsonPropertyName("tonerBlack")] public int? TonerBlack { get; set; }
[JsonPropertyName("tonerCyan")] public int? TonerCyan { get; set; }
[JsonPropertyName("tonerMagenta")] public int? TonerMagenta { get; set; }
[JsonPropertyName("tonerYellow")] public int? TonerYellow { get; set; }
[JsonPropertyName("wasteToner")] public string? WasteToner { get; set; }
/// <summary>
/// Same round-trip rule as ServiceConfig.Extra, applied per device entry.
/// </summary>
[JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}
}

namespace DeviceSync {
/// <summary>
/// Result of an update attempt, carried as SyncPayload.UpdateStatus. Every field is a string,
/// including the time in At.
/// </summary>
public class UpdateState {
[JsonPropertyName("version")] public string Version {
get => version; set => version = value;
}
string? version = Localization.StringTable.GetText16();
[JsonPropertyName("result")] public string Result {
get => result; set => result = value;
}
string? result = Localization.StringTable.GetText16();
[JsonPropertyName("message")] public string Message {
get => message; set => message = value;
}
string? message;
[JsonPropertyName("at")] public string At {
get => at; set => at = value;
}
string? at = Localization.StringTable.GetText16();
}
/// <summary>
/// One change of a printer's managed flag, keyed by IP and optional serial.
/// SyncPayload.ManagedChanges sends a list of these.
/// </summary>
public class ManagedChange {
[JsonPropertyName("ip")] public string IpAddress {
get => ip; set => ip = value;
}
string? ip = Localization.StringTable.GetText16();
[JsonPropertyName("serial")] public string? SerialNumber { get => serial; set => serial = value; }
string? serial;
[JsonPropertyName("managed")] public bool Managed { get => managed; set => managed = value; }
bool managed;
[JsonPropertyName("changedAt")] public string ChangedAt {
get => changedAt; set => changedAt = value;
}
string? changedAt = Localization.StringTable.GetText16();
}
}
