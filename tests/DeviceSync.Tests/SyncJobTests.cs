using System.Reflection;
using System.Text.Json.Nodes;
using Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static DeviceSync.Tests.StandIns;

namespace DeviceSync.Tests;

/// <summary>
/// The poll-and-sync jobs, each through DeviceSyncWorker as the host runs it, against the server
/// stand-in and the printers, from a clean data folder.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class SyncJobTests
{
	private readonly StandIns s;

	public SyncJobTests(StandIns standIns)
	{
		s = standIns;
		// xUnit builds a new instance for each test, so this Reset gives every test an empty data
		// folder and no leftover server answers.
		s.Reset();
	}

	[Fact]
	public async Task PollSendsPrinterValuesByStandardProbeOrServerList()
	{
		// ListedPrinter is configured with model "Listed", so its readings come from this list,
		// not the standard probe.
		s.SetServerState("oids.json", """
			{"Listed": [{"oid": "1.3.6.1.2.1.43.10.2.1.4.1.1", "field": "pageCountTotal"},
			            {"oid": "1.3.6.1.2.1.43.10.2.1.4.1.2", "field": "pages.0"},
			            {"oid": "1.3.6.1.2.1.43.10.2.1.4.1.3", "field": "pages.0"}]}
			""");
		// The probed printer carries its last reading, which must not stop the fallback counters.
		var probedDevice = Device(Printer);
		probedDevice["pageCountTotal"] = 1;
		s.WriteConfig(ServerUrl, s.ApiKey, probedDevice, Device(ListedPrinter, "Listed"), Device(Silent));

		var sync = (await s.RunUntilSyncs()).Single();

		var oidRequest = s.Requests("/api/agent/oids").Last()["body"]!["devices"]!.AsArray();
		// Every configured device, the silent address included, is named in the oid request.
		Assert.Equal(3, oidRequest.Count);
		var probed = Find(sync["devices"], Printer);
		Assert.Equal(15000, (int?)probed["pageCountTotal"]);
		Assert.Equal(11000, (int?)probed["pageCountBW"]);
		Assert.Equal(4000, (int?)probed["pageCountColor"]);
		Assert.Equal(new int?[] { 75, 60, 45, 30 }, new[] { "tonerBlack", "tonerCyan", "tonerMagenta", "tonerYellow" }.Select(k => (int?)probed[k]));
		Assert.Equal(StringTable.GetText153(), (string?)probed["wasteToner"]);
		Assert.Equal(StringTable.GetText70(), (string?)probed["status"]);
		var listed = Find(sync["devices"], ListedPrinter);
		// The listed printer's values appear only under rawOidValues keyed by field name; the
		// typed counters stay null.
		Assert.Null(listed["pageCountTotal"]);
		Assert.Equal("15000", (string?)listed["rawOidValues"]!["pageCountTotal"]);
		Assert.Equal("15000", (string?)listed["rawOidValues"]!["pages.0"]);
		Assert.Equal("75", (string?)listed["rawOidValues"]!["tonerBlack"]);
		Assert.Equal(StringTable.GetText70(), (string?)listed["rawOidValues"]!["deviceStatus"]);
		Assert.Equal(StringTable.GetText70(), (string?)listed["status"]);
		// Nothing is started at Silent, so it gets a status text and no counters.
		var silent = Find(sync["devices"], Silent);
		Assert.Equal(StringTable.GetText42(), (string?)silent["status"]);
		Assert.Null(silent["pageCountTotal"]);

		// The worker writes the fresh reading back into config.json and keeps customerName, a
		// field the service does not know.
		var config = Config();
		Assert.Equal(15000, (int?)Find(config["devices"], Printer)["pageCountTotal"]);
		Assert.Equal("Tests", (string?)config["customerName"]);
	}

	[Fact]
	public async Task UnreachableServerQueuesPayloadThatNextStartSendsFirst()
	{
		s.WriteConfig("https://api.devicesync.example:9", s.ApiKey, Device(Printer));
		await RunWorker(() => Queued().Length > 0);
		var queued = Assert.Single(Queued());
		var queuedStamp = (string?)JsonNode.Parse(File.ReadAllText(queued))!["timestamp"];

		var config = Config();
		config["serverUrl"] = ServerUrl;
		File.WriteAllText(ConfigPath, config.ToJsonString());
		// Waiting over a second means the fresh payload's timestamp sorts strictly after the
		// queued one, as the ordinal check below requires.
		await Task.Delay(1100);
		// The queued payload goes out before the fresh one, so two uploads are expected, in that
		// order.
		var syncs = await s.RunUntilSyncs(2);

		Assert.Equal(queuedStamp, (string?)syncs[0]["timestamp"]);
		Assert.True(string.CompareOrdinal((string?)syncs[0]["timestamp"], (string?)syncs[1]["timestamp"]) < 0);
		Assert.Equal(15000, (int?)Find(syncs[1]["devices"], Printer)["pageCountTotal"]);
		Assert.Empty(Queued());
	}

	[Fact]
	public async Task SyncAnswerIsAppliedAndMarksAreCleared()
	{
		// The server answers the sync with these values for Printer, and the worker must store
		// them in the config.
		s.SetServerState("histories.json", $$"""[{"ip": "{{Printer}}", "pageCountTotal": 99999, "tonerBlack": 3, "wasteToner": "low"}]""");
		var changed = Device(Printer);
		changed["serial"] = "SN-1";
		// A set managedChangedAt marks a pending change. It is sent once under managedChanges and
		// then removed from the config.
		changed["managedChangedAt"] = "2024-05-01T10:00:00Z";
		// A device the server does not know is reported in newDevices and afterwards marked
		// serverKnown.
		s.WriteConfig(ServerUrl, s.ApiKey, changed, Device(Silent, managed: false, known: false));

		var sync = (await s.RunUntilSyncs()).Single();

		var change = Assert.Single(sync["managedChanges"]!.AsArray())!;
		Assert.Equal(("SN-1", true, "2024-05-01T10:00:00Z"), ((string?)change["serial"], (bool?)change["managed"], (string?)change["changedAt"]));
		Assert.Equal(Silent, (string?)Assert.Single(sync["newDevices"]!.AsArray())!["ip"]);
		Assert.False(Config().AsObject().ContainsKey("discoveryRanges"));
		var devices = Config()["devices"];
		var printer = Find(devices, Printer);
		Assert.Equal((99999, 3, "low"), ((int?)printer["pageCountTotal"], (int?)printer["tonerBlack"], (string?)printer["wasteToner"]));
		Assert.Null(printer["managedChangedAt"]);
		Assert.True((bool?)Find(devices, Silent)["serverKnown"]);
	}

	[Fact]
	public async Task MissingConfigOrKeyAndNonHttpsUrlAreLoggedWithoutNetworkCalls()
	{
		// This is a baseline count; none of the failing setups below may add oid or sync requests.
		int before = s.Requests("/api/agent/oids").Count + s.Requests("/api/agent/sync").Count;
		string noConfig = StringTable.GetText239();
		await RunWorker(() => Log().Contains(noConfig));
		s.WriteConfig(ServerUrl, "", Device(Printer));
		// Reset left no config, so the first run logs the no-config message. An empty key logs the
		// same message a second time, giving three split parts.
		await RunWorker(() => Log().Split(noConfig).Length > 2);
		s.WriteConfig("http://api.devicesync.example", s.ApiKey, Device(Printer));
		await RunWorker(() => Log().Contains(StringTable.GetText241()));
		// A malformed config fails the first poll; the failure is logged and the service goes on.
		File.WriteAllText(ConfigPath, "{\"serverUrl\": ");
		// RunPass waits for one more pass marker in the log, so the malformed config has been read
		// and its failure logged.
		await RunPass();

		// Three parts means exactly two occurrences, so the malformed config did not log the
		// no-config message.
		Assert.Equal(3, Log().Split(noConfig).Length);
		Assert.Contains(StringTable.GetText241() + "http://api.devicesync.example", Log());
		Assert.Contains(StringTable.GetText283(), Log());
		Assert.Equal(before, s.Requests("/api/agent/oids").Count + s.Requests("/api/agent/sync").Count);
	}

	[Fact]
	public async Task LogGoesToDayFileAndFilesOlderThanSevenDaysArePruned()
	{
		var logs = Directory.CreateDirectory(Path.Combine(DataDir, StringTable.GetText5())).FullName;
		string old = Path.Combine(logs, StringTable.GetText6() + "20000101" + StringTable.GetText8());
		string recent = Path.Combine(logs, StringTable.GetText6() + "20000102" + StringTable.GetText8());
		File.WriteAllText(old, "old");
		File.WriteAllText(recent, "recent");
		// Pruning goes by creation time, not by the date in the name: 8 days old is removed, 6
		// days old is kept.
		File.SetCreationTime(old, DateTime.Now.AddDays(-8));
		File.SetCreationTime(recent, DateTime.Now.AddDays(-6));

		await RunWorker(() => Log().Contains(StringTable.GetText239()));

		Assert.Contains(StringTable.GetText274(), Log());
		Assert.False(File.Exists(old));
		Assert.True(File.Exists(recent));
	}

	[Fact]
	public void RecordEventOnceKeepsOneLineOfDistinctEvents()
	{
		var worker = new DeviceSyncWorker(NullLogger<DeviceSyncWorker>.Instance);
		// RecordEventOnce is private, so it is reached through reflection.
		var record = typeof(DeviceSyncWorker).GetMethod("RecordEventOnce", BindingFlags.NonPublic | BindingFlags.Instance)!;
		string path = Path.Combine(DataDir, StringTable.GetText15());
		foreach (var e in new[] { "a", "b", "a" })
			record.Invoke(worker, new object[] { e });
		// The duplicate "a" is dropped. The file holds one line: a stamp in the GetText17 format,
		// "|", then the distinct events joined by "; ".
		Assert.Equal(DateTime.Now.ToString(StringTable.GetText17()) + "|a; b", File.ReadAllText(path));

		record.Invoke(worker, new object[] { new string('x', 300) });
		record.Invoke(worker, new object[] { "c" });
		// The 300-character event is still appended, but "c" after it is not, as the line ends
		// with the long event.
		Assert.EndsWith("|a; b; " + new string('x', 300), File.ReadAllText(path));
	}
}
