/*
 * Serves one accepted client socket. EnqueueData reads the bytes the socket has buffered into a
 * queue and schedules DequeueData on the thread pool. DequeueData parses the request header,
 * collects any body through HttpRequestBody and passes each complete request to the module that
 * ModuleManager returns. Because each dequeue happens under the connection lock, packets are
 * handled one at a time in arrival order. Replies go out through SendReply and WriteData, and a
 * shared LogRecord collects client, request and byte counts that are appended to the access log
 * after each request.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using System.Globalization;

namespace NORRIZO.WebServer
{
  public class HttpConnection:MarshalByRefObject,IDisposable
  {
    #region Private members
    private Socket socket;

	  private HttpHeader header;

	  private HttpRequestBody requestBody;

	  private byte[] bodyData;

	  private int bodyLength;

	  private ModuleManager moduleManager;

	  private LogRecord logRecord;

	  private bool disposed;

	  /// <summary>
	  /// Received chunks waiting for DequeueData; guarded by its SyncRoot because the receiving
	  /// thread and thread-pool workers both use it.
	  /// </summary>
	  private Queue packetQueue;
    #endregion

    #region Constructors
    public HttpConnection(ModuleManager moduleManager, Socket s)
	    {
	      this.socket = s;
	      this.packetQueue = new Queue();
	      this.header = new HttpHeader(this);
	      this.moduleManager = moduleManager;
	      this.logRecord = new LogRecord();
	      this.logRecord.ClientIPAddress = IPAddress.Parse(((IPEndPoint)s.RemoteEndPoint).Address.ToString());
	      this.logRecord.ClientTcpPort = ((IPEndPoint)s.RemoteEndPoint).Port;
	    }
    #endregion

    #region Public properties

    public Socket Socket
	    {
	      get
	      {
	        lock(this.socket)
	        {
	          return this.socket;
	        }
	      }
	    }

	    #endregion

    #region IDisposable Members
    /// <summary>
    /// The disposed flag makes later calls return at once. Shutdown errors from a socket that is
    /// already closed or reset are ignored, so Close and clearing the field still happen.
    /// </summary>
    protected void Dispose(bool disposing) {
      lock(this) {
      if (this.disposed) {
        return;
      }

      if (this.socket != null) {

        try {
          this.socket.Shutdown(SocketShutdown.Both);
        } catch (ObjectDisposedException) { } catch (SocketException) { }
        this.socket.Close();

        this.socket = null;
      }

      this.disposed = true;

      if (disposing) {
        GC.SuppressFinalize(this);
      }
      }
    }

    public virtual void Dispose() {
      this.Dispose(true);
    }

    ~HttpConnection() {
      this.Dispose(false);
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Shuts down only the chosen direction and leaves the socket object open, so Dispose is still
    /// needed to release it; socket and disposed-object errors are swallowed.
    /// </summary>
    public void Close(DirectionType how) {

      lock(this.socket) {

      if (this.socket != null) {

        try {

          switch (how) {

            case DirectionType.Both:
              this.socket.Shutdown(SocketShutdown.Both);
              break;

            case DirectionType.Send:
              this.socket.Shutdown(SocketShutdown.Send);
              break;

            case DirectionType.Receive:
              this.socket.Shutdown(SocketShutdown.Receive);
              break;

          }

        } catch (ObjectDisposedException) { } catch (SocketException) { }
      }
      }
    }

    /// <summary>
    /// Reads exactly the bytes the socket has buffered, e.g. 1,200 available bytes become one
    /// 1,200-byte packet and one scheduled DequeueData. With nothing available, the receive side is
    /// shut down and false is returned.
    /// </summary>
    public bool EnqueueData() {

      if (this.socket.Available > 0) {

        byte[] packet = new byte[this.socket.Available];
        this.socket.Receive(packet, packet.Length, SocketFlags.None);

        lock(this.packetQueue.SyncRoot) {
        this.packetQueue.Enqueue(packet);
        }

        ThreadPool.QueueUserWorkItem(new WaitCallback(this.DequeueData));

        return true;

      } else {

        this.Close(DirectionType.Receive);

        return false;
      }
    }

    public void DequeueData(Object state) {

      lock(this) {

      byte[] packet;

      lock(packetQueue.SyncRoot) {
      packet = (byte[]) packetQueue.Dequeue();
      }

      // Analyze loop, repeats as long as there is work to do.
      if (packet == null || packet.Length == 0) {

        // Close connection when peer closes connection.
        this.Close(DirectionType.Both);

        return;
      }

      while (packet != null && packet.Length > 0) {

        logRecord.BytesReceived += packet.Length;

        bodyLength = packet.Length;

        if (this.header.NeedsParsing) {

          this.header.Parse(packet);

          if (!this.header.NeedsParsing) {

            this.logRecord.HttpVersion = this.header.HttpVersion;
            this.logRecord.RequestUri = this.header.Destination;

            if (this.header.HasBody) {
              this.requestBody = new HttpRequestBody(this.header.TransferEncoding == HttpHeader.TransferEncodingType.Chunked, (int)this.header.ContentLength);

              // Example: a 1,000-byte packet whose header ends after 300 bytes leaves 700 bytes as
              // the first part of the body.
              this.bodyLength = packet.Length - this.header.BytesParsed;

              this.bodyData = new byte[bodyLength];
              Array.Copy(packet, this.header.BytesParsed, this.bodyData, 0, bodyLength);

            } else {
              this.requestBody = null;

              this.HandleRequest(header, requestBody);

              // Bytes after a bodiless request start the next request; they become the new packet,
              // and the loop parses them with the fresh header set below.
              if (packet.Length - this.header.BytesParsed > 0) {
                byte[] availablePackage = new byte[packet.Length - this.header.BytesParsed];
                Array.Copy(packet, this.header.BytesParsed, availablePackage, 0, packet.Length - this.header.BytesParsed);
                packet = availablePackage;
              } else {
                packet = null;
              }

              this.header = new HttpHeader(this);
           }
          } else {
            // The header is still incomplete, so this pass ends and the next packet continues it.
            packet = null;
          }
        } else {
          this.bodyData = packet;
        }

        // Any body step ends the loop; the next packet either continues this body or starts a
        // request with the new header.
        if (this.requestBody != null) {
          switch (this.requestBody.Process(this.bodyData, bodyLength)) {
            case HttpRequestBody.ProcessResult.Finished:
              this.HandleRequest(header, requestBody);
              this.requestBody = null;
              this.header = new HttpHeader(this);
              break;
            case HttpRequestBody.ProcessResult.Overflow:
              this.Close(DirectionType.Both);
              this.header = new HttpHeader(this);
              this.requestBody = null;
              break;
          }

          packet = null;
        }
      }
      }
    }

	  private void HandleRequest(HttpHeader request, HttpRequestBody body) {
      // Stamped when the request reaches a module, after its header and body have fully arrived.
      logRecord.RequestReceived = System.DateTime.Now;

	    try {
	      ServerModule module = this.moduleManager.GetModule(request);

      module.Handle(request, body);

	      LogSink.Add(this.logRecord);

        this.logRecord.ClearVolatileData();
      } catch (Exception) {
	      this.Close(DirectionType.Both);
      }
    }
    
    /// <summary>
    /// Sends the buffer in one call under the socket lock so concurrent replies don't interleave,
    /// and returns true only if every byte was sent. A failed send closes both directions.
    /// </summary>
    public bool WriteData(byte[] data) {

	    lock(this.socket) {

	    if (socket.Connected) {
        try {
          int numberOfBytes = socket.Send(data);

          logRecord.BytesSend += numberOfBytes;

          return numberOfBytes == data.Length;

        } catch (Exception) {

          this.Close(DirectionType.Both);

          return false;
        }
	    }

	    return false;
	    }
    }

	  public bool SendReply(HttpHeader reply) {
      logRecord.StatusCode = reply.StatusCode;
	    return WriteData(Encoding.ASCII.GetBytes(reply.Compose())); }

	  /// <summary>
	  /// Writes header and body as two sends and closes the connection after any failed write.
	  /// ContentLength uses the string's character count, which equals the byte count because the
	  /// body is sent as ASCII.
	  /// </summary>
	  public bool SendReply(int statusCode, HttpHeader request, string contentType, string body) {
      HttpHeader reply = new HttpHeader(request.HttpConnection);
      bool returnStatus = false;

      reply.StatusCode = statusCode;
      reply.HttpVersion = request.HttpVersion;

      // For status 300 or above, e.g. 404, the header says Connection: close, and the socket is
      // shut once the body is sent.
      if (statusCode >= 300) {
        reply.Connection = HttpHeader.ConnectionType.Close;
      }

      if (reply.HasBody) {
        reply.ContentType = contentType;
        reply.ContentLength = body.Length;
      }

      if (this.SendReply(reply)) { // Send reply only headers

        if (reply.HasBody && this.WriteData(Encoding.ASCII.GetBytes(body))) { // Send the body

          if (statusCode >= 300) {
            this.Close(DirectionType.Both); // close connection always for status codes >= 300
          }

          returnStatus = true;

        } else if (reply.HasBody) { // Error sending reply body, close connection
          this.Close(DirectionType.Both);

        } else {
          returnStatus = true;
        }

      } else { // Error sending response, close connection

        this.Close(DirectionType.Both);
      }

      return returnStatus;
    }

    public bool SendReply(int statusCode, HttpHeader request) {

      // Example: status 404 gives a small HTML page reading "Status: 404"; the invariant culture
      // keeps the digits independent of locale.
      return SendReply(statusCode, request, "text/html", "<html><body><p>Status: " + statusCode.ToString(CultureInfo.InvariantCulture) + "</p></body></html>");
    }
    #endregion

    #region Enums
    public enum DirectionType {
      Send,
      Receive,
      Both
    }
    #endregion
  }
}
