using System.IO;

namespace NORRIZO.WebServer
{
	/// <summary>
	/// Static-only; the private constructor prevents instances.
	/// </summary>
	public sealed class LogSink
	{
    #region Private constructors
    private LogSink() {}
    #endregion

	  private static object fileLock = new object();

	  /// <summary>
	  /// Appends the record as a line to the access log, the header line first in a new file.
	  /// </summary>
	  public static void Add(LogRecord logRecord) {
	    // The static lock makes appends from parallel connections run one at a time, so lines
	    // never interleave and the header line is written only once.
	    lock(fileLock) {
	      string path = Path.Combine(WebServerConfiguration.ApplicationDirectory, WebServerConfiguration.LogFileName);
	      bool isNew = !File.Exists(path);

	      using (StreamWriter writer = new StreamWriter(path, true)) {
	        if (isNew) {
	          writer.WriteLine(LogRecord.Header);
	        }
	        writer.WriteLine(logRecord.ToString());
	      }
	    }
	  }

  }
}
