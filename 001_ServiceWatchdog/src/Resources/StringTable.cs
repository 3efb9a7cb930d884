/*
 * Serves twelve fixed UTF-8 strings from one byte array that the static constructor turns from
 * stored form into text in place, before any getter can run. Each getter returns its cached string
 * or, on first use, decodes its own byte slice through Decode, which fills the cache slot. The
 * slices are contiguous: each offset is the previous offset plus its count, so 0+22 gives 22, then
 * 22+72 gives 94, and the last slice ends at 445+33 = 478, the array's length.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class StringTable
	{
		/// <summary>
		/// Holds the stored bytes until the static constructor rewrites them in place; after that,
		/// the getters read the usable bytes from here.
		/// </summary>
		internal static byte[] EncodedBytes;
		/// <summary>
		/// One slot per getter, with indices 0 to 11; a null slot means that string has not been
		/// decoded yet.
		/// </summary>
		internal static string[] CachedStrings;
		/// <summary>
		/// Reads count bytes from offset as UTF-8 and stores the text in slot index, so later calls
		/// return the cached copy; the index and range must match the getter's fixed values.
		/// </summary>
		private static string Decode(int index, int offset, int count)
		{
			string value = Encoding.UTF8.GetString(EncodedBytes, offset, count);
			CachedStrings[index] = value;
			return value;
		}
		public static string GetServiceName()
		{
			return CachedStrings[0] ?? Decode(0, 0, 22);
		}
		public static string GetStatusWarningMessage()
		{
			// Reads bytes 22 through 93, the 72 bytes after the first string's 22.
			return CachedStrings[1] ?? Decode(1, 22, 72);
		}
		public static string GetServiceStartedMessage()
		{
			return CachedStrings[2] ?? Decode(2, 94, 44);
		}
		public static string GetRestartFailedMessage()
		{
			return CachedStrings[3] ?? Decode(3, 138, 42);
		}
		public static string GetProcessName()
		{
			return CachedStrings[4] ?? Decode(4, 180, 18);
		}
		public static string GetHighMemoryMessage()
		{
			return CachedStrings[5] ?? Decode(5, 198, 69);
		}
		public static string GetServiceRestartedMessage()
		{
			return CachedStrings[6] ?? Decode(6, 267, 45);
		}
		public static string GetMemoryCheckFailedMessage()
		{
			return CachedStrings[7] ?? Decode(7, 312, 36);
		}
		public static string GetWindowsServiceName()
		{
			return CachedStrings[8] ?? Decode(8, 348, 23);
		}
		public static string GetStartedMessage()
		{
			return CachedStrings[9] ?? Decode(9, 371, 58);
		}
		public static string GetLoopErrorMessage()
		{
			return CachedStrings[10] ?? Decode(10, 429, 16);
		}
		public static string GetStoppedMessage()
		{
			return CachedStrings[11] ?? Decode(11, 445, 33);
		}
		/// <summary>
		/// Fills the array and transforms it once per process, so the getters never see the stored
		/// form.
		/// </summary>
		static StringTable()
		{
			CachedStrings = new string[12];
			EncodedBytes = new byte[]
			{
				249, 233, 251, 132, 237, 195, 197, 206, 201, 243,
				201, 205, 201, 211, 132, 246, 223, 201, 206, 208,
				221, 218, 248, 212, 215, 221, 195, 197, 150, 144,
				207, 230, 239, 249, 254, 224, 237, 234, 241, 170,
				162, 234, 243, 245, 166, 233, 237, 230, 242, 239,
				184, 254, 251, 236, 232, 252, 224, 231, 245, 229,
				182, 191, 199, 225, 139, 159, 157, 154, 212, 207,
				151, 190, 150, 130, 148, 148, 149, 154, 205, 203,
				218, 168, 140, 152, 140, 139, 153, 221, 156, 150,
				133, 223, 216, 217, 176, 156, 175, 165, 187, 189,
				238, 232, 183, 158, 167, 177, 182, 168, 165, 162,
				185, 226, 250, 190, 170, 191, 177, 179, 187, 175,
				183, 186, 179, 185, 246, 185, 177, 160, 77, 78,
				91, 93, 79, 93, 88, 72, 86, 13, 100, 72,
				67, 73, 87, 81, 26, 28, 67, 106, 91, 77,
				74, 84, 81, 86, 77, 22, 22, 89, 93, 86,
				98, 127, 40, 110, 107, 105, 121, 99, 102, 102,
				110, 59, 38, 124, 65, 119, 104, 116, 106, 100,
				78, 109, 117, 115, 102, 85, 124, 116, 115, 99,
				58, 70, 15, 25, 30, 0, 13, 10, 40, 4,
				7, 13, 19, 21, 70, 17, 1, 23, 24, 9,
				25, 12, 29, 23, 8, 93, 9, 62, 21, 28,
				25, 5, 13, 8, 106, 6, 10, 105, 102, 3,
				37, 32, 43, 55, 122, 97, 61, 11, 45, 40,
				51, 47, 37, 121, 19, 29, 117, 115, 114, 22,
				34, 43, 33, 62, 58, 50, 207, 139, 230, 204,
				219, 220, 216, 204, 208, 215, 142, 229, 207, 194,
				202, 214, 206, 155, 214, 216, 221, 215, 156, 239,
				243, 254, 157, 114, 42, 213, 209, 199, 249, 232,
				224, 251, 235, 230, 248, 248, 236, 228, 160, 239,
				227, 242, 227, 224, 233, 239, 249, 235, 234, 250,
				232, 179, 223, 246, 253, 254, 228, 238, 185, 214,
				130, 142, 139, 130, 206, 137, 137, 133, 142, 132,
				133, 146, 133, 143, 136, 132, 157, 158, 150, 195,
				222, 132, 185, 143, 128, 156, 130, 140, 165, 181,
				167, 216, 137, 167, 161, 170, 165, 159, 165, 161,
				173, 183, 224, 150, 167, 179, 167, 173, 190, 180,
				191, 138, 156, 140, 241, 158, 190, 186, 179, 186,
				134, 190, 184, 186, 94, 11, 127, 72, 90, 76,
				68, 73, 77, 68, 0, 70, 67, 84, 80, 68,
				72, 79, 93, 77, 16, 31, 255, 161, 80, 86,
				66, 70, 87, 84, 92, 80, 42, 44, 115, 90,
				107, 125, 122, 100, 97, 102, 125, 38, 40, 80,
				101, 113, 121, 115, 124, 118, 121, 50, 90, 120,
				122, 127, 117, 99, 56, 68, 86, 70, 71, 40,
				4, 0, 13, 4, 60, 4, 14, 12, 20, 65,
				49, 6, 16, 6, 18, 31, 23, 30, 94, 24,
				25, 14, 6, 28, 0, 1, 2, 89
			};
			for (int i = 0; i < EncodedBytes.Length; i++)
			{
				// Each byte is XORed with its own index and with 0xAA; the cast keeps only the low
				// 8 bits, so for i = 300 only its low byte, 44, affects the result.
				EncodedBytes[i] = (byte)(EncodedBytes[i] ^ (uint)i ^ 0xAAu);
			}
		}
	}
}
