// Stand-in for the separate settings tool SettingsManager.exe: /start and /stop set the state of
// the "ValnoTo Server" service as stubs/ServiceController.cs reads it, and every run is logged.
using System;
using System.IO;

class SettingsManager
{
	static void Main(string[] args)
	{
		string line = args.Length == 0 ? "opened" : string.Join(" ", args);
		if (line == "/start" || line == "/stop")
			File.WriteAllText(Path.Combine(Path.GetTempPath(), "ValnoTo Server.status"), line == "/start" ? "Running" : "Stopped");
		File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MediaMall", "server.log"),
			DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + " *** SETTINGS MANAGER : " + line + "\n");
	}
}
