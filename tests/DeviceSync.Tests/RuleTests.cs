using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using DalmeBex.Service;
using Lextm.SharpSnmpLib;
using Localization;
using Xunit;

namespace DeviceSync.Tests;

/// <summary>
/// The rules the sync jobs rest on that a job run does not reach: log tail limits, installer log
/// parsing, the lenient decoder, the OID value accumulation, and for the server's operations the
/// managed flag rules, the private ranges a rescan accepts and the installer result text.
/// </summary>
public sealed class RuleTests
{
	/// <summary>
	/// Looks a private static method up by name; a wrong name fails on the null-forgiving operator,
	/// and an error inside the method surfaces wrapped by Invoke.
	/// </summary>
	private static object? Call(string name, params object[] args) =>
		typeof(DeviceSyncWorker).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

	/// <summary>
	/// Builds a daily log file name from prefix 6, the date in format 7 and suffix 8.
	/// </summary>
	private static string LogName(DateTime day) => StringTable.GetText6() + day.ToString(StringTable.GetText7()) + StringTable.GetText8();

	[Fact]
	public void ReadLogTailTakesYesterdayThenTodayAndKeepsTheLastLinesAndCharacters()
	{
		string dir = Directory.CreateTempSubdirectory("logs").FullName;
		// An empty folder gives the fixed text 24 instead of an empty string.
		Assert.Equal(StringTable.GetText24(), DeviceSyncWorker.ReadLogTail(dir));

		// The file from two days ago must be skipped; only yesterday's and today's files are read,
		// yesterday's first.
		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now.AddDays(-2))), new[] { "too old" });
		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now.AddDays(-1))), new[] { "y1", "y2" });
		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now)), new[] { "t1", "t2" });

		string all = DeviceSyncWorker.ReadLogTail(dir);
		Assert.DoesNotContain("too old", all);
		Assert.True(all.IndexOf("y2") < all.IndexOf("t1"));
		var lines = DeviceSyncWorker.ReadLogTail(dir, maxLines: 3).Split(StringTable.GetText11());
		// With maxLines 3 the header naming today's file counts as a line, so only t1 and t2
		// follow and yesterday's lines drop out.
		Assert.Equal(new[] { StringTable.GetText21() + LogName(DateTime.Now) + StringTable.GetText22(), "t1", "t2" }, lines);
		// maxChars 4 keeps the last four characters of the full tail.
		Assert.Equal(all[^4..], DeviceSyncWorker.ReadLogTail(dir, maxChars: 4));
	}

	[Fact]
	public void ParseLogFileReadsUtf16AndUtf8InstallerLogs()
	{
		// Two installs in one log: the parser must give the last status (0) and last product
		// message, but the first ProductVersion (2.0.0).
		string text = "Product: Agent -- Installation failed.\r\nProductVersion = 2.0.0\r\n"
			+ "Installation success or error status: 1603.\r\nProductVersion = 9.9.9\r\n"
			+ "Product: Agent -- Installation completed successfully.\r\nInstallation success or error status: 0.\r\n";
		string path = Path.GetTempFileName();
		// UTF-16 little-endian with its byte order mark; the same text is then written as UTF-8
		// without one.
		File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray());
		Assert.Equal((0, "Installation completed successfully.", "2.0.0"), DeviceSyncWorker.ParseLogFile(path));
		File.WriteAllText(path, text, new UTF8Encoding(false));
		Assert.Equal((0, "Installation completed successfully.", "2.0.0"), DeviceSyncWorker.ParseLogFile(path));
		File.Delete(path);
		// A missing file gives three nulls rather than an exception.
		Assert.Equal((null, null, null), DeviceSyncWorker.ParseLogFile(path));
	}

	[Fact]
	public void LenientUtf8FallsBackToLatin1AndDropsTrailingNuls()
	{
		// Valid UTF-8 é is decoded, and the trailing NUL bytes are dropped.
		Assert.Equal("Aé", LenientUtf8Encoding.Instance.GetString(new byte[] { 0x41, 0xC3, 0xA9, 0, 0 }));
		// 0xE9 alone is not valid UTF-8, so it is read as Latin-1 é.
		Assert.Equal("AéB", LenientUtf8Encoding.Instance.GetString(new byte[] { 0x41, 0xE9, 0x42, 0 }));
	}

	[Fact]
	public void AccumulateOidValueSumsOnlySummingKeysAndSkipsPlaceholders()
	{
		var accumulate = typeof(DeviceSyncWorker).GetMethod("AccumulateOidValue", BindingFlags.NonPublic | BindingFlags.Static)!;
		// The item's type is taken from the method's first parameter, since the test cannot name
		// it.
		var itemType = accumulate.GetParameters()[0].ParameterType;
		var values = new Dictionary<string, string>();
		void Add(string field, string value)
		{
			var item = Activator.CreateInstance(itemType)!;
			itemType.GetProperty("FieldName")!.SetValue(item, field);
			// Variable is built through its non-public constructor; the OID is fixed because only
			// the value matters here.
			var variable = (Variable)Activator.CreateInstance(typeof(Variable), BindingFlags.NonPublic | BindingFlags.Instance, null,
				new object[] { new ObjectIdentifier("1.3.6.1.2.1.1.1.0"), new OctetString(value) }, null)!;
			accumulate.Invoke(null, new object[] { item, new List<Variable> { variable }, values });
		}

		Add("pages.0", "10");
		Add("pages.0", "5");
		Add("pages.0", "n/a");
		Add("model", "A");
		Add("model", "B");
		Add("model", StringTable.GetText209());
		Add("serial", " ");

		// pages.0 sums 10 + 5 = 15 and skips "n/a"; model keeps the last value B and skips
		// placeholder 209; the blank serial is never added.
		Assert.Equal(new Dictionary<string, string> { ["pages.0"] = "15", ["model"] = "B" }, values);
	}

	[Fact]
	public void ManagedFlagSkipsNonBooleanFlagsNonObjectsAndDevicesWithPendingChange()
	{
		var pending = new DeviceDto { Ip = "10.0.0.1", Serial = "P", ManagedChangedAt = "2024-05-01T10:00:00Z" };
		var plain = new DeviceDto { Ip = "10.0.0.2", Serial = "Q" };
		var config = new ServiceConfig { Devices = { pending, plain } };
		var operations = JsonDocument.Parse("""
			{"managedDevices": [1, {"serial": "Q", "managed": "true"}, {"ip": "10.0.0.2", "managed": 1},
			                    {"serial": "P", "managed": true}, {"ip": "10.0.0.1", "managed": true}]}
			""").RootElement;
		typeof(DeviceSyncWorker).GetMethod("ApplyManagedFlags", BindingFlags.NonPublic | BindingFlags.Instance)!
			.Invoke(new DeviceSyncWorker(Microsoft.Extensions.Logging.Abstractions.NullLogger<DeviceSyncWorker>.Instance), new object[] { config, operations });
		Assert.False(pending.Managed);
		Assert.False(plain.Managed);
	}

	[Fact]
	public void IsPrivateAddressAcceptsOnlyThePrivateSharedAndLinkLocalIpv4Ranges()
	{
		// Both ends of 10/8, 172.16/12, 192.168/16, 100.64/10 and 169.254/16, with neighbours just
		// outside, plus loopback and IPv6 as outside.
		var inside = new[] { "10.0.0.0", "10.255.255.255", "172.16.0.1", "172.31.255.255", "192.168.1.1", "100.64.0.1", "100.127.255.255", "169.254.1.1" };
		var outside = new[] { "9.255.255.255", "11.0.0.1", "172.15.255.255", "172.32.0.1", "192.167.1.1", "100.63.255.255", "100.128.0.1", "169.253.1.1", "8.8.8.8", "127.0.0.1", "fd00::1" };
		Assert.All(inside, a => Assert.True((bool)Call("IsPrivateAddress", IPAddress.Parse(a))!, a));
		Assert.All(outside, a => Assert.False((bool)Call("IsPrivateAddress", IPAddress.Parse(a))!, a));
	}

	[Fact]
	public void StatusMessageNamesExitCodeAndKnownInstallerErrors()
	{
		// With no code, message or version only base text 101 remains; message and version are
		// added between texts 103, 31 and 104.
		Assert.Equal(StringTable.GetText101(), Call("BuildStatusMessage", null!, null!, null!));
		Assert.Equal(StringTable.GetText101() + StringTable.GetText103() + "2.0.0" + StringTable.GetText31() + "Installation failed." + StringTable.GetText104(),
			Call("BuildStatusMessage", null!, "Installation failed.", "2.0.0"));
		// 3010 adds its description 109 after the code, while code 1 has none and shows the bare
		// number.
		Assert.Equal(StringTable.GetText102() + "3010" + StringTable.GetText109(), Call("BuildStatusMessage", 3010, null!, null!));
		Assert.Equal(StringTable.GetText102() + "1", Call("BuildStatusMessage", 1, null!, null!));
		Assert.Equal(new[] { StringTable.GetText105(), StringTable.GetText106(), StringTable.GetText107(), StringTable.GetText108(), StringTable.GetText109() },
			new[] { 1602, 1603, 1618, 1638, 3010 }.Select(c => (string)Call("DescribeInstallerError", c)!));
	}
}
