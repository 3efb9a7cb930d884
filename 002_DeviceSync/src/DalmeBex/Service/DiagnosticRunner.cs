using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using DeviceSync;

namespace DalmeBex.Service {
public class SyncDevice {
[JsonPropertyName("ip")] public string IpAddress {
get => ip; set => ip = value;
}
string? ip = Localization.StringTable.GetText16();
[JsonPropertyName("model")] public string? Model { get => model; set => model = value; }
string? model;
[JsonPropertyName("serial")] public string? SerialNumber { get => serial; set => serial = value; }
string? serial;
[JsonPropertyName("location")] public string? Location { get => location; set => location = value; }
string? location;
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
[JsonPropertyName("wasteToner")] public string? WasteTonerLevel { get => wasteToner; set => wasteToner = value; }
string? wasteToner;
[JsonPropertyName("status")] public string Status {
get => status; set => status = value;
}
string? status = Localization.StringTable.GetText86();
/// <summary>
/// Left out of the JSON when null, so devices without raw OID data send no "rawOidValues" key.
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
/// Read once when the payload is built, from DeviceSyncWorker.AgentVersion.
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
[JsonPropertyName("diagnoseResult")] public object DiagnoseResult {
get => diagnoseResult; set => diagnoseResult = value;
}
object? diagnoseResult;
[JsonPropertyName("newDevices")] public List<DeviceDto> NewDevices { get => newDevices; set => newDevices = value; }
List<DeviceDto>? newDevices;
[JsonPropertyName("devices")] public List<SyncDevice> Devices { get => devices; set => devices = value; }
/// <summary>
/// Starts as an empty list, so "devices" is sent as [] rather than null when nothing was collected.
/// </summary>
List<SyncDevice> devices = new List<SyncDevice>();
[JsonPropertyName("managedChanges")] public List<ManagedChange> ManagedChanges { get => managedChanges; set => managedChanges = value; }
/// <summary>
/// Starts as an empty list, so "managedChanges" is sent as [] when no devices changed.
/// </summary>
List<ManagedChange> managedChanges = new List<ManagedChange>();
/// <summary>
/// Left out of the JSON when null, so a payload only carries "updateStatus" when a result has been
/// set.
/// </summary>
[JsonPropertyName("updateStatus")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AgentResponse? UpdateStatus { get => updateStatus; set => updateStatus = value; }
AgentResponse? updateStatus;
}
}

namespace DeviceSync {
public class AgentResponse {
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
/// <summary>
/// Decodes text strictly as UTF-8 and falls back to Latin-1 when that fails. Encoding always uses
/// plain UTF-8, so text that was decoded through Latin-1 does not turn back into the same bytes.
/// </summary>
internal sealed class LenientUtf8Encoding : Encoding {
/// <summary>
/// 6100e 等固件返回的 OctetString 常带终止 NUL 且 GBK 序列不符合 UTF-8 → DecoderFallbackException，
/// 原逻辑在属性上抛出且无 try，被 Probe 吞掉后误判「非打印机」。
/// </summary>
internal static string DecodeTrimmed(byte[] bytes, int index, int count) {
string text;
try {
text = Strict.GetString(bytes, index, count);
} catch (DecoderFallbackException) {
// Latin-1 maps every byte to one char, so this cannot throw. Invalid UTF-8 still decodes, with one
// char per byte, instead of failing the whole read.
text = System.Text.Encoding.Latin1.GetString(bytes, index, count);
}
// Trailing NULs sent by devices are cut off, so the string can be shorter than the byte count. For
// example, the bytes "A", "B", 0, 0 give "AB" with length 2.
return text.TrimEnd('\0');
}
public override string GetString(byte[] bytes, int index, int count) {
return DecodeTrimmed(bytes, index, count);
}
public override int GetCharCount(byte[] bytes, int index, int count) {
// Decodes the full range to get the count, so the count matches what GetChars writes after
// trimming.
return DecodeTrimmed(bytes, index, count).Length;
}
public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) {
// The target array must have room for the trimmed text. GetMaxCharCount(byteCount) is always
// enough for this.
string text = DecodeTrimmed(bytes, byteIndex, byteCount);
text.CopyTo(0, chars, charIndex, text.Length);
return text.Length;
}
public override int GetMaxCharCount(int byteCount) {
// Neither decode path gives more chars than bytes. Zero bytes still report 1.
return Math.Max(1, byteCount);
}
public override int GetByteCount(char[] chars, int index, int count) {
return System.Text.Encoding.UTF8.GetByteCount(chars, index, count);
}
public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) {
return System.Text.Encoding.UTF8.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
}
public override int GetMaxByteCount(int charCount) {
return System.Text.Encoding.UTF8.GetMaxByteCount(charCount);
}
public LenientUtf8Encoding() {
}
/// <summary>
/// Shared stateless instance. Each call creates its own decoder state.
/// </summary>
public static readonly LenientUtf8Encoding Instance = new LenientUtf8Encoding();
/// <summary>
/// Must throw on invalid bytes, not substitute, or the Latin-1 fallback in DecodeTrimmed would
/// never run. The first argument leaves out the byte-order mark.
/// </summary>
static readonly Encoding Strict = new UTF8Encoding(false, true);
}
}
