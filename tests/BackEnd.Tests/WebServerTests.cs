using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Xml;
using NORRIZO.Firewall;
using NORRIZO.WebServer;
using Xunit;

namespace BackEnd.Tests
{
	using Server = NORRIZO.WebServer.Server;

	/// <summary>
	/// This namespace also prefixes every SOAPAction and the WSDL's target namespace.
	/// </summary>
	[WebService(Namespace = "http://tests.norrizo/")]
	public class Calculator
	{
		/// <summary>
		/// Counts Dispose calls; the remove test expects exactly one.
		/// </summary>
		public int Disposed;

		[WebMethod]
		public int Add(int a, int b)
		{
			return a + b;
		}

		[WebMethod]
		public int[] Scale(int[] numbers, ref int factor, out string note)
		{
			int[] scaled = new int[numbers.Length];
			for (int i = 0; i < numbers.Length; i++)
				scaled[i] = numbers[i] * factor;
			factor++;
			note = "scaled " + numbers.Length;
			return scaled;
		}

		[WebMethod]
		public decimal Half(decimal value)
		{
			return value / 2;
		}

		[WebMethod]
		public Tally Total(int value)
		{
			Tally tally = new Tally();
			tally.Value = value;
			return tally;
		}

		public void Dispose()
		{
			Disposed++;
		}
	}

	public class Tally
	{
		public int Value;

		/// <summary>
		/// Neither the indexer nor the write-only Note may appear when a Tally result is written.
		/// </summary>
		public int this[int index]
		{
			get { return Value + index; }
		}

		public string Note
		{
			set { }
		}
	}

	public enum Shade { Light, Dark }

	[WebService(Namespace = "http://tests.norrizo/")]
	public class Painter
	{
		[WebMethod]
		public void Darken(ref Shade shade)
		{
			shade = Shade.Dark;
		}
	}

	public class WebServerTests
	{
		const string Ns = "http://tests.norrizo/";

		/// <summary>
		/// Servers made in a test stay referenced here so their finalizers never dispose the shared
		/// SoapModule's WebServiceManager.
		/// </summary>
		private static List<Server> keptAlive = new List<Server>();

		[Fact]
		public void SoapCallAnswersMethodResult()
		{
			string directory = Http.Host(new Calculator());

			// The whitespace between parameter elements must be ignored.
			Response response = Http.Post(directory, Ns + "Add", Http.Envelope(Http.Soap11, Ns, "Add", "\r\n   <a>40</a>\r\n   <b>2</b>\r\n  "));

			Assert.Equal(200, response.Status);
			Assert.Equal("42", response.Text("AddResult"));
		}

		[Fact]
		public void Soap12RefAndOutParametersFollowTheResult()
		{
			string directory = Http.Host(new Calculator());

			Response response = Http.Post(directory, Ns + "Scale", Http.Envelope(Http.Soap12, Ns, "Scale", "<numbers><int>1</int><int>2</int></numbers><factor>3</factor>"));

			Assert.Equal(200, response.Status);
			XmlDocument document = new XmlDocument();
			document.LoadXml(response.Body);
			Assert.Equal(Http.Soap12, document.DocumentElement.NamespaceURI);
			XmlNode scaleResponse = document.GetElementsByTagName("ScaleResponse")[0];
			// [1, 2] times 3 is [3, 6], whose InnerText is "36". factor comes back as 4, and note
			// is "scaled 2".
			Assert.Equal(new string[] { "ScaleResult", "factor", "note" }, ChildNames(scaleResponse));
			Assert.Equal("36", scaleResponse.ChildNodes[0].InnerText);
			Assert.Equal("4", scaleResponse.ChildNodes[1].InnerText);
			Assert.Equal("scaled 2", scaleResponse.ChildNodes[2].InnerText);
		}

		/// <summary>
		/// Header entries, one or several, with or without whitespace, are skipped and the body
		/// still runs.
		/// </summary>
		[Theory]
		[InlineData("<h:Auth xmlns:h=\"urn:h\">k</h:Auth><h:Trace xmlns:h=\"urn:h\">1</h:Trace>")]
		[InlineData("\r\n  <h:Auth xmlns:h=\"urn:h\">k</h:Auth>\r\n ")]
		public void SoapHeaderIsSkippedWhole(string headerEntries)
		{
			string directory = Http.Host(new Calculator());
			string envelope = Http.Envelope(Http.Soap11, Ns, "Add", "<a>2</a><b>3</b>").Replace("<soap:Body>", "<soap:Header>" + headerEntries + "</soap:Header>\r\n <soap:Body>");

			Response response = Http.Post(directory, Ns + "Add", envelope);

			Assert.Equal(200, response.Status);
			Assert.Equal("5", response.Text("AddResult"));
		}

