using System.Reflection;
using System.Text;
using Lextm.SharpSnmpLib;
using Localization;
using Xunit;

namespace DeviceSync.Tests;

/// <summary>
/// The rules the sync jobs rest on that a job run does not reach: log tail limits, installer log
/// parsing, the lenient decoder and the OID value accumulation.
/// </summary>
public sealed class RuleTests
{
	private static string LogName(DateTime day) => StringTable.GetText6() + day.ToString(StringTable.GetText7()) + StringTable.GetText8();

	[Fact]
	public void ReadLogTailTakesYesterdayThenTodayAndKeepsTheLastLinesAndCharacters()
	{
		string dir = Directory.CreateTempSubdirectory("logs").FullName;
		Assert.Equal(StringTable.GetText24(), DeviceSyncWorker.ReadLogTail(dir));

		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now.AddDays(-2))), new[] { "too old" });
		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now.AddDays(-1))), new[] { "y1", "y2" });
		File.WriteAllLines(Path.Combine(dir, LogName(DateTime.Now)), new[] { "t1", "t2" });

		string all = DeviceSyncWorker.ReadLogTail(dir);
		Assert.DoesNotContain("too old", all);
		Assert.True(all.IndexOf("y2") < all.IndexOf("t1"));
		var lines = DeviceSyncWorker.ReadLogTail(dir, maxLines: 3).Split(StringTable.GetText11());
		Assert.Equal(new[] { StringTable.GetText21() + LogName(DateTime.Now) + StringTable.GetText22(), "t1", "t2" }, lines);
		Assert.Equal(all[^4..], DeviceSyncWorker.ReadLogTail(dir, maxChars: 4));
	}

	[Fact]
	public void ParseLogFileReadsUtf16AndUtf8InstallerLogs()
	{
		string text = "Product: Agent -- Installation failed.\r\nProductVersion = 2.0.0\r\n"
			+ "Installation success or error status: 1603.\r\nProductVersion = 9.9.9\r\n"
			+ "Product: Agent -- Installation completed successfully.\r\nInstallation success or error status: 0.\r\n";
		string path = Path.GetTempFileName();
		File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray());
		Assert.Equal((0, "Installation completed successfully.", "2.0.0"), DeviceSyncWorker.ParseLogFile(path));
		File.WriteAllText(path, text, new UTF8Encoding(false));
		Assert.Equal((0, "Installation completed successfully.", "2.0.0"), DeviceSyncWorker.ParseLogFile(path));
		File.Delete(path);
		Assert.Equal((null, null, null), DeviceSyncWorker.ParseLogFile(path));
	}

	[Fact]
	public void LenientUtf8FallsBackToLatin1AndDropsTrailingNuls()
	{
		Assert.Equal("Aé", LenientUtf8Encoding.Instance.GetString(new byte[] { 0x41, 0xC3, 0xA9, 0, 0 }));
		Assert.Equal("AéB", LenientUtf8Encoding.Instance.GetString(new byte[] { 0x41, 0xE9, 0x42, 0 }));
	}

	[Fact]
	public void AccumulateOidValueSumsOnlySummingKeysAndSkipsPlaceholders()
	{
		var accumulate = typeof(DeviceSyncWorker).GetMethod("AccumulateOidValue", BindingFlags.NonPublic | BindingFlags.Static)!;
		var itemType = accumulate.GetParameters()[0].ParameterType;
		var values = new Dictionary<string, string>();
		void Add(string field, string value)
		{
			var item = Activator.CreateInstance(itemType)!;
			itemType.GetProperty("FieldName")!.SetValue(item, field);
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

		Assert.Equal(new Dictionary<string, string> { ["pages.0"] = "15", ["model"] = "B" }, values);
	}
}
