/*
 * Runs a single-instance tray icon that shows whether the Windows service "ValnoTo Server" is
 * stopped or running, and launches SettingsManager.exe to start it, stop it or open settings. Main
 * hands its arguments to an already running instance and returns if one exists; otherwise it
 * builds the tray, menu and a background monitor thread. The monitor thread blocks on service
 * status changes and posts icon and menu updates through a synchronization context created on the
 * UI thread. Icon index 0 means stopped and index 1 means running. A "close" message from a later
 * launch, or the Close menu item, removes the icon and exits.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;

namespace WelsaRio
{
	class PlayOn
	{
		/// <summary>
		/// Set in Main before the message loop starts, so the new-instance handler can reach the
		/// tray.
		/// </summary>
		private static PlayOn instance;

		[STAThread]
		private static void Main(string[] args)
		{
			try
			{
				// When this returns true, another instance has received these arguments, so this
				// process ends without creating a second icon.
				if (PlayOnSingleInstanceApplication.NotifyExistingInstance(args)) return;
				
				// Perform normal initialization
				PlayOnSingleInstanceApplication.Initialize();

				// Attach a message processor
				PlayOnSingleInstanceApplication.NewInstanceMessage += 
					new NewInstanceMessageEventHandler(PlayOnSingleInstanceApplication_NewInstanceMessage);

				instance = new PlayOn();

				// Runs a message loop with no main form; it ends only when Exit is called.
				Application.Run();
			}
			catch
			{
				Application.Exit();
			}
		}

		private static void PlayOnSingleInstanceApplication_NewInstanceMessage(object sender, object message)
		{
			try
			{
				// Only the message "close" is acted on; any other message is ignored.
				if (message.Equals("close"))
					instance.Hide();
			}
			catch {}
		}

		internal static void Exit()
		{
			// The constructor runs before Application.Run, so a failure there finds no message
			// loop and ends the process directly.
			if (Application.MessageLoop)
				Application.Exit();
			else
				System.Environment.Exit(0);
		}

		internal static void Log(string message)
		{
			try
			{
				string logFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\MediaMall\server.log";

				// FileShare.ReadWrite lets other writers append to the same log at the same time;
				// Append creates the file if it is missing.
				FileStream fs = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
				{
					writer.Write(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + " *** PLAYON SYS TRAY : " + message + "\n");
					writer.Flush();
				}
			}
			catch {}
		}

		internal static string ApplicationDirectory
		{
			get
			{
				string dirName = Application.StartupPath;

				// A startup path of C:\Apps\ValnoTo is kept and becomes C:\Apps\ValnoTo\; any
				// other path is replaced by ValnoTo under Program Files.
				if (!dirName.EndsWith("\\ValnoTo"))
				{
					dirName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\ValnoTo\\";
				}

				if (!dirName.EndsWith("\\"))
					dirName += "\\";

				return dirName;
			}
		}

		private SysTray systemTray = null;
		private MenuItem serverMenuItem = null;
		/// <summary>
		/// Delegates posted here from the monitor thread run on the UI thread that created it.
		/// </summary>
		private SynchronizationContext messageLoop = null;

		internal PlayOn()
		{
			try
			{
				systemTray = new SysTray(new Form());
				messageLoop = new WindowsFormsSynchronizationContext();
				systemTray.ToolTipText = "PlayOn Media Server";

				// create images from embedded resources
				ArrayList icons = new ArrayList();
				Stream stopped = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayOn.Stopped.ico");
				Stream running = Assembly.GetExecutingAssembly().GetManifestResourceStream("PlayOn.Running.ico");

				// The order of these adds fixes the meaning of IconIndex: 0 is stopped and 1 is
				// running.
				icons.Add(new Icon(stopped));
				icons.Add(new Icon(running));

				stopped.Close();
				running.Close();

				systemTray.IconImageList = icons;

				systemTray.DoubleClick += new EventHandler(settingsClick);

				ContextMenu contextMenu = new ContextMenu();
				MenuItem item;

				item = contextMenu.MenuItems.Add("&Open Settings", new EventHandler(settingsClick));
				item.DefaultItem = true;
				serverMenuItem = new MenuItem("&Start PlayOn", new EventHandler(startStopServer));
				contextMenu.MenuItems.Add(serverMenuItem);
				contextMenu.MenuItems.Add("-");
				contextMenu.MenuItems.Add("&Close", new EventHandler(closeEventHandler));

				systemTray.Menu = contextMenu;
				systemTray.ShowInSysTray = true;

				// A background thread does not keep the process alive after Exit; it spends most
				// of its time blocked in WaitForStatus.
				Thread monitorServiceStateThread = new Thread(monitorServiceState);
				monitorServiceStateThread.IsBackground = true;
				monitorServiceStateThread.Priority = ThreadPriority.Lowest;
				monitorServiceStateThread.Start();
			}
			catch (Exception)
			{
				PlayOn.Exit();
			}
		}

		private void monitorServiceState()
		{
			while(true)
			{
				try
				{
					using (ServiceController sc = new ServiceController("ValnoTo Server"))
					{
						sc.Refresh();
						// Re-enables the menu item after each successful status query, undoing the
						// disabled state set in the catch block.
						messageLoop.Post(delegate { serverMenuItem.Enabled = true; }, null);

						if (sc.Status == ServiceControllerStatus.Stopped)
						{
							messageLoop.Post(delegate { systemTray.IconIndex = 0; serverMenuItem.Text = "&Start PlayOn"; }, null);
							// Blocks until the service starts, then updates the UI; the next loop
							// pass queries the status again.
							sc.WaitForStatus(ServiceControllerStatus.Running);
							messageLoop.Post(delegate { systemTray.IconIndex = 1; serverMenuItem.Text = "&Stop PlayOn"; }, null);
						}
						else if (sc.Status == ServiceControllerStatus.Running)
						{
							messageLoop.Post(delegate { systemTray.IconIndex = 1; serverMenuItem.Text = "&Stop PlayOn"; }, null);
							sc.WaitForStatus(ServiceControllerStatus.Stopped);
							messageLoop.Post(delegate { systemTray.IconIndex = 0; serverMenuItem.Text = "&Start PlayOn"; }, null);
						}
						else
						{
							messageLoop.Post(delegate { systemTray.IconIndex = 0; }, null);
							// Pending or paused states are polled every 10 seconds.
							Thread.Sleep(10000);
						}
					}
				}
				catch
				{
					// A failed query, for example when the service does not exist, disables the
					// menu item and retries after 30 seconds.
					messageLoop.Post(delegate { serverMenuItem.Text = "&Start PlayOn"; serverMenuItem.Enabled = false; systemTray.IconIndex = 0; }, null);
					Thread.Sleep(30000);
				}
			}
		}

		private void startStopServer(object sender, EventArgs e)
		{
			try
			{
				using(ServiceController sc = new ServiceController("ValnoTo Server"))
				{
					// Only Running and Stopped trigger an action; the menu text changes later,
					// when the monitor thread sees the new status.
					if (sc.Status == ServiceControllerStatus.Running)
					{
						PlayOn.Log("Stopping server");
						// Disposing the Process releases only this handle; the launched program
						// keeps running.
						using (Process p = new Process())
						{
							p.StartInfo.FileName = PlayOn.ApplicationDirectory + "SettingsManager.exe";
							p.StartInfo.Arguments = "/stop";
							p.Start();
						}
					}
					else if (sc.Status == ServiceControllerStatus.Stopped)
					{
						PlayOn.Log("Starting server");
						using (Process p = new Process())
						{
							p.StartInfo.FileName = PlayOn.ApplicationDirectory + "SettingsManager.exe";
							p.StartInfo.Arguments = "/start";
							p.Start();
						}
					}
				}
			}
			catch (Exception ex)
			{
				PlayOn.Log("ERROR: Unable to start/stop server: " + ex.Message);
			}
		}

		private void settingsClick(object sender, EventArgs e)
		{
			try
			{
				using (Process settings = new Process())
				{
					settings.StartInfo.FileName = PlayOn.ApplicationDirectory + "SettingsManager.exe";
					settings.Start();
				}
			}
			catch {}
		}

		private void closeEventHandler(object sender, EventArgs e)
		{
			Hide();
		}

		/// <summary>
		/// Reached from the Close menu item and from a "close" message sent by a later launch.
		/// </summary>
		internal void Hide()
		{
			try
			{
				systemTray.ShowInSysTray = false;
				systemTray.DestroyHandle();

				PlayOn.Exit();
			}
			catch(Exception)
			{
			}
		}
	}
}
