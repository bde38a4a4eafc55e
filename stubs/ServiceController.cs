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
				// The file may be open for writing, in this process too, and reads empty until written.
				while (true)
				{
					string status;
					using (StreamReader reader = new StreamReader(new FileStream(statusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
						status = reader.ReadToEnd().Trim();
					if (status != "")
						return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
					Thread.Sleep(50);
				}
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
