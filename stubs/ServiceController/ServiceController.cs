// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), used where
// there is none. A service is a file named after it in the folder that SERVICES_DIR names; the file
// holds the command line that starts it. The pid of the process last started is kept beside it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public class TimeoutException : SystemException
	{
		public TimeoutException(string message) : base(message) { }
	}

	public class ServiceController : IDisposable
	{
		private readonly string name;

		public ServiceController(string name) { this.name = name; }

		private string CommandFile => Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "/tmp/services", name);

		private string PidFile => CommandFile + ".pid";

		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(CommandFile))
					throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
				if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile).Trim(), out int pid))
					return ServiceControllerStatus.Stopped;
				try
				{
					using Process process = Process.GetProcessById(pid);
					return process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
				}
				catch (ArgumentException)
				{
					return ServiceControllerStatus.Stopped;
				}
			}
		}

		public void Start()
		{
			if (Status != ServiceControllerStatus.Stopped)
				throw new InvalidOperationException($"Cannot start service {name} on computer '.'.");
			// setsid detaches the service, so it outlives the process that started it.
			ProcessStartInfo info = new ProcessStartInfo("setsid", new[] { "sh", "-c", File.ReadAllText(CommandFile).Trim() })
			{
				RedirectStandardInput = true,
				UseShellExecute = false
			};
			using Process process = Process.Start(info);
			File.WriteAllText(PidFile, process.Id.ToString());
		}

		public void Stop()
		{
			if (Status != ServiceControllerStatus.Running)
				throw new InvalidOperationException($"Cannot stop service {name} on computer '.'.");
			using Process process = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile).Trim()));
			process.Kill(true);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			DateTime until = DateTime.UtcNow + timeout;
			while (Status != desiredStatus)
			{
				if (DateTime.UtcNow >= until)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(250);
			}
		}

		public void Dispose() { }
	}
}