		[Fact]
		public void ClassResultIsWrittenWithoutItsIndexerOrWriteOnlyProperties()
		{
			string directory = Http.Host(new Calculator());

			Response response = Http.Post(directory, Ns + "Total", Http.Envelope(Http.Soap11, Ns, "Total", "<value>3</value>"));

			Assert.Equal(200, response.Status);
			Assert.Equal("3", response.Text("Value"));
		}

		[Fact]
		public void DecimalResultIsWrittenAsItsValue()
		{
			string directory = Http.Host(new Calculator());

			Response response = Http.Post(directory, Ns + "Half", Http.Envelope(Http.Soap11, Ns, "Half", "<value>3</value>"));

			// 3 / 2 as a decimal is 1.5, not the integer 1.
			Assert.Equal("1.5", response.Text("HalfResult"));
		}

		[Fact]
		public void RequestWithADocumentTypeDeclarationGivesFault500()
		{
			string directory = Http.Host(new Calculator());
			// An inline DTD must be refused with a fault, not expanded into the value 2.
			string envelope = Http.Envelope(Http.Soap11, Ns, "Add", "<a>&two;</a><b>3</b>").Replace("?>", "?><!DOCTYPE soap:Envelope [<!ENTITY two \"2\">]>");

			Response response = Http.Post(directory, Ns + "Add", envelope);

			Assert.Equal(500, response.Status);
			Assert.NotNull(response.Text("Fault"));
		}

		[Theory]
		[InlineData("Subtract", "<a>1</a><b>2</b>")]
		[InlineData("Add", "<a>forty</a><b>2</b>")]
		[InlineData("Add", "<a>1</a><c>2</c>")]
		public void UnknownMethodOrBadParameterGivesFault500(string method, string parameters)
		{
			string directory = Http.Host(new Calculator());

			Response response = Http.Post(directory, Ns + method, Http.Envelope(Http.Soap11, Ns, method, parameters));

			Assert.Equal(500, response.Status);
			Assert.NotNull(response.Text("Fault"));
		}

		[Fact]
		public void GetAnswersWsdlAndUnknownDirectory404()
		{
			string directory = Http.Host(new Calculator());

			Response wsdl = Http.Send(Http.Request("GET", "/" + directory + "/service.asmx", null, null, false));
			Response unknown = Http.Send(Http.Request("GET", "/nowhere/service.asmx", null, null, false));

			Assert.Equal(200, wsdl.Status);
			// The WSDL has a soapAction per method and a response element for Scale.
			Assert.Contains("soapAction=\"" + Ns + "Add\"", wsdl.Body);
			Assert.Contains("<s:element name=\"ScaleResponse\">", wsdl.Body);
			Assert.Equal(404, unknown.Status);
		}

		[Fact]
		public void ServiceLocationWithoutTrailingSlashAnswersItsWsdl()
		{
			string directory = Http.Host(new Calculator());
			// The location is named after the class, and the closing quote makes sure the path
			// ends there.
			string location = "/" + directory + "/Calculator.asmx\"";

			Response relative = Http.Send(Http.Request("GET", "/" + directory, null, null, false));
			// An absolute URI in the request line must reach the same directory.
			Response absolute = Http.Send(Http.Request("GET", "http://127.0.0.1:" + WebServer.Port + "/" + directory, null, null, false));

			Assert.Equal(200, relative.Status);
			Assert.Contains(location, relative.Body);
			Assert.Contains(location, absolute.Body);
		}

		[Fact]
		public void WsdlDescribesRefParameterOfTheServicesOwnType()
		{
			string directory = Http.Host(new Painter());

			Response wsdl = Http.Send(Http.Request("GET", "/" + directory + "/service.asmx", null, null, false));

			Assert.Equal(200, wsdl.Status);
			Assert.Contains("name=\"shade\" type=\"tns:Shade\"", wsdl.Body);
		}

		[Fact]
		public void ByteIsDescribedAsUnsignedByteAndSbyteAsByte()
		{
			// XML Schema's byte is signed, so byte maps to unsignedByte and sbyte to byte.
			Assert.Equal("unsignedByte", WsdlGenerator.ClrTypeToWsdlType(typeof(byte), false));
			Assert.Equal("byte", WsdlGenerator.ClrTypeToWsdlType(typeof(sbyte), false));
		}

