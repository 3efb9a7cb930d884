using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DeviceSync.Tests;

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandIns>
{
	public const string Name = "data folder and stand-ins";
}

/// <summary>
/// Starts the server stand-in, two printers and one in a network namespace (for range rescans, which
/// take private addresses only) through their start scripts, registers an API key
/// with the server, and stops them by pid. Also holds the helpers that run the worker as the host
/// does against a clean data folder.
/// </summary>
public sealed class StandIns : IDisposable
{
	public const string ServerUrl = "https://api.devicesync.example";
	public const string Printer = "127.0.0.12", ListedPrinter = "127.0.0.13", Silent = "127.0.0.14", NetnsPrinter = "10.199.0.2";
	public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.GetText2());
	public readonly string StateDir = Directory.CreateTempSubdirectory("sync-server").FullName;
	public readonly string ApiKey;
	private readonly string root = FindRoot();
	private readonly List<int> printers = new();
	private readonly int server;

	public StandIns()
	{
		printers.Add(Run("stubs/printer/start", Printer));
		printers.Add(Run("stubs/printer/start", ListedPrinter));
		Run("stubs/printer/start", "--netns dstests " + NetnsPrinter);
		server = Run("stubs/server/start", StateDir);
		SetServerState("invites.json", "{\"TEST-0005\": \"Tests\"}");
		using var http = new HttpClient();
		var answer = http.PostAsJsonAsync(ServerUrl + "/api/agent/register", new { inviteCode = "TEST-0005" }).Result;
		ApiKey = JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)!["apiKey"]!.GetValue<string>();
	}

	public void Dispose()
	{
		Run("stubs/server/stop", server.ToString());
		Run("stubs/printer/stop", NetnsPrinter);
		foreach (int pid in printers)
			try { using var p = Process.GetProcessById(pid); p.Kill(); p.WaitForExit(); } catch (ArgumentException) { }
	}

	private static string FindRoot()
	{
		var dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "Program.sln"))) dir = Path.GetDirectoryName(dir)!;
		return dir;
	}

	private int Run(string script, string arg)
	{
		using var p = Process.Start(new ProcessStartInfo(Path.Combine(root, script), arg) { RedirectStandardOutput = true })!;
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		Assert.True(p.ExitCode == 0, script + " failed");
		return int.TryParse(output.Trim().Split('\n')[^1], out int pid) ? pid : 0;
	}

	/// <summary>A clean data folder and no answers queued at the server.</summary>
	public void Reset()
	{
		foreach (var entry in Directory.CreateDirectory(DataDir).EnumerateFileSystemInfos())
			if (entry is DirectoryInfo dir) dir.Delete(true); else entry.Delete();
		foreach (var name in new[] { "oids.json", "histories.json", "operations.json", "update.msi" })
			File.Delete(Path.Combine(StateDir, name));
	}

	public void SetServerState(string name, string json) => File.WriteAllText(Path.Combine(StateDir, name), json);

	public static JsonObject Device(string ip, string? model = null, bool managed = true, bool known = true) =>
		new() { ["ip"] = ip, ["model"] = model, ["managed"] = managed, ["serverKnown"] = known };

	/// <summary>config.json as the client writes it, with a field the service does not know.</summary>
	public void WriteConfig(string url, string key, params JsonObject[] devices) =>
		File.WriteAllText(ConfigPath, new JsonObject
		{
			["serverUrl"] = url, ["apiKey"] = key, ["customerName"] = "Tests",
			["devices"] = new JsonArray(devices.Select(d => (JsonNode)d).ToArray())
		}.ToJsonString());

	public static string ConfigPath => Path.Combine(DataDir, StringTable.GetText3());

	public static JsonNode Config() => JsonNode.Parse(File.ReadAllText(ConfigPath))!;

	public static JsonNode Find(JsonNode? devices, string ip) => devices!.AsArray().Single(d => (string?)d!["ip"] == ip)!;

	public static string[] Queued() =>
		Directory.Exists(Path.Combine(DataDir, StringTable.GetText4())) ? Directory.GetFiles(Path.Combine(DataDir, StringTable.GetText4())) : [];

	public static string LogPath => Path.Combine(DataDir, StringTable.GetText5(), StringTable.GetText6() + DateTime.Now.ToString(StringTable.GetText7()) + StringTable.GetText8());

	public static string Log() => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

	public List<JsonNode> Requests(string route)
	{
		var path = Path.Combine(StateDir, "requests.jsonl");
		return File.Exists(path)
			? File.ReadAllLines(path).Select(l => JsonNode.Parse(l)!).Where(r => (string?)r["route"] == route).ToList()
			: new List<JsonNode>();
	}

	/// <summary>StartAsync, wait until the condition holds (at most a minute), StopAsync.</summary>
	public static async Task RunWorker(Func<bool> until)
	{
		var worker = new DeviceSyncWorker(NullLogger<DeviceSyncWorker>.Instance);
		await worker.StartAsync(CancellationToken.None);
		for (int i = 0; i < 240 && !until(); i++)
			await Task.Delay(250);
		await worker.StopAsync(CancellationToken.None);
	}

	/// <summary>Runs the worker through its first pass (poll, sync and what the answer asks); returns the log.</summary>
	public static async Task<string> RunPass()
	{
		int before = Log().Split(StringTable.GetText276()).Length;
		await RunWorker(() => Log().Split(StringTable.GetText276()).Length > before);
		return Log();
	}

	/// <summary>Runs the worker until the given number of uploads reached the server; returns their bodies.</summary>
	public async Task<List<JsonNode>> RunUntilSyncs(int count = 1)
	{
		int before = Requests("/api/agent/sync").Count;
		await RunWorker(() => Requests("/api/agent/sync").Count >= before + count);
		var syncs = Requests("/api/agent/sync").Skip(before).Select(r => r["body"]!).ToList();
		Assert.Equal(count, syncs.Count);
		return syncs;
	}
}
