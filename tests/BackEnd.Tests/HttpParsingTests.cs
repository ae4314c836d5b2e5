/*
 * Tests the web server's request parsing without sockets. HttpHeader is fed byte arrays as if they
 * came in separate packets, and HttpRequestBody and RequestBody are fed plain or chunked bodies.
 * The cases cover a header cut mid-line, a packet that ends exactly on a line break, a non-numeric
 * Content-Length, chunked transfer encoding, composing a reply, the log line format, and bodies
 * that finish, overflow or have a bad chunk size.
 */
using System;
using System.Text;
using NORRIZO.WebServer;
using Xunit;

namespace BackEnd.Tests
{
	public class HttpParsingTests
	{
		[Fact]
		public void HeaderParsesRequestLinesAcrossTwoPackets()
		{
			HttpHeader header = new HttpHeader(null);
			string request = "POST /Dir/service.asmx HTTP/1.1\r\nContent-Type: text/xml\r\nSOAPAction: \"ns/Method\"\r\nContent-Length: 12\r\nConnection: Keep-Alive\r\n\r\n";

			// The first 40 bytes end inside the header lines, so the header still needs parsing
			// and must carry the partial line into the next call.
			header.Parse(Encoding.ASCII.GetBytes(request.Substring(0, 40)));
			Assert.True(header.NeedsParsing);
			header.Parse(Encoding.ASCII.GetBytes(request.Substring(40)));

			Assert.False(header.NeedsParsing);
			Assert.Equal("/Dir/service.asmx", header.Destination);
			Assert.Equal(HttpHeader.HttpVersionType.Http11, header.HttpVersion);
			// SOAPAction is kept with its quotes, and with text/xml content the header is taken as
			// SOAP 1.1.
			Assert.Equal("\"ns/Method\"", header.SoapAction);
			Assert.Equal(12, header.ContentLength);
			Assert.True(header.HasBody);
			Assert.Equal(HttpHeader.ConnectionType.KeepAlive, header.Connection);
			Assert.Equal(HttpHeader.SoapVersionType.Soap11, header.SoapVersion);
		}

		[Fact]
		public void HeaderCutRightAfterALineBreakKeepsNoOldLeftoverAndCountsOnlyTheLastPacket()
		{
			HttpHeader header = new HttpHeader(null);

			// The first packet ends mid-name, the second ends exactly on a line break, and the
			// third starts with the blank line that closes the header. BytesParsed of 2 counts
			// only the \r\n of that last packet, leaving ab as body bytes.
			header.Parse(Encoding.ASCII.GetBytes("POST /Dir/x HTTP/1.1\r\nConte"));
			header.Parse(Encoding.ASCII.GetBytes("nt-Length: 2\r\n"));
			header.Parse(Encoding.ASCII.GetBytes("\r\nab"));

			Assert.False(header.NeedsParsing);
			Assert.Equal(2, header.ContentLength);
			Assert.Equal(2, header.BytesParsed);
		}

		[Fact]
		public void HeaderWithAContentLengthThatIsNoNumberHasNoBody()
		{
			HttpHeader header = new HttpHeader(null);

			// A Content-Length that is not a number leaves the header complete but with no body.
			header.Parse(Encoding.ASCII.GetBytes("POST /Dir/x HTTP/1.1\r\nContent-Length: twelve\r\n\r\n"));

			Assert.False(header.NeedsParsing);
			Assert.False(header.HasBody);
		}

		[Fact]
		public void HeaderWithChunkedTransferEncodingHasBody()
		{
			HttpHeader header = new HttpHeader(null);

			header.Parse(Encoding.ASCII.GetBytes("POST /Dir/x HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n"));

			Assert.Equal(HttpHeader.TransferEncodingType.Chunked, header.TransferEncoding);
			Assert.True(header.HasBody);
		}

		[Fact]
		public void HeaderComposesAReply()
		{
			// The assertions below expect Compose to name 404 Client Error, write the Connection
			// and Content-Type values in capitals, and end with the blank line that closes the
			// header.
			HttpHeader reply = new HttpHeader(null);
			reply.StatusCode = 404;
			reply.HttpVersion = HttpHeader.HttpVersionType.Http11;
			reply.Connection = HttpHeader.ConnectionType.Close;
			reply.ContentType = "text/html";
			reply.ContentLength = 5;

			string composed = reply.Compose();

			Assert.StartsWith("HTTP/1.1 404 Client Error\r\n", composed);
			Assert.Contains("\r\nConnection: CLOSE\r\n", composed);
			Assert.Contains("\r\nContent-Length: 5\r\n", composed);
			Assert.EndsWith("\r\nContent-Type: TEXT/HTML\r\n\r\n", composed);
		}

