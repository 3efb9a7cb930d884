using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static DeviceSync.Tests.StandIns;

namespace DeviceSync.Tests;

/// <summary>
/// What the server asks for in the "operations" of its sync answer, and the update follow-up at
/// start, each through DeviceSyncWorker as the host runs it, against the stand-ins.
/// </summary>
[Collection(StandInCollection.Name)]
public sealed class OperationJobTests
{
	private readonly StandIns s;

	public OperationJobTests(StandIns standIns)
	{
		s = standIns;
		// xUnit makes a new instance for each test, so Reset runs before every test here.
		s.Reset();
	}

	private static string UpdatesDir => Path.Combine(DataDir, StringTable.GetText87());

	/// <summary>
	/// Gives null while no update state file exists; the tests read its "result" and "message"
	/// fields.
	/// </summary>
	private static JsonNode? UpdateState() =>
		File.Exists(Path.Combine(UpdatesDir, StringTable.GetText88())) ? JsonNode.Parse(File.ReadAllText(Path.Combine(UpdatesDir, StringTable.GetText88()))) : null;

	[Fact]
	public async Task ManagedFlagsAreMatchedBySerialElseByIp()
	{
		var printer = Device(Printer);
		printer["serial"] = "C4500SN0001";
		var silent = Device(Silent, managed: false);
		silent["serial"] = "S-14";
		s.WriteConfig(ServerUrl, s.ApiKey, printer, silent);
		s.SetServerState("operations.json", $$"""
			{"managedDevices": [{"serial": "C4500SN0001", "ip": "10.0.0.9", "managed": false},
			                    {"serial": "noSuchObject", "ip": "{{Silent}}", "managed": true}]}
			""");

		var log = await RunPass();

		var devices = Config()["devices"];
		Assert.False((bool?)Find(devices, Printer)["managed"]);
		Assert.True((bool?)Find(devices, Silent)["managed"]);
		// Three pieces after the split mean the text appears twice in the log, once for each
		// changed device.
		Assert.Equal(3, log.Split(StringTable.GetText29()).Length);
	}

	[Fact]
	public async Task RangeRescanAddsAnsweringPrinterAndRefusesPublicEnd()
	{
		s.WriteConfig(ServerUrl, s.ApiKey, Device(Printer));
		s.SetServerState("operations.json", $$"""{"discoveryEnabled": true, "scanRanges": "{{NetnsPrinter}}-10.199.0.3, 10.199.0.1-8.8.8.8"}""");
		// Counting the sync requests before the pass lets the assert below index the requests this
		// pass made.
		int syncs = s.Requests("/api/agent/sync").Count;

		var log = await RunPass();

		var found = Find(Config()["devices"], NetnsPrinter);
		Assert.Equal(("Color MFP C4500", "C4500SN0001", false, true),
			((string?)found["model"], (string?)found["serial"], (bool?)found["managed"], (bool?)found["serverKnown"]));
		// The second sync of the pass is the one that reports the newly found printer.
		var report = s.Requests("/api/agent/sync")[syncs + 1]["body"]!;
		Assert.Equal(NetnsPrinter, (string?)Assert.Single(report["newDevices"]!.AsArray())!["ip"]);
		// The log names the refused range with texts 340 and 341 and never with text 342, so the
		// public range is not scanned.
		Assert.Contains(StringTable.GetText340() + "10.199.0.1" + StringTable.GetText232() + "8.8.8.8" + StringTable.GetText341(), log);
		Assert.DoesNotContain(StringTable.GetText342() + "10.199.0.1" + StringTable.GetText232() + "8.8.8.8", log);

		s.SetServerState("operations.json", $$"""{"discoveryEnabled": true, "scanRanges": "{{NetnsPrinter}}-10.199.0.3"}""");
		// A second pass over the same range, with the printer already in the config, must log text
		// 351.
		Assert.Contains(StringTable.GetText351(), await RunPass());
	}

	[Fact]
	public async Task DiagnoseWalksKnownDeviceAndSendsOnePlaceholderRowForUnknown()
	{
		// Model and serial are set so the diagnose report can echo them.
		var printer = Device(Printer, "Color MFP C4500");
		printer["serial"] = "C4500SN0001";
		s.WriteConfig(ServerUrl, s.ApiKey, printer);
		s.SetServerState("operations.json", $$"""{"diagnoseIp": "{{Printer}}"}""");
		await RunPass();
		s.SetServerState("operations.json", """{"diagnoseIp": "127.0.0.99"}""");
		await RunPass();

		// Takes the last two diagnose results, the known device first.
		var results = s.Requests("/api/agent/sync").Select(r => r["body"]!["diagnoseResult"]).Where(d => d != null).TakeLast(2).ToList();
		var known = results[0]!;
		Assert.Equal((Printer, "Color MFP C4500", "C4500SN0001"), ((string?)known["deviceIp"], (string?)known["deviceModel"], (string?)known["deviceSerial"]));
		Assert.Equal("15000", (string?)known["oids"]!["1.3.6.1.4.1.367.3.2.1.2.19.2.0"]!["value"]);
		var walks = known["walkStatus"]!.AsArray();
		Assert.Equal(StringTable.GetText200(), (string?)walks[0]!["oid"]);
		// At least one walk returned OIDs and still recorded error text 223.
		Assert.Contains(walks, w => (int?)w!["oids"] > 0 && (string?)w["error"] == StringTable.GetText223());
		var unknown = results[1]!;
		// For the unknown address there is no model, the OID map is empty and a single walkStatus
		// row carries text 355.
		Assert.Null(unknown["deviceModel"]);
		Assert.Empty(unknown["oids"]!.AsObject());
		Assert.Equal(StringTable.GetText355(), (string?)Assert.Single(unknown["walkStatus"]!.AsArray())!["oid"]);
	}