		[Fact]
		public void HostsTypeFromAssemblyFileInItsOwnAppDomain()
		{
			string assemblyPath = Http.Beside("HostedService.dll");

			// Started from another directory than the program's, as users do.
			string currentDirectory = Environment.CurrentDirectory;
			// From the temp directory, AddWebService must load the assembly by its full path
			// alone. The old directory is restored in finally so later tests are unaffected.
			Environment.CurrentDirectory = Path.GetTempPath();
			try
			{
				Assert.True(WebServer.AddWebService("Greeter", assemblyPath, "HostedService.Greeter"));
			}
			finally
			{
				Environment.CurrentDirectory = currentDirectory;
			}
			try
			{
				Response response = Http.Post("Greeter", "http://tempuri.org/Greet", Http.Envelope(Http.Soap11, "http://tempuri.org/", "Greet", "<name>Ann</name>"));

				Assert.Equal("Hello Ann from Greeter", response.Text("GreetResult"));
			}
			finally
			{
				// Removed in finally because "Greeter" is a fixed name, not one from Http.Host,
				// and a later test could trip over it.
				Assert.True(WebServer.RemoveWebService("Greeter"));
			}
			// After removal the directory answers 404, and adding the same name again must
			// succeed.
			Assert.Equal(404, Http.Send(Http.Request("GET", "/Greeter/service.asmx", null, null, false)).Status);

			// Added again under the same directory.
			Assert.True(WebServer.AddWebService("Greeter", assemblyPath, "HostedService.Greeter"));
			try
			{
				Assert.Equal(200, Http.Send(Http.Request("GET", "/Greeter/service.asmx", null, null, false)).Status);
			}
			finally
			{
				Assert.True(WebServer.RemoveWebService("Greeter"));
			}
		}

		[Fact]
		public void RemoveDisposesTheInstanceAndLaterRequestsGet404()
		{
			Calculator calculator = new Calculator();
			string directory = Http.Host(calculator);

			Assert.True(WebServer.RemoveWebService(directory));

			Assert.Equal(1, calculator.Disposed);
			Assert.Equal(404, Http.Send(Http.Request("GET", "/" + directory + "/service.asmx", null, null, false)).Status);
			// Removing a directory twice returns false the second time.
			Assert.False(WebServer.RemoveWebService(directory));
		}

		[Fact]
		public void ServiceClassEqualsOnlyAClassOfTheSameDirectory()
		{
			WebServiceClass first = new WebServiceClass();
			WebServiceClass second = new WebServiceClass();
			first.VirtualDirectory = "Calc";
			second.VirtualDirectory = "Calc";

			// Equality depends only on VirtualDirectory; null or a string never equal a
			// WebServiceClass.
			Assert.True(first.Equals(second));
			Assert.False(first.Equals(null));
			Assert.False(first.Equals("Calc"));
		}

		[Fact]
		public void ServerInfoTellsPortAndLocations()
		{
			string directory = Http.Host(new Calculator());
			// Locations use the host name, not 127.0.0.1.
			Uri location = new Uri("http://" + Dns.GetHostName() + ":" + WebServer.Port + "/" + directory);

			Assert.NotEqual(0, WebServer.ServerInfo.Port);
			Assert.Equal(WebServer.Port, WebServer.ServerInfo.Port);
			Assert.Equal(location, WebServer.ServerInfo.GetWebServiceLocation(directory));
			Assert.Contains(location, WebServer.ServerInfo.GetWebServices());
		}

		[Fact]
		public void ServerLifeCycleEventsAndPortInUse()
		{
			// Servers of their own: each gives the SoapModule a new, empty WebServiceManager, and their
			// finalizers would dispose it, so they are kept alive.
			int port = WebServer.Port;
			Server server = new Server();
			Server second = new Server();
			keptAlive.Add(server);
			keptAlive.Add(second);
			List<string> states = new List<string>();
			HostInfoEventArgs hostInfo = null;
			string lastError = null;
			ManualResetEvent errorRaised = new ManualResetEvent(false);
			server.StateChange += delegate(object sender, StateChangedEventArgs e) { lock (states) states.Add(e.State); };
			server.HostInfo += delegate(object sender, HostInfoEventArgs e) { hostInfo = e; };
			second.LastError += delegate(object sender, LastErrorEventArgs e) { lastError = e.Error; errorRaised.Set(); };
			try
			{
				// With port 0 the first server takes a free port. The second is expected to fail
				// on that same port with a SocketException. The shared port is restored in finally
				// for the other tests.
				WebServer.Port = 0;
				server.Start();
				Assert.True(server.IsStarted);

				Assert.Throws<ApplicationException>(delegate { second.Start(); });
				Assert.False(second.IsStarted);
				Assert.True(errorRaised.WaitOne(2000)); // raised on the server thread after Start has returned
				Assert.Contains("SocketException", lastError);

				server.Stop();
				Assert.False(server.IsStarted);
			}
			finally
			{
				WebServer.Port = port;
			}
			Assert.Equal(Dns.GetHostName(), hostInfo.HostName);
			Assert.NotNull(hostInfo.Addresses);
			// Only the first state and the last two are checked; the ones in between may vary.
			Assert.Equal("Starting", states[0]);
			Assert.Equal(new string[] { "Stopping", "Stopped" }, states.GetRange(states.Count - 2, 2).ToArray());
		}

