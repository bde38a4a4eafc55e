using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelsaRio
{
	// One class, so that the tests that share the service's state file run one after another.
	public class PlayOnTests
	{
		static readonly string StateFile = Path.Combine(Path.GetTempPath(), "ValnoTo Server.status");
		static readonly string ServerLog = "/usr/share/MediaMall/server.log";

		static string Log()
		{
			// A missing log reads as empty, so offsets taken from it start at 0.
			return File.Exists(ServerLog) ? File.ReadAllText(ServerLog) : "";
		}

		static void WaitFor(Func<bool> condition)
		{
			DateTime deadline = DateTime.Now.AddSeconds(15);
			while (!condition())
			{
				// Checked before each sleep, so a failing condition ends the test on the first
				// poll after the deadline.
				Assert.True(DateTime.Now < deadline, "timed out");
				Thread.Sleep(100);
				Application.DoEvents();
			}
		}

		SysTray tray;
		MenuItem serverItem;

		void Start(string state)
		{
			if (state == null) File.Delete(StateFile); else File.WriteAllText(StateFile, state);
			PlayOn playOn = new PlayOn();
			// Fields are found by name; if one is renamed, GetField returns null and GetValue
			// throws.
			tray = (SysTray)typeof(PlayOn).GetField("systemTray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(playOn);
			serverItem = (MenuItem)typeof(PlayOn).GetField("serverMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(playOn);
		}

		[Fact]
		public void StartShowsTheIconAndMenu()
		{
			Start("Stopped");
			Assert.Equal("PlayOn Media Server", tray.ToolTipText);
			Assert.True(tray.ShowInSysTray);
			Assert.Equal(0, tray.IconIndex);
			Menu.MenuItemCollection items = tray.Menu.MenuItems;
			Assert.Equal(new[] { "&Open Settings", "&Start PlayOn", "-", "&Close" }, new[] { items[0].Text, items[1].Text, items[2].Text, items[3].Text });
			Assert.True(items[0].DefaultItem);
		}

		[Fact]
		public void IconAndItemFollowTheService()
		{
			Start("Stopped");
			File.WriteAllText(StateFile, "Running");
			WaitFor(() => tray.IconIndex == 1 && serverItem.Text == "&Stop PlayOn");
		}

		[Fact]
		public void StartAndStopGoThroughTheSettingsTool()
		{
			Start("Stopped");
			// Only text appended after this length is checked, so entries from earlier runs can't
			// satisfy the match.
			int logStart = Log().Length;
			serverItem.PerformClick();
			WaitFor(() => tray.IconIndex == 1 && serverItem.Text == "&Stop PlayOn");
			serverItem.PerformClick();
			WaitFor(() => tray.IconIndex == 0 && serverItem.Text == "&Start PlayOn");
			Assert.Matches("(?s)Starting server.*: /start.*Stopping server.*: /stop", Log().Substring(logStart));
		}

		[Fact]
		public void OpenSettingsRunsTheSettingsTool()
		{
			Start("Stopped");
			int logStart = Log().Length;
			tray.Menu.MenuItems[0].PerformClick();
			WaitFor(() => Log().Substring(logStart).Contains("SETTINGS MANAGER : opened"));
		}

		[Fact]
		public void MissingServiceDisablesTheItem()
		{
			Start(null);
			WaitFor(() => !serverItem.Enabled);
			int logStart = Log().Length;
			serverItem.PerformClick();
			Assert.Contains("ERROR: Unable to start/stop server: ", Log().Substring(logStart));
			File.WriteAllText(StateFile, "Stopped");
		}

		[Fact]
		public void OnlyOneCopyRunsAndCloseEndsIt()
		{
			string exe = "\"" + typeof(PlayOn).Assembly.Location + "\"";
			Process first = Process.Start("mono", exe);
			try
			{
				// The first copy is ready once a connection to its port succeeds; each successful
				// try also hands it an empty message.
				WaitFor(() => PlayOnSingleInstanceApplication.NotifyExistingInstance(new string[0]));
				Assert.True(Process.Start("mono", exe).WaitForExit(10000));
				// The second copy has exited, but the first must still be running.
				Assert.False(first.WaitForExit(1000));
				Assert.True(Process.Start("mono", exe + " close").WaitForExit(10000));
				// Under Mono the exit waits for the monitor thread's 30 s retry to run out.
				Assert.True(first.WaitForExit(45000));
			}
			finally
			{
				// Keeps a failed test from leaving behind a copy that holds the port.
				if (!first.HasExited) first.Kill();
			}
		}
	}
}
