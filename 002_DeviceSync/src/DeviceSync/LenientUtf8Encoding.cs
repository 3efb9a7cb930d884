using System;
using System.Text;

namespace DeviceSync {
/// <summary>
/// Decodes text strictly as UTF-8 and falls back to Latin-1 when that fails. Encoding always uses
/// plain UTF-8, so text that was decoded through Latin-1 does not turn back into the same bytes.
/// </summary>
internal sealed class LenientUtf8Encoding : Encoding {
/// <summary>
/// Octet strings from some firmware end in NULs and hold bytes that are not valid UTF-8 (GBK text). A strict
/// decode would throw from the property, and the probe that swallows it would take the device for a non-printer.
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
