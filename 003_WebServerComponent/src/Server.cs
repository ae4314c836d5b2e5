using System;
using System.Globalization;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;

namespace NORRIZO.WebServer
{
	#region EventArg Classes

	public class HostInfoEventArgs : EventArgs	// Argument class for the HostInfo event.
	{
		string			hostName;
		IPAddress[]		addresses;

		public HostInfoEventArgs(string hostName, IPAddress[] addresses)
		{
			this.hostName = hostName;
			this.addresses = addresses;
		}

		public string HostName
		{
			get { return hostName; }
		}

		public IPAddress[] Addresses
		{
			get { return addresses; }
		}
	}

	public class StateChangedEventArgs : EventArgs	// Argument class for the StateChanged event.
	{
		string state;

		public StateChangedEventArgs(string state)
		{
			this.state = state;
		}

		public string State
		{
			get { return state; }
		}
	}

	public class LastErrorEventArgs : EventArgs		// Argument class for the LastError event.
	{
		string error;

		public LastErrorEventArgs(string error)
		{
			this.error = error;
		}

		public string Error
		{
			get { return error; }
		}
	}
	#endregion

	public class Server : IDisposable
	{
		#region Event Handler Classes

		public delegate void HostInfoEventHandler(object sender, HostInfoEventArgs e);
		public delegate void StateChangeEventHandler(object sender, StateChangedEventArgs e);
		public delegate void LastErrorEventHandler(object sender, LastErrorEventArgs e);

		#endregion

		#region Public member variables

		public event HostInfoEventHandler HostInfo;		// Event raised when host info values has been obtained.
		public event StateChangeEventHandler StateChange; // Event raised when the state of the server changes.
		public event LastErrorEventHandler LastError;	// Event raised when a socket error occur.

		#endregion

		#region Private member variables

		const int backlog = 10;					// Server socket backlog.
		/// <summary>
		/// Socket.Select takes its timeout in microseconds, so this is one second. It is also the
		/// longest the loop can go without noticing that serverThreadRun was cleared.
		/// </summary>
		const int selectTimeout = 1000000;		// Server socket select timeout.

		bool				isStarted = false;
		bool				hasFailed = false;
		Thread				serverThread = null;
		bool				serverThreadRun;
		ModuleManager		moduleManager;
		bool				disposed = false;
		AutoResetEvent		threadStartedEvent;
		AutoResetEvent		threadStoppedEvent;

		#endregion

		public Server()
		{
			moduleManager = new ModuleManager();
		}

		public void Start()
		{
			if(serverThread != null)
				Stop();

			threadStartedEvent = new AutoResetEvent(false);
			threadStoppedEvent = new AutoResetEvent(false);

			hasFailed = false;
			serverThreadRun = true;

			serverThread = new Thread(new ThreadStart(ServerThread));
			serverThread.IsBackground = true;
			serverThread.Start();

			// The server thread sets threadStartedEvent after a successful bind and listen, and
			// also from its SocketException handler. This wait therefore returns in both cases,
			// and hasFailed is only read after it.
			threadStartedEvent.WaitOne(); // wait for server thread to " signal" afterbind is executed

			if(hasFailed == true)
			{
				serverThread = null;
				throw new ApplicationException("Webserver failed to start (Socket already in use?).");
			}
		}

		/// <summary>
		/// Clearing the flag takes effect at the next loop check, so this call can block for up to
		/// one select timeout plus the handling of that pass.
		/// </summary>
		public void Stop()
		{
			if(serverThread != null)
			{
				serverThreadRun = false;
				// wait for server thread to "signal" me - stop has been executed (OK to restart listening?)
				threadStoppedEvent.WaitOne(); 
				serverThread = null;
				isStarted  = false;
				hasFailed = false;
			}
		}

		public bool IsStarted
		{
			get { return isStarted; }
		}

		#region Private methods

