/*
 * Builds the generic host, registers it as a Windows service under the string-table name, and adds
 * MonitorWorker; Run blocks until the host shuts down.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Resources;
using System.ServiceProcess;

namespace ServiceWatchdog
{
	internal class ServiceHost
	{
		private static void Main(string[] args)
		{
			HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
			builder.Services.AddWindowsService(options => options.ServiceName = StringTable.GetWindowsServiceName());
			builder.Services.AddHostedService<MonitorWorker>();
			builder.Build().Run();
		}
	}
}
