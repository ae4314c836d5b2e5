using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NORRIZO.WebServer
{
	/// <summary>
	/// A single entry of the access log.
	/// </summary>
	public class LogRecord
	{
		/// <summary>
		/// When the request was received.
		/// </summary>
		private DateTime requestReceived;

		/// <summary>
		/// The URI that was requested.
		/// </summary>
		private string requestUri;

		/// <summary>
		/// The status code of the request.
		/// </summary>
		private int statusCode;

		/// <summary>
		/// The client's IP address and TCP port.
		/// </summary>
		private IPAddress clientIPAddress;
		/// <summary>
		/// Address and port stay set across requests; ClearVolatileData leaves them.
		/// </summary>
		private int clientTcpPort;

		/// <summary>
		/// The Http version of the request.
		/// </summary>
		private HttpHeader.HttpVersionType httpVersion;

		/// <summary>
		/// Bytes send/received on this request.
		/// </summary>
		private long bytesSend;
		private long bytesReceived;

		/// <summary>
		/// Creates a new log entry.
		/// </summary>
		public LogRecord()
		{
			// MinValue until RequestReceived is set.
			requestReceived = DateTime.MinValue;
			requestUri = String.Empty;
			// -1 marks a status that has not been set.
			statusCode = -1;
			httpVersion = HttpHeader.HttpVersionType.Http10;
		}

		/// <summary>
		/// Used for reusing LogRecords. Clears all information which is only valid
		/// on a per-request basis. If a new property is added that is not valid for
		/// an entire session (ie. all properties anther than clientIPAddress and
		/// clientTcpPort) they should reset by this method.
		/// </summary>
		public void ClearVolatileData()
		{
			requestReceived = DateTime.MinValue;
			requestUri = String.Empty;
			statusCode = -1;
			httpVersion = HttpHeader.HttpVersionType.Http10;
			// Everything except clientIPAddress and clientTcpPort is reset here, so a reused
			// record keeps only the client.
			bytesSend = bytesReceived = 0;
		}

		/// <summary>
		/// Returns a string representation of the log entry, which can be described by
		/// the Header string property.
		/// </summary>
		public override string ToString() 
		{
			// Columns follow the order of Header. clientIPAddress must be set, or ToString throws.
			// The IP is padded to 15 characters, the width of the longest dotted IPv4 address. The
			// port is padded to 6 with no separator after it, e.g. port 8080 gives "8080  " right
			// before the received bytes.
			return 
				requestReceived.ToString("d",CultureInfo.InvariantCulture) + " " + 
				requestReceived.ToString("T",CultureInfo.InvariantCulture) + " " + 
				clientIPAddress.ToString().PadRight(15) + ":" + 
				clientTcpPort.ToString(CultureInfo.InvariantCulture).PadRight(6) + 
				bytesReceived.ToString(CultureInfo.InvariantCulture).PadRight(5) + " " + 
				bytesSend.ToString(CultureInfo.InvariantCulture).PadRight(5) + " " +
				requestUri + " " +
				(httpVersion == HttpHeader.HttpVersionType.Http10 ? "HTTP/1.0 " : "HTTP/1.1 ") + 
				statusCode.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns the header for this class, which consists of the most
		/// common information to get from this log format.
		/// </summary>
		public static string Header 
		{
			get
			{
				// Space-separated names in the same order as the ToString columns.
				return "date time clients_ip_address clients_tcp_port bytes_received bytes_send request_uri http_version status_code";
			}
		}

		/// <summary>
		/// When the request was received.
		/// </summary>
		public DateTime RequestReceived 
		{
			set
			{
				requestReceived = value;
			}
		}
		
		/// <summary>
		/// The requested URI of this log entry.
		/// </summary>
		public string RequestUri 
		{
			set
			{
				requestUri = value;
			}
		}

		/// <summary>
		/// The status code of the request.
		/// </summary>
		public int StatusCode 
		{
			set
			{
				statusCode = value;
			}
		}

		/// <summary>
		/// The IP address of the client.
		/// </summary>
		public IPAddress ClientIPAddress 
		{
			set
			{
				clientIPAddress = value;
			}
		}

		/// <summary>
		/// The TCP port used by the client.
		/// </summary>
		public int ClientTcpPort 
		{
			set
			{
				clientTcpPort = value;
			}
		}

		/// <summary>
		/// The HTTP version of the request.
		/// </summary>
		public HttpHeader.HttpVersionType HttpVersion 
		{
			set
			{
				httpVersion = value;
			}
		}

		/// <summary>
		/// Bytes send on this request.
		/// </summary>
		public long BytesSend 
		{
			get
			{
				return bytesSend;
			}
			set
			{
				bytesSend = value;
			}
		}

		/// <summary>
		/// Bytes received on this request.
		/// </summary>
		public long BytesReceived 
		{
			get
			{
				return bytesReceived;
			}
			set
			{
				bytesReceived = value;
			}
		}

	}
}
