/*
 * Probes for services of type HelloWorldService in the scope urn:AmigoDemo, waits a fixed time,
 * and prints each match's address and transport addresses. If there is at least one match, it
 * sends a Resolve for the first match's endpoint reference, waits again, and prints the first
 * answer. Both clients are disposed on every path.
 */
using NORRIZO.WSDiscovery;
using NORRIZO.WSDiscovery.Client;
using System;
using System.Threading;

namespace Client
{
	/// <summary>
	/// Finds the HelloWorld service by WS-Discovery: probes for its type and scope,
	/// prints every match, then resolves the first one.
	/// </summary>
	class Program
	{
		const int WaitForAnswersInMSec = 3000;

		static void Main(string[] args)
		{
			ProbeClient probeClient = new ProbeClient();
			probeClient.AddServiceType(new ServiceType("HelloWorldService"));
			probeClient.AddServiceScope(new ServiceScope("urn:AmigoDemo"));

			Console.WriteLine("Probing for HelloWorldService in urn:AmigoDemo...");
			probeClient.SendProbe();
			// Pauses for 3000 ms before ProbeMatches is read, so that answers have time to arrive.
			Thread.Sleep(WaitForAnswersInMSec);

			if (probeClient.ProbeMatches.Count == 0)
			{
				Console.WriteLine("No HelloWorldService found in urn:AmigoDemo.");
				probeClient.Dispose();
				return;
			}

			foreach (ServiceInfo probeMatch in probeClient.ProbeMatches)
				Console.WriteLine("Found " + probeMatch.EndpointReference.Address.Value + " at" + XaddrsOf(probeMatch));

			ResolveClient resolveClient = new ResolveClient();
			resolveClient.EndpointReference = probeClient.ProbeMatches[0].EndpointReference;
			resolveClient.SendResolve();
			Thread.Sleep(WaitForAnswersInMSec);

			if (resolveClient.ResolveMatches.Count == 0)
				Console.WriteLine("No answer to the resolve.");
			else
				Console.WriteLine("Resolved " + resolveClient.ResolveMatches[0].EndpointReference.Address.Value + " to" + XaddrsOf(resolveClient.ResolveMatches[0]));

			resolveClient.Dispose();
			probeClient.Dispose();
		}

		/// <summary>
		/// Puts a space before each transport address, so "at" + " a b" reads "at a b". A null list
		/// gives an empty string, and the line then ends in "at".
		/// </summary>
		static string XaddrsOf(ServiceInfo serviceInfo)
		{
			string text = String.Empty;
			if (serviceInfo.Xaddrs != null)
				foreach (Uri xaddr in serviceInfo.Xaddrs)
					text += " " + xaddr;
			return text;
		}
	}
}
