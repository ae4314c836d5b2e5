/*
 * Exercises WS-Discovery end to end over real multicast on the local machine. A Thermometer
 * service hosted in the test web server announces itself, answers probes and resolves, and says
 * Bye when removed. Collector gathers messages either from a MessageTransceiver it is added to, or
 * from its own socket joined to the multicast group. WaitFor polls that list until enough matching
 * messages arrive or time runs out. Further tests cover scope-matching rules, dropping of repeated
 * message ids, surviving bad datagrams and throwing processors, sending after disposal, the
 * MessageIdStore age limit and the local address lookup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Services;
using NORRIZO.WebServer;
using NORRIZO.WSDiscovery;
using NORRIZO.WSDiscovery.Client;
using NORRIZO.WSDiscovery.Server;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The two types and two scopes are what the service announces and what the probe rows below
	/// match against.
	/// </summary>
	[Type("Thermometer", "http://tests.norrizo/types")]
	[Type("Sensor", "http://tests.norrizo/types")]
	[Scope("http://tests.norrizo/building/floor1/room7")]
	[Scope("uuid:0f2f9b3a-6f0c-4d9e-9a51-2b7c1e0d4a11")]
	public class Thermometer : DiscoverableService
	{
		[WebMethod]
		public double Celsius()
		{
			return 21.5;
		}
	}

	/// <summary>
	/// Collects every message a transceiver hands it, or every datagram sent to the multicast group.
	/// </summary>
	public sealed class Collector : MessageProcessor, IDisposable
	{
		/// <summary>
		/// The list is shared between the receive thread or transceiver and WaitFor, so every
		/// access locks it.
		/// </summary>
		private List<WSDiscoveryMessage> messages = new List<WSDiscoveryMessage>();
		private UdpClient group;

		public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
		{
			lock (messages)
				messages.Add(message);
		}

		/// <summary>
		/// Listens to the group itself, so repeated messages are seen too.
		/// </summary>
		public void ListenToGroup()
		{
			// ReuseAddress is set before Bind, so this socket can share the multicast port with
			// transceivers in the same process.
			group = new UdpClient();
			group.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			group.Client.Bind(new IPEndPoint(IPAddress.Any, NORRIZO.WSDiscovery.Constants.MulticastAddress.Port));
			group.JoinMulticastGroup(NORRIZO.WSDiscovery.Constants.MulticastAddress.Address);
			// Dispose closes the socket, which ends Receive with a SocketException or an
			// ObjectDisposedException and so ends the thread. A datagram that fails to deserialize
			// with an InvalidOperationException is dropped, and the loop goes on.
			Thread thread = new Thread(delegate()
			{
				try
				{
					while (true)
					{
						IPEndPoint from = null;
						byte[] datagram = group.Receive(ref from);
						try { ProcessMessage(from, WSDiscoveryMessage.Deserialize(datagram)); }
						catch (InvalidOperationException) { }
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			});
			// The thread runs in the background, so one still blocked in Receive does not keep the
			// test process alive.
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Waits until at least count messages of that kind match, or the time is up, and returns those that match.
		/// </summary>
		public List<T> WaitFor<T>(Predicate<T> match, int count, int timeoutInMSec) where T : WSDiscoveryMessage
		{
			// The deadline is fixed once; with a timeout of 0 the list is still scanned once
			// before returning, which the repeat test relies on.
			DateTime end = DateTime.Now.AddMilliseconds(timeoutInMSec);
			while (true)
			{
				// found is rebuilt on each pass, so a message is never counted twice across polls.
				List<T> found = new List<T>();
				lock (messages)
					foreach (WSDiscoveryMessage message in messages)
						if (message is T && match((T) message))
							found.Add((T) message);
				// WaitFor returns as soon as count matches exist. For example, asking for 2 copies
				// of a message seen once returns that single copy only once the deadline has
				// passed.
				if (found.Count >= count || DateTime.Now >= end)
					return found;
				Thread.Sleep(20);
			}
		}

		public void Dispose()
		{
			if (group != null)
				group.Close();
		}
	}

	public class DiscoveryTests
	{
		const string TypesNs = "http://tests.norrizo/types";

		/// <summary>
		/// A service info is taken to be this test's service when its first Xaddr is the URL for
		/// the directory; null Xaddrs never match.
		/// </summary>
		private static bool At(ServiceInfo serviceInfo, string directory)
		{
			return serviceInfo.Xaddrs != null && serviceInfo.Xaddrs[0].Equals(Location(directory));
		}

		private static Uri Location(string directory)
		{
			// The URL is built from the host name and the web server's current port, which is what
			// announcements and matches are expected to carry.
			return new Uri("http://" + Dns.GetHostName() + ":" + WebServer.Port + "/" + directory + "/service.asmx");
		}

		[Fact]
		public void ServiceSaysHelloWhenHostedAgainOnMetadataUpdateAndByeWhenRemoved()
		{
			using (Collector collector = new Collector())
			{
				// The collector listens before the service is hosted, so the first Hello is not
				// missed.
				collector.ListenToGroup();
				Thermometer thermometer = new Thermometer();
				string directory = Http.Host(thermometer);

				// Every repeat of the announcement must arrive, all with one message id, and the
				// endpoint address must be a urn:uuid.
				List<HelloMessage> hellos = collector.WaitFor<HelloMessage>(delegate(HelloMessage m) { return At(m.Body, directory); }, NORRIZO.WSDiscovery.Constants.NumberOfAnnouncements, 3000);
				Assert.Equal(NORRIZO.WSDiscovery.Constants.NumberOfAnnouncements, hellos.Count);
				Assert.Equal(hellos[0].Header.Id, hellos[hellos.Count - 1].Header.Id);
				Assert.Contains(new ServiceType("Thermometer", TypesNs), hellos[0].Body.ServiceTypes);
				Uri address = hellos[0].Body.EndpointReference.Address.Value;
				Assert.StartsWith("urn:uuid:", address.ToString());

				// Updating the metadata must send a new Hello with metadata version 1, which the
				// second wait picks out.
				thermometer.MetadataDictionary.Update();
				Assert.NotEmpty(collector.WaitFor<HelloMessage>(delegate(HelloMessage m) { return At(m.Body, directory) && m.Body.Metadata.MetadataVersion.Value == 1; }, 1, 3000));

				// Removing the service must send a Bye for the same endpoint address the Hellos
				// carried.
				Assert.True(WebServer.RemoveWebService(directory));
				Assert.NotEmpty(collector.WaitFor<ByeMessage>(delegate(ByeMessage m) { return m.Body.EndpointReference.Address.Value.Equals(address); }, 1, 3000));
			}
		}

		[Fact]
		public void ProbeClientFindsTheServiceByTypeAndScopeAndResolveClientResolvesIt()
		{
			string directory = Http.Host(new Thermometer());
			try
			{
				ProbeClient probeClient = new ProbeClient();
				// otherScope probes for floor2, a scope the service lacks, while probeClient's
				// floor1 is a prefix of the service's room7 scope.
				ProbeClient otherScope = new ProbeClient();
				ResolveClient resolveClient = new ResolveClient();
				AutoResetEvent probeMatched = new AutoResetEvent(false);
				AutoResetEvent resolveMatched = new AutoResetEvent(false);
				// The handler signals only for matches at this test's directory, since other
				// hosted services may answer too.
				probeClient.ProbeMatchReceivedEvent += delegate(object sender, ProbeMatchEventArgs e) { if (At(e.ProbeMatch, directory)) probeMatched.Set(); };
				resolveClient.ResolveMatchReceivedEvent += delegate(object sender, ResolveMatchEventArgs e) { resolveMatched.Set(); };
				probeClient.AddServiceType(new ServiceType("Thermometer", TypesNs));
				probeClient.AddServiceScope(new ServiceScope("http://tests.norrizo/building/floor1"));
				otherScope.AddServiceType(new ServiceType("Thermometer", TypesNs));
				otherScope.AddServiceScope(new ServiceScope("http://tests.norrizo/building/floor2"));

				Assert.True(probeClient.SendProbe());
				Assert.True(otherScope.SendProbe());
				Assert.True(probeMatched.WaitOne(3000));
				ServiceInfo probeMatch = null;
				foreach (ServiceInfo match in probeClient.ProbeMatches)
					if (At(match, directory))
						probeMatch = match;
				Assert.NotNull(probeMatch);

				// Matches read while another one arrives.
				IEnumerator<ServiceInfo> matches = probeClient.ProbeMatches.GetEnumerator();
				// The enumerator was taken before this probe added another match, and MoveNext
				// must still succeed afterwards.
				Assert.True(probeClient.SendProbe());
				Assert.True(probeMatched.WaitOne(3000));
				Assert.True(matches.MoveNext());

				// Resolving the endpoint found by the probe must give the same address and, as
				// first Xaddr, the directory's URL.
				resolveClient.EndpointReference = probeMatch.EndpointReference;
				Assert.True(resolveClient.SendResolve());
				Assert.True(resolveMatched.WaitOne(3000));
				Assert.Equal(probeMatch.EndpointReference.Address.Value, resolveClient.ResolveMatches[0].EndpointReference.Address.Value);
				Assert.Equal(Location(directory), resolveClient.ResolveMatches[0].FirstXaddr);
				IEnumerator<ServiceInfo> resolveMatches = resolveClient.ResolveMatches.GetEnumerator();
				Assert.True(resolveClient.SendResolve());
				Assert.True(resolveMatched.WaitOne(3000));
				Assert.True(resolveMatches.MoveNext());

				// otherScope's floor2 probe gathered no matches, and ClearProbeMatches empties
				// probeClient's list.
				Assert.Empty(otherScope.ProbeMatches);
				probeClient.ClearProbeMatches();
				Assert.Empty(probeClient.ProbeMatches);

				probeClient.Dispose();
				otherScope.Dispose();
				resolveClient.Dispose();
			}
			finally
			{
				// Removing the service in finally keeps a failed assertion from leaving it hosted
				// for later tests.
				WebServer.RemoveWebService(directory);
			}
		}

		/// <summary>
		/// Each row is a probe and whether the Thermometer should answer. With no MatchBy, floor1
		/// matches as a whole-segment prefix with the scheme and host in any case, while floor, a
		/// partial segment, does not. strcmp0 needs the exact scope string, the uuid rule ignores
		/// letter case, and an unknown rule never matches. A type the service lacks, such as
		/// Printer, fails, and an empty probe matches.
		/// </summary>
		[Theory]
		[InlineData("Thermometer Sensor", "http://tests.norrizo/building/floor1", null, true)]
		[InlineData("", "http://tests.norrizo/building/floor", null, false)]
		[InlineData("", "HTTP://TESTS.NORRIZO/building/floor1", "http://schemas.xmlsoap.org/ws/2005/04/discovery/rfc2396", true)]
		[InlineData("", "http://tests.norrizo/building/floor1/room7", "http://schemas.xmlsoap.org/ws/2005/04/discovery/strcmp0", true)]
		[InlineData("", "http://tests.norrizo/building/floor1", "http://schemas.xmlsoap.org/ws/2005/04/discovery/strcmp0", false)]
		[InlineData("", "uuid:0F2F9B3A-6F0C-4D9E-9A51-2B7C1E0D4A11", "http://schemas.xmlsoap.org/ws/2005/04/discovery/uuid", true)]
		[InlineData("", "uuid:0f2f9b3a-6f0c-4d9e-9a51-2b7c1e0d4a12", "http://schemas.xmlsoap.org/ws/2005/04/discovery/uuid", false)]
		[InlineData("", "http://tests.norrizo/building/floor1", "http://example.org/unknownRule", false)]
		[InlineData("Thermometer Printer", "", null, false)]
		[InlineData("", "", null, true)]
		public void ServiceAnswersTheProbesItMatches(string types, string scopes, string matchBy, bool matches)
		{
			string directory = Http.Host(new Thermometer());
			try
			{
				ProbeMessage probe = new ProbeMessage();
				probe.Body.ServiceTypes = new ServiceTypeCollection();
				// Types are split on spaces and all put in the test namespace; an empty string
				// leaves an empty type list.
				foreach (string type in types.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					probe.Body.ServiceTypes.Add(new ServiceType(type, TypesNs));
				probe.Body.ServiceScopes = new ServiceScopeCollection();
				if (scopes.Length > 0)
					probe.Body.ServiceScopes.Add(new ServiceScope(scopes));
				if (matchBy != null)
					probe.Body.ServiceScopes.MatchBy = new Uri(matchBy);

				using (MessageTransceiver transceiver = new MessageTransceiver())
				{
					Collector collector = new Collector();
					transceiver.Initialize();
					transceiver.AddMessageProcessor(collector);
					transceiver.SendMulticast(probe);

					// Replies are told apart by a RelatesTo equal to the probe's id and by the
					// match's address. Rows expected not to match wait only 700 ms before counting
					// nothing.
					List<ProbeMatchMessage> answers = collector.WaitFor<ProbeMatchMessage>(delegate(ProbeMatchMessage m) { return m.Header.RelatesTo.Equals(probe.Header.Id) && At(m.Body.Matches[0], directory); }, 1, matches ? 3000 : 700);
					// Exactly one answer counts as a match; none counts as no match.
					Assert.Equal(matches, answers.Count == 1);
				}
			}
			finally
			{
				WebServer.RemoveWebService(directory);
			}
		}

		[Fact]
		public void TransceiverDropsRepeatsAndOutlivesBadDatagramsAndFailingProcessors()
		{
			using (MessageTransceiver receiver = new MessageTransceiver())
			using (MessageTransceiver sender = new MessageTransceiver())
			using (UdpClient raw = new UdpClient())
			{
				// Failing is added before the collector, so the collector still receiving shows
				// that one processor's exception does not stop the others.
				Collector collector = new Collector();
				receiver.Initialize();
				sender.Initialize();
				receiver.AddMessageProcessor(new Failing());
				receiver.AddMessageProcessor(collector);
				ProbeMessage repeated = new ProbeMessage();
				ProbeMessage last = new ProbeMessage();

				byte[] garbage = Encoding.UTF8.GetBytes("<not a soap message");
				// The garbage datagram comes first, so the last probe arriving shows that the
				// receive loop outlived it.
				raw.Send(garbage, garbage.Length, NORRIZO.WSDiscovery.Constants.MulticastAddress);
				sender.SendMulticast(repeated);
				sender.SendMulticast(repeated);
				sender.SendMulticast(last);

				// Waiting for the last probe first gives the earlier sends time to arrive; then
				// asking for two copies of the repeated probe with no timeout must find exactly
				// one.
				Assert.NotEmpty(collector.WaitFor<ProbeMessage>(delegate(ProbeMessage m) { return m.Header.Id.Equals(last.Header.Id); }, 1, 3000));
				Assert.Single(collector.WaitFor<ProbeMessage>(delegate(ProbeMessage m) { return m.Header.Id.Equals(repeated.Header.Id); }, 2, 0));
			}
		}

		[Fact]
		public void SendAfterTheTransceiverIsDisposedFailsWithoutThrowing()
		{
			MessageTransceiver transceiver = new MessageTransceiver();
			transceiver.Initialize();
			transceiver.Dispose();

			// After Dispose, SendTo must report failure by returning false rather than by
			// throwing.
			Assert.False(transceiver.SendTo(NORRIZO.WSDiscovery.Constants.MulticastAddress, new ProbeMessage()));
		}

		[Fact]
		public void RepeatsAreRememberedForTheStoresMaxAge()
		{
			MessageId old = new MessageId(new Uri("uuid:" + Guid.NewGuid()));
			MessageId expired = new MessageId(new Uri("uuid:" + Guid.NewGuid()));
			MessageIdStore minute = new MessageIdStore(TimeSpan.FromMinutes(1));
			MessageIdStore second = new MessageIdStore(TimeSpan.FromSeconds(1));

			// Each store remembers ids for its maximum age, counted from the time given to Add: 10
			// seconds old is within one minute, while 3 seconds old is past one second.
			minute.Add(old, DateTime.Now.AddSeconds(-10));
			minute.Add(new MessageId(new Uri("uuid:" + Guid.NewGuid())), DateTime.Now);
			second.Add(expired, DateTime.Now.AddSeconds(-3));
			second.Add(new MessageId(new Uri("uuid:" + Guid.NewGuid())), DateTime.Now);

			Assert.True(minute.Contains(old));
			Assert.False(second.Contains(expired));
		}

		[Fact]
		public void LocalIPAddressesAreReadInA64BitProcess()
		{
			// The lookup must complete and return a non-null result in whatever bitness the test
			// process runs.
			Assert.NotNull(NORRIZO.WSDiscovery.Utilities.IPHelper.GetLocalIPAddresses());
		}

		/// <summary>
		/// Failing throws on every message, to show that the transceiver keeps delivering to the
		/// processors after it.
		/// </summary>
		private class Failing : MessageProcessor
		{
			public override void ProcessMessage(IPEndPoint remoteEndPoint, WSDiscoveryMessage message)
			{
				throw new InvalidOperationException("a processor that fails");
			}
		}
	}
}