		[Fact]
		public void ChunkedBodyThenWholeBodyOnOneKeepAliveConnection()
		{
			string directory = Http.Host(new Calculator());
			string path = "/" + directory + "/service.asmx";
			string body = Http.Envelope(Http.Soap11, Ns, "Add", "<a>5</a><b>6</b>");
			List<string> pieces = new List<string>();
			pieces.Add(Http.Request("POST", path, Ns + "Add", body, true));
			// Chunks of 100 characters with their size in hex. The body is ASCII, so characters
			// equal bytes.
			for (int start = 0; start < body.Length; start += 100)
			{
				string chunk = body.Substring(start, Math.Min(100, body.Length - start));
				pieces.Add(chunk.Length.ToString("x") + "\r\n" + chunk + "\r\n");
			}
			// The zero-size chunk ends the body.
			pieces.Add("0\r\n\r\n");

			using (TcpClient client = Http.Connect(WebServer.Port))
			{
				Response chunked = Http.Exchange(client.GetStream(), pieces.ToArray());
				// A second, plain request on the same connection shows that the chunked state was
				// reset.
				Response whole = Http.Exchange(client.GetStream(), Http.Request("POST", path, Ns + "Add", Http.Envelope(Http.Soap11, Ns, "Add", "<a>7</a><b>8</b>"), false));

				Assert.Equal("11", chunked.Text("AddResult"));
				Assert.Equal("15", whole.Text("AddResult"));
			}
		}

		[Fact]
		public void HeaderSplitAcrossPacketsWithTheBodyBehindIt()
		{
			string directory = Http.Host(new Calculator());
			string request = Http.Request("POST", "/" + directory + "/service.asmx", Ns + "Add", Http.Envelope(Http.Soap11, Ns, "Add", "<a>5</a><b>6</b>"), false);
			int cut = request.IndexOf("SOAPAction");

			using (TcpClient client = Http.Connect(WebServer.Port))
			{
				// Three packets: 20 characters inside the request line, then up to SOAPAction,
				// then the rest of the head with the body behind it.
				Response response = Http.Exchange(client.GetStream(), request.Substring(0, 20), request.Substring(20, cut - 20), request.Substring(cut));

				Assert.Equal("11", response.Text("AddResult"));
			}
		}

		[Fact]
		public void BodyLongerThanItsContentLengthClosesTheConnection()
		{
			string directory = Http.Host(new Calculator());
			string body = Http.Envelope(Http.Soap11, Ns, "Add", "<a>5</a><b>6</b>");
			using (TcpClient client = Http.Connect(WebServer.Port))
			{
				NetworkStream stream = client.GetStream();
				// Seven bytes past the Content-Length come in the first packet, and seven more in
				// a second.
				Http.Write(stream, Http.Request("POST", "/" + directory + "/service.asmx", Ns + "Add", body, false) + "<more/>", "<more/>");

				Assert.Equal(-1, stream.ReadByte()); // closed, not left open until the read times out
			}
			// The server must still answer on a new connection.
			Assert.Equal("11", Http.Post(directory, Ns + "Add", body).Text("AddResult"));
		}

		[Fact]
		public void EachRequestIsAppendedToTheAccessLog()
		{
			string directory = Http.Host(new Calculator());

			Http.Post(directory, Ns + "Add", Http.Envelope(Http.Soap11, Ns, "Add", "<a>1</a><b>1</b>"));

			// The line is written after the answer is sent.
			string logFile = Path.Combine(WebServerConfiguration.ApplicationDirectory, WebServerConfiguration.LogFileName);
			string expected = " /" + directory + "/service.asmx HTTP/1.1 200";
			string[] lines = new string[0];
			// Polls up to 50 times at 100 ms, about 5 s, until the line appears.
			for (int i = 0; i < 50 && !Array.Exists(lines, delegate(string line) { return line.EndsWith(expected); }); i++)
			{
				Thread.Sleep(100);
				lines = File.ReadAllLines(logFile);
			}
			// The file starts with LogRecord.Header, and the newest line ends with path, version
			// and status.
			Assert.Equal(LogRecord.Header, lines[0]);
			Assert.EndsWith(expected, lines[lines.Length - 1]);
		}

		[Fact]
		public void FirewallExceptionFailsQuietlyWithoutWindowsFirewall()
		{
			// Where Windows Firewall is not available, Succeeded is expected to be false, and
			// Dispose must not throw.
			FirewallHandler firewallHandler = new FirewallHandler(WebServer.Port, FirewallHandler.PortTypes.Tcp, FirewallHandler.Scopes.All);

			Assert.False(firewallHandler.Succeeded);
			firewallHandler.Dispose();
		}

		private static string[] ChildNames(XmlNode node)
		{
			List<string> names = new List<string>();
			foreach (XmlNode child in node.ChildNodes)
				names.Add(child.LocalName);
			return names.ToArray();
		}
	}
}
