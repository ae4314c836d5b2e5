namespace NORRIZO.WebServer
{
	public sealed class LogSink
	{
    #region Private constructors
    private LogSink() {}
    #endregion

	  public static void Add(LogRecord logRecord) {
	  }

  }
}
