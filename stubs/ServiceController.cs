// Stand-in for Windows' service manager, which Mono lacks on Linux. A service's state is the
// status name held in "<name>.status" in the temp folder; no file means it is not installed.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

	public class ServiceController : IDisposable
	{
		private string statusFile;

		public ServiceController(string name)
		{
			statusFile = Path.Combine(Path.GetTempPath(), name + ".status");
		}

		// Status reads the file each time, so there is nothing cached to refresh.
		public void Refresh() {}

		public ServiceControllerStatus Status
		{
			get
			{
				if (!File.Exists(statusFile))
					throw new InvalidOperationException("Service is not installed: " + statusFile);
				string status;
				// A file that is being written reads empty for a moment.
				while ((status = File.ReadAllText(statusFile).Trim()) == "")
					Thread.Sleep(50);
				return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
			}
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			while (Status != desiredStatus)
				Thread.Sleep(250);
		}

		public void Dispose() {}
	}
}
