using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NORRIZO.WSDiscovery.Utilities;

namespace NORRIZO.WSDiscovery
{
	/// <summary>
	/// Sends and receives WS-Discovery messages as SOAP over UDP. It receives the multicast group on
	/// <see cref="Constants.MulticastAddress"/> and, on a port of its own that it sends from, the unicast replies;
	/// so services and clients on one host all hear the group. A message whose id has been seen before is dropped,
	/// every other one is handed to the message processors that take it.
	/// </summary>
	public class MessageTransceiver : IDisposable
	{
		/// <summary>
		/// Any UDP datagram payload fits in 65536 bytes, so one receive never gets a partial
		/// datagram because of buffer size.
		/// </summary>
		private const int MaxDatagramSize = 65536;
		/// <summary>
		/// Dispose waits this long for the receive thread. After that it closes the sockets anyway.
		/// </summary>
		private const int StopTimeoutInMSec = 2000;

		private Socket multicastSocket;
		private Socket unicastSocket;
		private List<MessageProcessor> messageProcessors = new List<MessageProcessor>();
		private MessageIdStore messageIdStore = new MessageIdStore(Constants.MaxAgeDuplicateMessages);
		private Thread receiveThread;
		private volatile bool running;
		private MyAutoResetEvent receiveThreadStopped = new MyAutoResetEvent(false);
		private bool disposed;

		/// <summary>
		/// Opens the sockets, joins the multicast group and starts receiving.
		/// </summary>
		public void Initialize()
		{
			IPEndPoint group = Constants.MulticastAddress;

			multicastSocket = new Socket(group.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			// ReuseAddress lets several sockets and processes on the host bind the same group
			// port, so each of them hears the multicast traffic.
			multicastSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// The socket has to be bound before it joins the group; the membership is tied to this
			// bound socket.
			multicastSocket.Bind(new IPEndPoint(Constants.AnyIPAddress, group.Port));
			multicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group.Address));

			unicastSocket = new Socket(group.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			// Port 0 lets the system pick a free port. Every send goes out from this socket, so
			// replies come back to it and not to the shared group port.
			unicastSocket.Bind(new IPEndPoint(Constants.AnyIPAddress, 0));
			// The TTL is set here and not on the multicast socket, because multicast sends also go
			// through unicastSocket.
			unicastSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, Constants.MulticastTtl);

			running = true;
			receiveThread = new Thread(new ThreadStart(Receive));
			// A background thread does not keep the process alive if Dispose is never called.
			receiveThread.IsBackground = true;
			receiveThread.Start();
		}

		/// <summary>
		/// Adds a processor that is handed the received messages its filter takes.
		/// </summary>
		public void AddMessageProcessor(MessageProcessor messageProcessor)
		{
			// Locked because Dispatch copies this list on the receive thread.
			lock (messageProcessors)
			{
				messageProcessors.Add(messageProcessor);
			}
		}

		/// <summary>
		/// Sends the message to the multicast group.
		/// </summary>
		public void SendMulticast(WSDiscoveryMessage message)
		{
			SendTo(Constants.MulticastAddress, message);
		}

		/// <summary>
		/// Sends the message to one endpoint.
		/// </summary>
		/// <returns>False if sending failed</returns>
		public bool SendTo(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			byte[] data = message.Serialize();

			try
			{
				// A partial send counts as a failure.
				return unicastSocket.SendTo(data, remoteEndPoint) == data.Length;
			}
			catch (SocketException e)
			{
				Trace.TraceWarning("Sending to " + remoteEndPoint + " failed: " + e.Message);
				return false;
			}
			catch (ObjectDisposedException)
			{
				// Once Dispose has closed the socket, sends return false instead of throwing.
				return false;
			}
		}

		/// <summary>
		/// Sends the message to the host and port of an address.
		/// </summary>
		/// <exception cref="InvalidOperationException">Sending failed</exception>
		public void SendTo(Uri remoteAddress, WSDiscoveryMessage message)
		{
			IPAddress address = null;
			// The socket was created for the group's address family, so only an address of that
			// family can be used. The first one found wins.
			foreach (IPAddress candidate in Dns.GetHostAddresses(remoteAddress.Host))
				if (address == null && candidate.AddressFamily == Constants.MulticastAddress.AddressFamily)
					address = candidate;

			if (address == null || !SendTo(new IPEndPoint(address, remoteAddress.Port), message))
				throw new InvalidOperationException("Sending to " + remoteAddress + " failed");
		}

		private void Receive()
		{
			byte[] buffer = new byte[MaxDatagramSize];

			while (running)
			{
				// Select removes the sockets that are not readable from the list, so the list is
				// rebuilt on every pass.
				ArrayList readable = new ArrayList();
				readable.Add(multicastSocket);
				readable.Add(unicastSocket);

				try
				{
					// Select takes microseconds. The timeout makes the loop wake up regularly to
					// re-check running, even when no traffic arrives.
					Socket.Select(readable, null, null, Constants.SocketPollIntervalInMs * 1000);

					foreach (Socket socket in readable)
					{
						EndPoint remoteEndPoint = new IPEndPoint(Constants.AnyIPAddress, 0);
						int length = socket.ReceiveFrom(buffer, ref remoteEndPoint);
						// The shared buffer is reused on the next receive, so each dispatched
						// message gets its own copy of exactly length bytes.
						byte[] datagram = new byte[length];
						Array.Copy(buffer, datagram, length);
						Dispatch((IPEndPoint) remoteEndPoint, datagram);
					}
				}
				catch (SocketException e)
				{
					// A failed receive is logged and the loop keeps running.
					Trace.TraceWarning("Receiving failed: " + e.Message);
				}
				catch (ObjectDisposedException)
				{
					// A closed socket means Dispose ran, so the loop ends.
					break;
				}
			}

			// Releases the wait in Dispose.
			receiveThreadStopped.Set();
		}

		private void Dispatch(IPEndPoint remoteEndPoint, byte[] datagram)
		{
			WSDiscoveryMessage message;

			try
			{
				message = WSDiscoveryMessage.Deserialize(datagram);
			}
			catch (InvalidOperationException e)
			{
				Trace.TraceWarning("Dropped a datagram from " + remoteEndPoint + ": " + e.Message);
				return;
			}

			// A message id seen within the store's max age is dropped, so a resent message is
			// processed once. Only the receive thread touches the store.
			if (messageIdStore.Contains(message.Header.Id))
				return;
			messageIdStore.Add(message.Header.Id, DateTime.Now);

			MessageProcessor[] processors;
			lock (messageProcessors)
			{
				// The snapshot lets processors be added while a message is handled, and no
				// processor runs while the lock is held.
				processors = messageProcessors.ToArray();
			}

			foreach (MessageProcessor processor in processors)
			{
				// An exception in one processor is logged and does not stop the others from
				// getting the message.
				try
				{
					if (!processor.UseFilter || processor.Filter(message))
						processor.ProcessMessage(remoteEndPoint, message);
				}
				catch (Exception e)
				{
					Trace.TraceError("Processing a message from " + remoteEndPoint + " failed: " + e.ToString());
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Ends the receive thread, waiting up to 2 seconds for it, and closes the sockets.
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;

			running = false;
			// The wait happens only if Initialize started the thread. On timeout the sockets are
			// closed regardless.
			if (receiveThread != null)
				receiveThreadStopped.WaitOne(StopTimeoutInMSec, false);

			if (multicastSocket != null)
				multicastSocket.Close();
			if (unicastSocket != null)
				unicastSocket.Close();
		}
		#endregion
	}
}