	[Fact]
	public async Task StatusReportCarriesEventsQueueCountAndLogTailThenDeletesEventsFile()
	{
		s.WriteConfig(ServerUrl, s.ApiKey, Device(Printer));
		string events = Path.Combine(DataDir, StringTable.GetText15());
		// The events file holds "date|text"; the report's "since" is the part before the bar.
		File.WriteAllText(events, "2024-05-01|upload failed");
		s.SetServerState("operations.json", """{"sendStatus": true}""");

		await RunPass();

		// The report goes to the event route with source "service" and zero queued snapshots, and
		// the events file is gone afterwards.
		var report = s.Requests("/api/agent/event").Last()["body"]!;
		Assert.Equal(StringTable.GetText379() + "upload failed", (string?)report["event"]);
		Assert.Equal(("service", 0, "2024-05-01"),
			((string?)report["source"], (int?)report["status"]!["queuedSnapshots"], (string?)report["status"]!["since"]));
		Assert.Contains(StringTable.GetText274(), (string?)report["log"]);
		Assert.False(File.Exists(events));
	}

	[Fact]
	public async Task UpdateIsDownloadedHashCheckedAndRefusedByTheSignatureCheck()
	{
		s.WriteConfig(ServerUrl, s.ApiKey, Device(Printer));
		var package = RandomNumberGenerator.GetBytes(4096);
		File.WriteAllBytes(Path.Combine(s.StateDir, "update.msi"), package);
		string hash = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
		int downloads = s.Requests("/api/agent/update").Count;

		// A sha256 that does not match the package gives result text 317.
		s.SetServerState("operations.json", """{"update": {"version": "9.0.0", "sha256": "0011223344556677"}}""");
		await RunPass();
		Assert.Equal(StringTable.GetText317(), (string?)UpdateState()!["result"]);

		// With the right hash the download passes the hash check, then ends with result 322 and
		// message 323, and no package file matching pattern 113 is kept.
		string ask = $$$"""{"update": {"version": "9.0.1", "sha256": "{{{hash}}}"}}""";
		s.SetServerState("operations.json", ask);
		await RunPass();
		Assert.Equal((StringTable.GetText322(), StringTable.GetText323()), ((string?)UpdateState()!["result"], (string?)UpdateState()!["message"]));
		Assert.Empty(Directory.GetFiles(UpdatesDir, StringTable.GetText113()));

		s.SetServerState("operations.json", ask);
		await RunPass();
		var gets = s.Requests("/api/agent/update").Skip(downloads).ToList();
		// The same ask in a later pass downloads again, so two requests follow the count taken
		// earlier, and the later one carries the URL-escaped host name.
		Assert.Equal(2, gets.Count);
		Assert.Equal(Uri.EscapeDataString(Dns.GetHostName()), (string?)gets[1]["agentHost"]);
		Assert.Equal(StringTable.GetText322(), (string?)UpdateState()!["result"]);
	}

	[Fact]
	public async Task NextStartReportsInstallResultAndRemovesOldPackages()
	{
		s.WriteConfig(ServerUrl, s.ApiKey, Device(Printer));
		Directory.CreateDirectory(UpdatesDir);
		// Three packages (older, running and newer version); the assert below expects only the
		// newer one to remain.
		foreach (var v in new[] { "0.9.0", DeviceSyncWorker.AgentVersion, "9.9.9" })
			File.WriteAllText(Path.Combine(UpdatesDir, StringTable.GetText114() + v + StringTable.GetText307()), "x");
		// The state says 9.0.1 is installing, and the installer log for that version reports exit
		// status 1603.
		File.WriteAllText(Path.Combine(UpdatesDir, StringTable.GetText88()), """{"version": "9.0.1", "result": "installing"}""");
		File.WriteAllText(Path.Combine(UpdatesDir, StringTable.GetText93() + "9.0.1" + StringTable.GetText8()),
			"Product: Agent -- Installation failed.\r\nInstallation success or error status: 1603.\r\n");

		var sync = (await s.RunUntilSyncs()).Single();

		Assert.Equal(StringTable.GetText99(), (string?)sync["updateStatus"]!["result"]);
		// Text 106 is also what DescribeInstallerError gives for 1603, so the message names the
		// exit code and its meaning.
		Assert.StartsWith(StringTable.GetText102() + "1603" + StringTable.GetText106(), (string?)sync["updateStatus"]!["message"]);
		Assert.Equal(new[] { StringTable.GetText114() + "9.9.9" + StringTable.GetText307() },
			Directory.GetFiles(UpdatesDir, StringTable.GetText113()).Select(Path.GetFileName));

		// A recorded version at or below the running one counts as installed.
		File.WriteAllText(Path.Combine(UpdatesDir, StringTable.GetText88()), $$"""{"version": "{{DeviceSyncWorker.AgentVersion}}", "result": "installing"}""");
		// Called directly without a pass: a recorded version equal to the running one must give
		// result 95.
		new DeviceSyncWorker(NullLogger<DeviceSyncWorker>.Instance).RecordInstallOutcome();
		Assert.Equal(StringTable.GetText95(), (string?)UpdateState()!["result"]);
	}
}
