/*
 * Runs the compiled example programs Server.exe and Client.exe under mono from beside the test
 * assembly, talking to them through redirected standard input and output. StartServer reads the
 * server's first two lines, so it knows the server is up on port 4445 before any request is sent.
 * EndWithEnter writes a blank line and waits for the server to exit. Each test kills a server that
 * has not exited, so a failed assertion leaves no process holding the port.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using NORRIZO.WSDiscovery;
using NORRIZO.WSDiscovery.Client;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The example programs, started with mono as their users start them.
	/// </summary>
	public class ExampleTests
	{
		/// <summary>
		/// The examples serve MyService on port 4445 under the machine's host name; the server
		/// prints this address, and probe matches carry it.
		/// </summary>
		static readonly string Address = "http://" + Dns.GetHostName() + ":4445/MyService/service.asmx";

		private static Process Start(string program)
		{
			// The path is quoted so a directory with spaces stays one argument; input and output
			// are redirected so the test can read the printed lines and send ENTER.
			ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Http.Beside(program) + "\"");
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardInput = true;
			startInfo.RedirectStandardOutput = true;
			return Process.Start(startInfo);
		}

		/// <summary>
		/// Starts the HelloWorld server program and waits until it says it runs.
		/// </summary>
		private static Process StartServer()
		{
			Process server = Start("Server.exe");
			// ReadLine blocks until the server prints, so no request goes out before it is
			// running.
			Assert.Contains(Address, server.StandardOutput.ReadLine());
			Assert.Equal("Press ENTER to close application.", server.StandardOutput.ReadLine());
			return server;
		}

		private static void EndWithEnter(Process server)
		{
			server.StandardInput.WriteLine();
			Assert.True(server.WaitForExit(10000));
		}

		[Fact]
		public void ServerProgramAnswersSoapCallsIsFoundByAProbeAndEndsOnEnter()
		{
			Process server = StartServer();
			try
			{
				// These are plain SOAP 1.1 calls to the example's two methods on its fixed port,
				// not on the test web server.
				Response hello = Http.Send(4445, Http.Request("POST", "/MyService/service.asmx", "http://tempuri.org/HelloWorld", Http.Envelope(Http.Soap11, "http://tempuri.org/", "HelloWorld", "<parameter>Ann</parameter>"), false));
				Response addOne = Http.Send(4445, Http.Request("POST", "/MyService/service.asmx", "http://tempuri.org/AddOne", Http.Envelope(Http.Soap11, "http://tempuri.org/", "AddOne", "<parameter>41</parameter>"), false));
				Assert.Equal("Ann called HelloWorld on " + Dns.GetHostName(), hello.Text("HelloWorldResult"));
				Assert.Equal("42", addOne.Text("AddOneResult"));

				using (ProbeClient probeClient = new ProbeClient())
				{
					AutoResetEvent found = new AutoResetEvent(false);
					// The match is recognized by its first Xaddr being the server's address.
					probeClient.ProbeMatchReceivedEvent += delegate(object sender, ProbeMatchEventArgs e) { if (new Uri(Address).Equals(e.ProbeMatch.FirstXaddr)) found.Set(); };
					probeClient.AddServiceType(new ServiceType("HelloWorldService"));
					probeClient.AddServiceScope(new ServiceScope("urn:AmigoDemo"));
					probeClient.SendProbe();
					Assert.True(found.WaitOne(3000));
				}

				EndWithEnter(server);
			}
			finally
			{
				if (!server.HasExited)
					server.Kill();
			}
		}

		[Fact]
		public void ClientExamplePrintsTheServersAddress()
		{
			Process server = StartServer();
			try
			{
				Process client = Start("Client.exe");
				// ReadToEnd returns once the client closes its output. The output must name a
				// urn:uuid endpoint both when found and when resolved, with the address's dots
				// escaped for the regex.
				string output = client.StandardOutput.ReadToEnd();
				Assert.True(client.WaitForExit(20000));

				Assert.Matches("Found urn:uuid:[0-9a-f-]{36} at " + Address.Replace(".", "\\."), output);
				Assert.Matches("Resolved urn:uuid:[0-9a-f-]{36} to " + Address.Replace(".", "\\."), output);
				EndWithEnter(server);
			}
			finally
			{
				if (!server.HasExited)
					server.Kill();
			}
		}
	}
}
