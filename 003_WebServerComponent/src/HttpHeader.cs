namespace NORRIZO.WebServer
{
	using System;
	using System.Text;
	using System.Net;
	using System.Net.Sockets;
	using System.Globalization;

	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Lifetime;
	using System.Runtime.Remoting.Messaging;
	
	/// <summary>
	///		Summary description for HttpHeader.
	/// </summary>
	public class HttpHeader : MarshalByRefObject
	{
		/// <summary>
		/// Version of HTTP protocol
		/// </summary>
		public enum HttpVersionType : int 
		{
			Http10 = 0,
			Http11 = 1,
		};
		
		/// <summary>
		/// Version of SOAP protocol
		/// </summary>
		public enum SoapVersionType : int 
		{
			/// <summary>
			/// SOAP protocol
			/// </summary>
			SoapUnknown = 0,
			/// <summary>
			/// SOAP 1.1
			/// </summary>
			Soap11 = 1,
			/// <summary>
			/// SOAP 1.2
			/// </summary>
			Soap12 = 2,
		};
		
		/// <summary>
		/// Connection Types
		/// </summary>
		public enum ConnectionType : int
		{
			None = 0,
			Close = 1,
			KeepAlive = 2
		};
		
		public enum TransferEncodingType : int 
		{
			None = 0,
			Chunked = 1
		}
		
		/// <summary>
		/// Carriage return
		/// </summary>
		private const int CR = 13;
		/// <summary>
		/// Line feed
		/// </summary>
		private const int LF = 10;
		/// <summary>
		/// End of line
		/// </summary>
		private const string CRLF = "\r\n";
		/// <summary>
		/// If HTTP header has not been fully parsed in a given read operation,
		/// bytes not processed are kept here to be prepended in the next portion of data read
		/// by the parse method
		/// </summary>
		private byte[] leftover;
		
		/// <summary>
		/// Defines if the HTTP header has been parsed to an end, or the parsing is still going on
		/// </summary>
		private bool needsParsing;
		
		/// <summary>
		/// Indicates if request has a body after the HTTP header
		/// </summary>
		private bool hasBody;

		// ------------------------------------------------------------------
		// members specific for HTTP requests are now included in this class
		// ------------------------------------------------------------------

		/// <summary>
		/// Connection this HTTP header object belongs to
		/// </summary>
		HttpConnection httpConnection;

		/// <summary>
		/// Local HTTP version as enumerated type
		/// </summary>
		HttpVersionType httpVersion;

		/// <summary>
		/// Destination HTTP
		/// </summary>
		string destination;

		/// <summary>
		/// Content length of HTTP request, body size in bytes, not including header end
		/// </summary>
		long contentLength;

		/// <summary>
		/// HTTP status code
		/// </summary>
		int statusCode;

		/// <summary>
		/// Amount of bytes of the last portion of data parsed that belong to the HTTP header
		/// </summary>
		int bytesParsed;

		string contentType;

		string soapAction;

		TransferEncodingType transferEncoding;
		ConnectionType connection;

		/// <summary>
		/// Client uses expect header to make sure server supports what the client wants to send
		/// </summary>
		string expect;

		/// <summary>
		/// Used by client to indicate when data was last modified
		/// </summary>
		DateTime lastModified;
		
		/// <summary>
		/// Holds serialization namespace
		/// </summary>
		string serializationNamespace = string.Empty;

		/// <summary>
		/// Public constructor
		/// </summary>
		/// <param name="httpConnection">Http connection this object will belong to</param>
		public HttpHeader(HttpConnection httpConnection)
		{
			// Object has not been parsed yet
			needsParsing = true;

			// Initialize default values
			destination = string.Empty;
			// Stays HTTP/1.0 until a request line says otherwise.
			httpVersion = HttpVersionType.Http10;
			contentType = string.Empty;
			soapAction = string.Empty;
			transferEncoding = TransferEncodingType.None;
			// MinValue means "no date"; Compose checks for it before writing Last-Modified.
			lastModified = DateTime.MinValue;
			connection = ConnectionType.None;
			expect = string.Empty;
		
			// Store objects
			this.httpConnection = httpConnection;
		}
		
		/// <summary>
		/// Parses a portion of data and builds a HTTP header
		/// </summary>
		/// <param name="data">portion of data from network stream</param>
		public void Parse(byte[] data)
		{
			// Call again with each new read until NeedsParsing is false. A line cut off at the end
			// of the data is kept in leftover and put in front of the next data.
			byte [] buffer = null;
			
			int blockStart = 0;
			int blockEnd = 0;
			string strBlock = string.Empty;
			
			// Fold last buffer portion with new one, if any leftover exists
			// Note, line below has been optimized to leave the reference
			// to the already existing buffer alone - NO copying or concatenation
			if (leftover != null)
			{
				// Leftover and new data go into one buffer so that a line split across two reads
				// is found whole.
				buffer = new byte[leftover.Length + data.Length];
				leftover.CopyTo(buffer, 0);
				Array.Copy(data, 0, buffer, leftover.Length, data.Length);
			}
			else 
			{
				buffer = data;
			}
			
			// Leftover bytes were counted in the read before
			bytesParsed = data.Length - buffer.Length;
			
			// Main Loop, go until we find end of HTTP header
			while(blockEnd < (buffer.Length - 1) && needsParsing == true) 
			{
				// The scan stops one byte before the end so that buffer[blockEnd + 1] stays in
				// range.
				while(blockEnd < (buffer.Length - 1) 
					&& (buffer[blockEnd] != CR || buffer[blockEnd + 1] != LF)) 
				{
					blockEnd++;
				}
				
				// Without a CRLF in the rest of the buffer, the partial line from blockStart is
				// saved below.
				if (blockEnd < (buffer.Length - 1)) 
				{
					// bytesParsed starts at minus the leftover length, so it counts only bytes of
					// this data, including each CRLF. E.g. with a leftover of 10, new data of 100
					// and the empty line ending 50 bytes into the buffer, bytesParsed is -10 + 50
					// = 40. The empty line does not move blockStart.
					bytesParsed += (blockEnd - blockStart + 2);
					
					// Header has ended, no more line feeds
					if (blockStart == blockEnd) 
					{
						// No need for further parsing
						needsParsing = false;
					}
					else 
					{
						// Get the next part of the header
						strBlock = Encoding.ASCII.GetString(buffer, blockStart, blockEnd - blockStart);
						
						// Parse line now, and update structures
						ParseLine(strBlock);
						
						// Find more HTTP header structures
						blockStart = (blockEnd = blockEnd + 2);
					}
				}
			}
			
			// Stll parsing, but out of bytes, save leftover for next iterations
			// which will be concatenated in the beginning of this method
			// Simple optimization for less byte shifting operations
			if (needsParsing == true && buffer.Length - blockStart > 0) 
			{
				// Keeps the unfinished line from blockStart. When the buffer ended exactly on a
				// line end, nothing is kept.
				leftover = new byte[buffer.Length - blockStart];
				Array.Copy(buffer, blockStart, leftover, 0, leftover.Length);
			}
			else
			{
				// Also reached once the header is complete, so bytes after the header are never
				// kept as leftover.
				leftover = null;
			}
		}
	
		/// <summary>
		/// Compose a reply message of HTTP header type from local member objects
		/// </summary>
		/// <returns>string with HTTP headers ready to be send</returns>
		public string Compose() 
		{
			string strMsg;

			// The reason phrase is a fixed text per status class, e.g. 404 gives "HTTP/1.1 404
			// Client Error".
			strMsg = @"HTTP/" + ((httpVersion == HttpVersionType.Http10) ? "1.0" : "1.1") + " " + statusCode.ToString(CultureInfo.InvariantCulture) + " ";
			
			if (statusCode < 200 ) 
			{
				strMsg += "Informational";
			}
			else if (statusCode < 300) 
			{
				strMsg += "Ok";
			}
			else if (statusCode < 400) 
			{
				strMsg += "Redirection";
			}
			else if (statusCode < 500) 
			{
				strMsg += "Client Error";
			}
			else 
			{
				strMsg += "Server Error";
			}
			
			// Ending of first header line
			strMsg += CRLF;
			
			// Compose rest of header
			strMsg += 
				@"Server: " + 
				WebServerConfiguration.ServerName + 
				@"/" + 
				WebServerConfiguration.ProductVersion + 
				CRLF;
			
			// With None, no Connection header is written.
			if (connection != ConnectionType.None) 
			{
				strMsg += "Connection: ";
				if (connection == ConnectionType.Close) 
				{
					strMsg += "CLOSE";
				}
				else 
				{
					strMsg += "KEEP-ALIVE";
				}
				
				// End header line and move on else
				strMsg += CRLF;
			}
			
			// Has body to return
			if (hasBody == true) 
			{
				// The "r" format pattern gives the RFC 1123 date layout.
				if (lastModified.Equals(DateTime.MinValue) == false) 
				{
					strMsg += @"Last-Modified: " + String.Format(CultureInfo.InvariantCulture, @"{0:r}", lastModified) + CRLF;
				}
				
				// Send content length
				if (contentLength > 0) 
				{
					// A length of zero or less is left out.
					strMsg += @"Content-Length: " + contentLength.ToString(CultureInfo.InvariantCulture) + CRLF;
				}
				
				// Transfer-Encoding is written only for HTTP/1.1.
				if (httpVersion == HttpVersionType.Http11 && transferEncoding != TransferEncodingType.None) 
				{
					strMsg += @"Transfer-Encoding: ";
					
					if (transferEncoding == TransferEncodingType.Chunked) 
					{
						strMsg += @"Chunked";
					}
					
					// End of header line terminate message
					strMsg += CRLF;
				}
				
				// Content-Type is written whenever there is a body, even when it is empty.
				strMsg += @"Content-Type: " + contentType + CRLF;
			}
			
			// Return end of HTTP header
			strMsg += CRLF;
			
			// Return message
			return strMsg;
		}

		/// <summary>
		/// Parse the most basic header of the main HTTP request line
		/// </summary>
		/// <param name="lineOrig">request line from the HTTP header</param>
		private void ParseLine(string lineOrig) 
		{
			// Keywords are matched on an invariant upper-case copy. Values are taken from lineOrig
			// to keep their case, except Transfer-Encoding and Connection, which are compared in
			// upper case.
			string lineUpper = lineOrig.ToUpper(CultureInfo.InvariantCulture);
			
			// Valid HTTP header, update structures
			if ((lineUpper.StartsWith("POST ") 
				|| lineUpper.StartsWith("GET ") 
				|| lineUpper.StartsWith("HEAD ") 
				|| lineUpper.StartsWith("CONNECT ")) 
				&& (lineUpper.EndsWith("HTTP/1.0") || lineUpper.EndsWith("HTTP/1.1"))) 
			{
				// Store HTTP request type
				if (lineUpper.EndsWith("HTTP/1.0")) 
				{
					// The version comes from the end of the line. The destination is the text
					// between the first and last space, e.g. "POST /hello HTTP/1.1" gives
					// "/hello".
					httpVersion = HttpVersionType.Http10;
				}
				else 
				{
					httpVersion = HttpVersionType.Http11;
				}
				
				// Get destination out of HTTP header
				int indexOfSpace = lineOrig.IndexOf(" ");
				
				// Note the goofy indices here, this is because lineOrig
				// is not capitalized, and we need the non capitalized
				// lineorig when returning the URI so we won't return HTTP
				// URI's to some idiot with his brakes locked in capital
				// letters :)
				int lastIndexOfSpace = lineOrig.LastIndexOf(" ");
				
				// Get destination out of request line
				destination = lineOrig.Substring(indexOfSpace + 1, 
					lastIndexOfSpace - indexOfSpace - 1);

				return;
			}
			
			// Valid CONTENT-LENGTH, update structures
			if (lineUpper.StartsWith("CONTENT-LENGTH:")) 
			{
				// Get actual content length out of HTTP header
				long.TryParse(lineOrig.Substring(15).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out contentLength);
				// Store final wish if request has a body at all
				hasBody = contentLength > 0;
				// A value that does not parse leaves contentLength at 0, so hasBody is false.
				return;
			}
			
			// Valid CONTENT-TYPE, update structures
			if (lineUpper.StartsWith("CONTENT-TYPE:")) 
			{
				// Each Substring offset is the length of its keyword, e.g. 13 for "CONTENT-TYPE:".
				contentType = lineOrig.Substring(13).Trim();
				return;
			}

			// Valid SOAPACTION, update structures
			if (lineUpper.StartsWith("SOAPACTION:")) 
			{
				soapAction = lineOrig.Substring(11).Trim();
				return;
			}
			
			// Valid TRANSFER-ENCODING, update structures
			if (lineUpper.StartsWith("TRANSFER-ENCODING:")) 
			{
				// Only "chunked" is recognised. Any other value leaves transferEncoding and
				// hasBody unchanged.
				string strTmpVal = lineUpper.Substring(18).Trim();
				
				if (strTmpVal.Equals("CHUNKED")) 
				{
					transferEncoding = TransferEncodingType.Chunked;
					hasBody = true;
				}
				
				return;
			}
			
			// Valid CONNECTION, update structures
			if (lineUpper.StartsWith("CONNECTION:")) 
			{
				// Find connection type
				string strTmpVal = lineUpper.Substring(11).Trim();
				
				// Connection should close
				if (strTmpVal.StartsWith("CLOSE")) 
				{
					connection = ConnectionType.Close;
				}
				// Keep Alive connection requested
				else if (strTmpVal.StartsWith("KEEP-ALIVE")) 
				{
					connection = ConnectionType.KeepAlive;
				}
				
				return;
			}
			
			// Valid EXPECT, update structures
			if (lineUpper.StartsWith("EXPECT:")) 
			{
				// Find actual expect value
				expect = lineOrig.Substring(7).Trim();
				return;
			}
			
			// Valid IF-MODIFIED-SINCE, update structures
			if (lineUpper.StartsWith("IF-MODIFIED-SINCE:")) 
			{
				// Find if-modified-since date
				int semicolonIndex = lineOrig.Substring(18).IndexOf(';');
				
				// The date ends at the first semicolon if there is one. semicolonIndex counts from
				// offset 18, so it serves as the length in Substring(18, semicolonIndex). A date
				// that cannot be read makes Convert.ToDateTime throw. The result goes into
				// lastModified, which Compose writes as Last-Modified.
				if(semicolonIndex == -1) 
				{
					lastModified = Convert.ToDateTime(lineOrig.Substring(18).Trim(), CultureInfo.InvariantCulture);
				}
				else 
				{
					lastModified = Convert.ToDateTime(lineOrig.Substring(18,semicolonIndex).Trim(), CultureInfo.InvariantCulture);
				}

				return;
			}
		}

		#region Getters/Setters mapping to all private members of class

		/// <summary>
		/// Parsing status
		/// </summary>
		public bool NeedsParsing 
		{
			get { return needsParsing; }
		}

		/// <summary>
		/// Does the header expect to have a body with more data?
		/// </summary>
		public bool HasBody 
		{
			get { return hasBody; }
		}

		public int StatusCode 
		{
			get { return statusCode; }
			// Setting the status decides hasBody for the reply and replaces the value set while
			// parsing. 1xx, 204 and 304 have no body, so Compose writes no content headers for
			// them.
			set 
			{
				statusCode = value;
				
				// Reply to request wouldn't have a body
				if ((statusCode == 204 || statusCode == 304) || (statusCode >= 100 && statusCode < 200)) 
				{
					hasBody = false;
				}
				else 
				{
					hasBody = true;
				}
			}
		}

		public string Destination 
		{
			get { return destination; }
		}
		
		public long ContentLength 
		{
			get { return contentLength; }
			set { contentLength = value; }
		}
		
		public string ContentType 
		{
			get { return contentType; }
			// Stored upper-cased with the current culture, and Compose writes it that way.
			set { contentType = value.ToUpper(CultureInfo.CurrentCulture); }
		}
		
		public TransferEncodingType TransferEncoding 
		{
			get { return transferEncoding; }
			set { transferEncoding = value; }
		}

		public string SoapAction 
		{
			get { return soapAction; }
		}

		public SoapVersionType SoapVersion 
		{
			get 
			{
				// An empty SOAPAction means not SOAP. Otherwise a text/xml content type means SOAP
				// 1.1 and anything else counts as 1.2.
				if (soapAction == null || soapAction.Length == 0) 
				{
					return SoapVersionType.SoapUnknown;
				}
				if (contentType.ToUpper(CultureInfo.InvariantCulture).StartsWith("TEXT/XML")) 
				{
					return SoapVersionType.Soap11;
				}
				
				return SoapVersionType.Soap12;
			}
		}

		/// <summary>
		/// Header bytes in the last data given to Parse, including the closing empty line. Once
		/// NeedsParsing is false, the rest of that data belongs to the body.
		/// </summary>
		public int BytesParsed 
		{
			get { return bytesParsed; }
		}
		
		public HttpVersionType HttpVersion 
		{
			get { return httpVersion; }
			set { httpVersion = value; }
		}
		
		public DateTime LastModified 
		{
			get { return lastModified; }
			set { lastModified = value; }
		}
		
		public ConnectionType Connection 
		{
			get { return connection; }
			set { connection = value; }
		}
		
		public string Expect 
		{
			get { return expect; }
		}
		
		public HttpConnection HttpConnection 
		{
			get { return httpConnection; }
		}

		public string SerializationNamespace 
		{
			get { return serializationNamespace; }
			set { serializationNamespace = value; }
		}

		#endregion
	}
}