		[Fact]
		public void LogLineKeepsItsFieldsApartWhateverTheByteCounts()
		{
			// Six- and seven-digit byte counts must still be separated by single spaces from each
			// other and from the request URI.
			LogRecord record = new LogRecord();
			record.ClientIPAddress = System.Net.IPAddress.Loopback;
			record.BytesReceived = 123456;
			record.BytesSend = 1234567;
			record.RequestUri = "/Dir/service.asmx";

			Assert.Contains(" 123456 1234567 /Dir/service.asmx ", record.ToString());
		}

		[Fact]
		public void WholeBodyFinishesAtContentLengthAndOverflowsPastIt()
		{
			// With chunked false, the second argument is the Content-Length: 4 + 6 bytes reach
			// exactly 10 and finish, while 6 bytes against a length of 4 overflow.
			HttpRequestBody body = new HttpRequestBody(false, 10);
			HttpRequestBody overflowing = new HttpRequestBody(false, 4);

			Assert.Equal(HttpRequestBody.ProcessResult.NeedMoreData, body.Process(Encoding.ASCII.GetBytes("0123"), 4));
			Assert.Equal(HttpRequestBody.ProcessResult.Finished, body.Process(Encoding.ASCII.GetBytes("456789"), 6));
			Assert.Equal("0123456789", Encoding.ASCII.GetString(body.GetPayload()));
			Assert.Equal(HttpRequestBody.ProcessResult.Overflow, overflowing.Process(Encoding.ASCII.GetBytes("012345"), 6));
		}

		[Fact]
		public void ChunkedBodyIsCollectedWhereverThePacketsAreCut()
		{
			// Chunk sizes are hex (4, 5, and E = 14), the 5 carries an extension after a
			// semicolon, and the 14-byte chunk " in\r\n\r\nchunks." holds CRLFs that are data, not
			// framing.
			byte[] chunked = Encoding.ASCII.GetBytes("4\r\nWiki\r\n5;name=value\r\npedia\r\nE\r\n in\r\n\r\nchunks.\r\n0\r\n\r\n");

			// The stream is cut at every offset, including 0, so every split inside a size, an
			// extension or data is tried; even an empty first packet must ask for more data.
			for (int cut = 0; cut < chunked.Length; cut++)
			{
				// With chunked true, the length argument is 0 because sizes come from the chunks.
				HttpRequestBody body = new HttpRequestBody(true, 0);
				byte[] first = new byte[cut];
				byte[] second = new byte[chunked.Length - cut];
				Array.Copy(chunked, first, cut);
				Array.Copy(chunked, cut, second, 0, second.Length);

				Assert.Equal(HttpRequestBody.ProcessResult.NeedMoreData, body.Process(first, first.Length));
				Assert.Equal(HttpRequestBody.ProcessResult.Finished, body.Process(second, second.Length));
				Assert.Equal("Wikipedia in\r\n\r\nchunks.", Encoding.ASCII.GetString(body.GetPayload()));
			}
		}

		/// <summary>
		/// The first row has bytes after the closing zero chunk, and the second has zz, which is no
		/// hex size. HttpRequestBody and RequestBody must both report Overflow.
		/// </summary>
		[Theory]
		[InlineData("4\r\nWiki\r\n0\r\n\r\nGET")]
		[InlineData("4\r\nWiki\r\nzz\r\n")]
		public void ChunkedBodyWithDataAfterTheLastChunkOrABadChunkSizeOverflows(string chunked)
		{
			HttpRequestBody body = new HttpRequestBody(true, 0);
			RequestBody requestBody = new RequestBody(true, 0);
			byte[] data = Encoding.ASCII.GetBytes(chunked);

			Assert.Equal(HttpRequestBody.ProcessResult.Overflow, body.Process(data, data.Length));
			Assert.Equal(RequestBody.ProcessResult.Overflow, requestBody.Process(data, data.Length));
		}

		[Fact]
		public void RequestBodyFinishesAtTheLastChunk()
		{
			RequestBody body = new RequestBody(true, 0);
			byte[] data = Encoding.ASCII.GetBytes("4\r\nWiki\r\n0\r\n\r\n");

			// RequestBody finishes at the zero-size chunk, and its Payload holds only the chunk
			// data.
			Assert.Equal(RequestBody.ProcessResult.Finished, body.Process(data, data.Length));
			Assert.Equal("Wiki", Encoding.ASCII.GetString(body.Payload));
		}
	}
}
