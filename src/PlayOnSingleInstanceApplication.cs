using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace WelsaRio
{
	delegate void NewInstanceMessageEventHandler(object sender, object message);

	// The running copy listens on a fixed loopback port; a later copy that can connect to it hands
	// over its arguments there instead of starting. Messages are raised on the thread that called
	// Initialize, which runs the message loop.
	static class PlayOnSingleInstanceApplication
	{
		private const int Port = 48620;
		private static TcpListener listener;
		private static SynchronizationContext messageLoop;

		internal static event NewInstanceMessageEventHandler NewInstanceMessage;

		internal static bool NotifyExistingInstance(string[] args)
		{
			try
			{
				using (TcpClient client = new TcpClient("127.0.0.1", Port))
				using (StreamWriter writer = new StreamWriter(client.GetStream()))
					writer.Write(string.Join(" ", args));
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		internal static void Initialize()
		{
			messageLoop = new WindowsFormsSynchronizationContext();
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Thread listenThread = new Thread(listen);
			listenThread.IsBackground = true;
			listenThread.Start();
		}

		private static void listen()
		{
			// Under Mono a closing copy runs on for a while after its message loop ends; the port
			// is let go at once so that a new copy can take over.
			try
			{
				while (true)
				{
					using (TcpClient client = listener.AcceptTcpClient())
					using (StreamReader reader = new StreamReader(client.GetStream()))
					{
						string message = reader.ReadToEnd();
						messageLoop.Post(delegate
						{
							if (NewInstanceMessage != null)
								NewInstanceMessage(null, message);
						}, null);
					}
				}
			}
			finally
			{
				listener.Stop();
			}
		}
	}
}
