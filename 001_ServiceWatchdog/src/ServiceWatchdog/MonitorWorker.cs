/*
 * Runs as a hosted background loop that checks a Windows service and a named process every 30
 * seconds until the host cancels. Each pass first starts the service again if it is Stopped. It
 * then restarts the service when any process with that name uses more than 512 MB of working set.
 * Errors are logged, and the loop continues with the next pass.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Resources;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceWatchdog
{
	public class MonitorWorker : BackgroundService
	{
		private readonly ILogger<MonitorWorker> logger;
		private const string MonitoredServiceName = "DALTETEC-ClickPilot Service";
		private const int TimeoutSeconds = 30;
		private const long MemoryLimitBytes = 536870912L;
		public MonitorWorker(ILogger<MonitorWorker> logger) {this.logger = logger;}
		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			logger.LogInformation(StringTable.GetStartedMessage(), StringTable.GetServiceName());
			while (!stoppingToken.IsCancellationRequested)
			{
				try
				{
					// A timeout while waiting for Running is not an InvalidOperationException, so
					// it is not handled inside CheckServiceStatus and is logged here instead.
					CheckServiceStatus();
					CheckMemoryUsage();
				}
				catch (Exception ex)
				{
					logger.LogError(ex, StringTable.GetLoopErrorMessage());
				}
				// Cancellation ends this delay without an exception, so the loop ends during shutdown
				// and the stop message is logged.
				await Task.Delay(TimeSpan.FromSeconds(30.0), stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
			}
			logger.LogInformation(StringTable.GetStoppedMessage());
		}

		private void CheckServiceStatus()
		{
			try
			{
				using ServiceController serviceController = new ServiceController(StringTable.GetServiceName());
				if (serviceController.Status != ServiceControllerStatus.Running)
				{
					logger.LogWarning(StringTable.GetStatusWarningMessage(), StringTable.GetServiceName(), serviceController.Status);
					// Only Stopped leads to a start; pending or paused states are only logged and
					// are checked again on the next pass.
					if (serviceController.Status == ServiceControllerStatus.Stopped)
					{
						serviceController.Start();
						serviceController.WaitForStatus(ServiceControllerStatus.Running,
							TimeSpan.FromSeconds(TimeoutSeconds));
						logger.LogInformation(StringTable.GetServiceStartedMessage(), StringTable.GetServiceName());
					}
				}
			}
			catch (InvalidOperationException ex)
			{
				logger.LogError(StringTable.GetRestartFailedMessage(), StringTable.GetServiceName(), ex.Message);
			}
		}

		private void CheckMemoryUsage()
		{
			Process[] processesByName = [];
			try
			{
				processesByName = Process.GetProcessesByName(StringTable.GetProcessName());
				foreach (Process process in processesByName)
				{
					// Integer division truncates: 600,000,000 bytes gives 572, and 536,870,913
					// bytes gives 512 while still exceeding the limit.
					long megabytes = process.WorkingSet64 / 1048576;
					// MemoryLimitBytes is 512 × 1048576, the same 512 MB limit that is logged.
					if (process.WorkingSet64 > MemoryLimitBytes)
					{
						logger.LogWarning(StringTable.GetHighMemoryMessage(),
							megabytes, 512L);
						using ServiceController serviceController = new ServiceController(StringTable.GetServiceName());
						// The stop and start run once for each process over the limit, so two
						// large processes cause two restarts in the same pass.
						serviceController.Stop();
						serviceController.WaitForStatus(ServiceControllerStatus.Stopped,
							TimeSpan.FromSeconds(TimeoutSeconds));
						serviceController.Start();
						serviceController.WaitForStatus(ServiceControllerStatus.Running,
							TimeSpan.FromSeconds(TimeoutSeconds));
						logger.LogInformation(StringTable.GetServiceRestartedMessage());
					}
					process.Dispose();
				}
			}
			catch (Exception ex)
			{
				logger.LogWarning(StringTable.GetMemoryCheckFailedMessage(), ex.Message);
			}
			finally
			{
				// Every process of the array, also those an exception skipped; a second Dispose does nothing.
				foreach (Process process in processesByName)
					process.Dispose();
			}
		}
	}
}