		private void ServerThread()	// The actual listener thread.
		{
			Hashtable	connections = new Hashtable();	// The active connections, stored for 'select' check.

			ArrayList	checkReadList = null;				// The sockets that be monitored for periods of time, to assure that they are responsive.
			ArrayList	checkErrorList = null;
		    
			if(HostInfo != null)
				HostInfo(this, new HostInfoEventArgs(Dns.GetHostName(), IPHelper.GetLocalIPAddresses()));

			Socket serverSocket = null;
			try
			{
				// Setup a basic TCP/IP server socket.
				serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				// A configured port of 0 lets the OS choose one. The port actually bound is read
				// back below, so ServerInfo.Port and the service URIs show the real value.
				serverSocket.Bind(new IPEndPoint(IPAddress.Any, WebServerConfiguration.ServerPort));
				serverSocket.Listen(backlog);

				// store the port that the webserver actually bound to
				WebServerConfiguration.ServerPort = ((System.Net.IPEndPoint) serverSocket.LocalEndPoint).Port;
				
				// automticly create firewall exception for listen port
				Firewall.FirewallHandler firewallHandler = new NORRIZO.Firewall.FirewallHandler(WebServerConfiguration.ServerPort, NORRIZO.Firewall.FirewallHandler.PortTypes.Tcp, NORRIZO.Firewall.FirewallHandler.Scopes.All);

				// This inner finally shuts the listener and closes every client on any exit from
				// the loop. The outer catch still reports a SocketException.
				try
				{
					if(StateChange != null)
						StateChange(this, new StateChangedEventArgs("Starting"));

					isStarted = true;

					// This is set only after bind and listen succeeded and isStarted became true,
					// so Start returns with IsStarted already true.
					threadStartedEvent.Set(); // signal main thread that started OK

					while(serverThreadRun)
					{
						// Build the Hashtable data, from where to pik active connections and listen sockets.
						checkReadList =  new ArrayList(connections.Count + 1);
						
						foreach(DictionaryEntry entry in connections)
						{
							checkReadList.Add(((HttpConnection) entry.Value).Socket);
						}
						
						checkReadList.Add(serverSocket);

						// The error list is a separate copy because Select trims each list on its
						// own.
						checkErrorList = (ArrayList) checkReadList.Clone();

						Socket.Select(checkReadList, null, checkErrorList, selectTimeout);

						// Go through sockets in the checkErrorList hashtable list, to see if any of them have been shut down - so it
						// can be properly handled.
						foreach(Socket socket in checkErrorList)
						{
							// An error on the listening socket ends the loop instead of closing a
							// client connection.
							if(socket == serverSocket)
								serverThreadRun = false;
							else
							{
								((HttpConnection) connections[socket]).Close(HttpConnection.DirectionType.Both);
								connections.Remove(socket);
							}
						}

						// Go through sockets in the checkReadList hashtable list, to monitor for data/new connections.
						foreach(Socket socket in checkReadList)
						{
							if(socket == serverSocket) // New connection has arrived (accept it).
							{
								HttpConnection currentConnection = new HttpConnection(moduleManager, socket.Accept());
								connections.Add(currentConnection.Socket, currentConnection);
							}
							else // Data has been recieved on one of the active sockets (enqueue it)
							{
								HttpConnection currentConnection = (HttpConnection) connections[socket];

								// A socket closed in the error pass above is gone from the table
								// but may still be in checkReadList, so the lookup can return
								// null.
								if(currentConnection != null)
								{
									// A false return takes the connection out of the table, so it
									// is no longer selected on later passes.
									if(currentConnection.EnqueueData() == false)
										connections.Remove(socket);
								}
							}
						}

						if(StateChange != null)
							StateChange(this, new StateChangedEventArgs("Connected (" + connections.Count.ToString(CultureInfo.InvariantCulture) + " connections)"));
					}
				}
				finally
				{
					if(StateChange != null)
						StateChange(this, new StateChangedEventArgs("Stopping"));

					try
					{
						// Any error from Shutdown is ignored so that Close and the client cleanup
						// below still run.
						serverSocket.Shutdown(SocketShutdown.Both);
					}
					catch{}

					serverSocket.Close();

					// Disconnect all active clients
					foreach(DictionaryEntry d in connections)
					{
						((HttpConnection) d.Value).Close(HttpConnection.DirectionType.Both);
					}

					if(firewallHandler != null)
						firewallHandler.Dispose();
				}
			}
			catch(SocketException socketException)
			{
				// hasFailed must be set before threadStartedEvent is signalled, because Start
				// reads it as soon as its wait returns.
				hasFailed = true;

				if(serverSocket != null)
					serverSocket.Close();
				
				threadStartedEvent.Set(); // signal main thread that started with exception
				
				if(LastError != null)
					LastError(this, new LastErrorEventArgs(socketException.ToString()));
			}
			finally
			{
				// This runs on every exit, normal or failed, so threadStoppedEvent is always set.
				// Stop blocks on that event.
				if(StateChange != null)
					StateChange(this, new StateChangedEventArgs("Stopped"));
				
				isStarted = false;
				threadStoppedEvent.Set(); // signal main thread that stopped OK
			}
		}

		#endregion 

		#region Dispose

		/// <summary>
		/// The server is stopped first so that the listener thread no longer uses moduleManager
		/// when it is disposed.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if(disposed)
				return;

			Stop();

			moduleManager.Dispose();
			moduleManager = null;

			disposed = true;

			if (disposing)
				GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		~Server()
		{
			Dispose(false);
		}

		#endregion
   }
}
