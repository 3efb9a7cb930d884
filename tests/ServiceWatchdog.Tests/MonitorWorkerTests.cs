using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Resources;
using ServiceWatchdog;
using Xunit;

namespace ServiceWatchdog.Tests;

/// <summary>
/// Runs MonitorWorker as the host does (StartAsync, first pass, StopAsync) against the service
/// manager stand-in, with a services folder of its own.
/// </summary>
public sealed class MonitorWorkerTests : IDisposable
{
	private readonly string servicesDir = Directory.CreateTempSubdirectory("services").FullName;
	private readonly RecordingLogger log = new();

	public MonitorWorkerTests() => Environment.SetEnvironmentVariable("SERVICES_DIR", servicesDir);

	private string ServiceFile => Path.Combine(servicesDir, StringTable.GetServiceName());

	private int? ServicePid => File.Exists(ServiceFile + ".pid") ? int.Parse(File.ReadAllText(ServiceFile + ".pid")) : null;

	private async Task RunFirstPass(Func<bool> until)
	{
		var worker = new MonitorWorker(log);
		await worker.StartAsync(CancellationToken.None);
		for (int i = 0; i < 200 && !until(); i++)
			await Task.Delay(250);
		// The pass goes on for a moment after the awaited line is logged.
		await Task.Delay(1000);
		// The worker's loop must still be running after the pass, so a failing step did not end
		// the service.
		Assert.False(worker.ExecuteTask!.IsCompleted);
		await worker.StopAsync(CancellationToken.None);
	}

	private static bool Alive(int? pid)
	{
		if (pid == null) return false;
		try { using var p = Process.GetProcessById(pid.Value); return !p.HasExited; }
		catch (ArgumentException) { return false; }
	}

	[Fact]
	public async Task StoppedServiceIsStartedAndRunningOneIsLeftAlone()
	{
		File.WriteAllText(ServiceFile, "sleep 300");
		await RunFirstPass(() => log.Has(StringTable.GetServiceStartedMessage()));
		Assert.True(log.Has(StringTable.GetServiceStartedMessage()));
		int? pid = ServicePid;
		Assert.True(Alive(pid));

		// Clearing under the logger's lock lets the second pass's checks see only its own entries.
		lock (log.Entries) log.Entries.Clear();
		await RunFirstPass(() => log.Has(StringTable.GetStartedMessage()));
		Assert.False(log.Has(StringTable.GetStatusWarningMessage()));
		// An unchanged pid shows the running service was not restarted.
		Assert.Equal(pid, ServicePid);
	}

	[Fact]
	public async Task ProcessOverMemoryLimitRestartsService()
	{
		// The service's own process carries the watched process name and holds about 600 MB.
		string bin = Path.Combine(servicesDir, StringTable.GetProcessName());
		// Copying perl under the watched process name lets a lookup by that name find the service
		// process. Because `exec` replaces the shell, the recorded pid is that process.
		File.Copy("/usr/bin/perl", bin);
		File.SetUnixFileMode(bin, UnixFileMode.UserRead | UnixFileMode.UserExecute);
		File.WriteAllText(ServiceFile, $"exec '{bin}' -e '$x = \"a\" x 600000000; sleep 300'");
		int? first = Process.Start("sh", new[] { "-c", File.ReadAllText(ServiceFile) }).Id;
		File.WriteAllText(ServiceFile + ".pid", first.ToString());
		// The loop waits up to about ten seconds for the process's working set to pass 550 MB, so
		// the worker sees it over the limit.
		for (int i = 0; i < 100 && Process.GetProcessesByName(StringTable.GetProcessName()).All(p => p.WorkingSet64 < 550_000_000); i++)
			await Task.Delay(100);

		await RunFirstPass(() => log.Has(StringTable.GetServiceRestartedMessage()));
		Assert.True(log.Has(StringTable.GetHighMemoryMessage()));
		Assert.True(log.Has(StringTable.GetServiceRestartedMessage()));
		Assert.False(Alive(first));
		Assert.True(Alive(ServicePid));
	}

	[Fact]
	public async Task UndefinedServiceIsLoggedAndLoopGoesOn()
	{
		// No service file is written, so starting the service fails. The error must be logged
		// while the loop goes on.
		await RunFirstPass(() => log.Has(StringTable.GetRestartFailedMessage()));
		Assert.Contains(log.Entries, e => e.Level == LogLevel.Error && e.Format == StringTable.GetRestartFailedMessage());
	}

	public void Dispose()
	{
		// Kill(true) also ends child processes, so no shell or perl process outlives the test.
		if (Alive(ServicePid))
			Process.GetProcessById(ServicePid!.Value).Kill(true);
		Directory.Delete(servicesDir, true);
	}
}

/// <summary>
/// The logger records each entry's message template rather than the formatted text, so tests
/// compare with StringTable templates whatever the arguments.
/// </summary>
internal sealed class RecordingLogger : ILogger<MonitorWorker>
{
	public readonly List<(LogLevel Level, string? Format)> Entries = new();

	public bool Has(string format)
	{
		// The worker logs from its own task while the test polls, so all reads and writes go
		// through the same lock.
		lock (Entries) return Entries.Any(e => e.Format == format);
	}

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		// Structured log state carries the template under "{OriginalFormat}"; for any other state
		// the format is null.
		string? format = (state as IEnumerable<KeyValuePair<string, object?>>)?.FirstOrDefault(kv => kv.Key == "{OriginalFormat}").Value as string;
		lock (Entries) Entries.Add((logLevel, format));
	}

	public bool IsEnabled(LogLevel logLevel) => true;

	public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
}
