using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using NORRIZO.WebServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
	/// <summary>
	/// Talks HTTP to the web server on 127.0.0.1 over plain sockets, so a test decides how a request is cut into packets.
	/// </summary>
	public static class Http
	{
		public const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
		public const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";

		/// <summary>
		/// Counter for unique directory names; only changed through Interlocked.
		/// </summary>
		private static int directories;

		/// <summary>
		/// One web server for the whole test run. Port 0 lets the system pick a free port, and the
		/// tests then read WebServer.Port to reach it.
		/// </summary>
		static Http()
		{
			WebServer.Port = 0;
			WebServer.Start();
		}

		/// <summary>
		/// Hosts the service in the test process's web server under a new directory, and returns the directory.
		/// </summary>
		public static string Host(object service)
		{
			// Each call gets its own directory, such as "dir1" then "dir2", so services from
			// different tests never share a path.
			string directory = "dir" + Interlocked.Increment(ref directories);
			Assert.True(WebServer.AddWebService(directory, service));
			return directory;
		}

		/// <summary>
		/// The path of a file beside the test assembly.
		/// </summary>
		public static string Beside(string fileName)
		{
			// CodeBase is a file URI; LocalPath turns it into a path that Path.Combine can use.
			return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Http).Assembly.CodeBase).LocalPath), fileName);
		}

		public static string Envelope(string soapNamespace, string methodNamespace, string method, string parameters)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<soap:Envelope xmlns:soap=\"" + soapNamespace + "\">\r\n <soap:Body>\r\n  <"
				+ method + " xmlns=\"" + methodNamespace + "\">" + parameters + "</" + method + ">\r\n </soap:Body>\r\n</soap:Envelope>";
		}

		public static string Request(string method, string path, string soapAction, string body, bool chunked)
		{
			// Keep-alive lets one connection carry a second request after the first answer.
			string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: keep-alive\r\n";
			if (soapAction != null)
				head += "Content-Type: text/xml; charset=utf-8\r\nSOAPAction: \"" + soapAction + "\"\r\n";
			if (body == null)
				return head + "\r\n";
			// With chunked set, only the head is returned and the caller writes the chunks itself.
			if (chunked)
				return head + "Transfer-Encoding: chunked\r\n\r\n";
			// The length counts UTF-8 bytes, not characters, so "é" counts as 2.
			return head + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
		}

		/// <summary>
		/// Sends a request on a new connection and reads the answer.
		/// </summary>
		public static Response Send(string request)
		{
			return Send(WebServer.Port, request);
		}

		public static Response Send(int port, string request)
		{
			using (TcpClient client = Connect(port))
				return Exchange(client.GetStream(), request);
		}

		public static Response Post(string directory, string soapAction, string envelope)
		{
			return Send(Request("POST", "/" + directory + "/service.asmx", soapAction, envelope, false));
		}

		public static TcpClient Connect(int port)
		{
			TcpClient client = new TcpClient("127.0.0.1", port);
			// NoDelay stops small writes being joined into one packet. The 10 s timeout makes a
			// missing answer fail instead of hang.
			client.NoDelay = true;
			client.ReceiveTimeout = 10000;
			return client;
		}

		/// <summary>
		/// Writes each piece as a packet of its own.
		/// </summary>
		public static void Write(NetworkStream stream, params string[] pieces)
		{
			foreach (string piece in pieces)
			{
				byte[] data = Encoding.UTF8.GetBytes(piece);
				stream.Write(data, 0, data.Length);
				stream.Flush();
				// The pause gives the server time to read each piece as a separate packet.
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Writes each piece as a packet of its own, then reads one answer.
		/// </summary>
		public static Response Exchange(NetworkStream stream, params string[] pieces)
		{
			Write(stream, pieces);

			string head = string.Empty;
			// The head is read one byte at a time so no body bytes are consumed. Each byte is cast
			// straight to a char, so the head must be ASCII.
			while (!head.EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0)
					throw new IOException("Connection closed after: " + head);
				head += (char) b;
			}

			Response response = new Response();
			// The status is the second space-separated field, e.g. 200 in "HTTP/1.1 200 OK".
			response.Status = int.Parse(head.Split(' ')[1]);
			// Without a Content-Length header the length stays 0 and the body is read as empty.
			int length = 0;
			foreach (string line in head.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
				if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
					length = int.Parse(line.Substring(15).Trim());

			byte[] body = new byte[length];
			// A Read may return fewer bytes than asked, so the loop runs until the whole length
			// has arrived.
			for (int read = 0; read < length; )
			{
				int n = stream.Read(body, read, length - read);
				if (n <= 0)
					throw new IOException("Connection closed in the body");
				read += n;
			}
			response.Body = Encoding.UTF8.GetString(body);
			return response;
		}
	}

	public class Response
	{
		public int Status;
		public string Body;

		/// <summary>
		/// The text of the first element of that local name in the body.
		/// </summary>
		public string Text(string localName)
		{
			// The element is matched by local name only, ignoring prefix and namespace. The first
			// match in document order wins, and null is returned when none matches.
			XmlDocument document = new XmlDocument();
			document.LoadXml(Body);
			foreach (XmlElement element in document.GetElementsByTagName("*"))
				if (element.LocalName == localName)
					return element.InnerText;
			return null;
		}
	}
}
