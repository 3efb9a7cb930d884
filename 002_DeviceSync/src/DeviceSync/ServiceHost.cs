using Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeviceSync
{
    /// <summary>
    /// Entry point that hosts DeviceSyncWorker, runs as a Windows service under the name from
    /// StringTable, and runs as a console app when not started by the service manager.
    /// </summary>
    internal class ServiceHost
    {
        private static void Main(string[] args)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options => options.ServiceName = StringTable.GetText400());
            builder.Services.AddHostedService<DeviceSyncWorker>();
            // Run blocks until the host stops and cancels the worker.
            builder.Build().Run();
        }
    }
}
