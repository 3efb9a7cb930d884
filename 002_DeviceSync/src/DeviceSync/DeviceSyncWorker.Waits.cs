using System.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace DeviceSync;

public partial class DeviceSyncWorker : BackgroundService
{
    /// <summary>
    /// Waits until the given time; a stop request ends the wait early.
    /// </summary>
    private static async Task WaitUntilAsync(DateTime until, CancellationToken cancellationToken)
    {
        var wait = until - DateTime.Now;
        if (wait <= TimeSpan.Zero) return;
        try { await Task.Delay(wait, cancellationToken); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Waits for the installer to exit, then records the outcome with its exit code.
    /// </summary>
    private async Task WaitForInstallerExitAsync(Process process)
    {
        using (process)
        {
            await process.WaitForExitAsync();
            RecordInstallOutcome(process.ExitCode);
        }
    }
}
