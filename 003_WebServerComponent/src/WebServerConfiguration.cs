/*
 * Holds server-wide settings as static members: a fixed server name and log file name, a settable
 * port defaulting to 8080, a start timeout of 5000, and the executing assembly's name and
 * directory. The static constructor computes the name and directory once.
 */
using System;
using System.Reflection;
using System.IO;


namespace NORRIZO.WebServer
{
	public abstract class WebServerConfiguration
	{
    #region Private static fields

	  private const string serverName = "NORRIZO Web Server Component";

			private const string DefaultType = "text/plain";

			private const string logFileName = "emws_log.txt";

	  private static string applicationDirectory = string.Empty;

			private static string applicationName = string.Empty;

			/// <summary>
			/// The WSDL service address leaves out the port only when this value is 80.
			/// </summary>
			private static int serverPort = 8080;

	  private static int webserverStartTimeout = 5000;
    #endregion


    static WebServerConfiguration()
		{

        // Retrieve application name for error handling.
      applicationName = Path.GetFileName(Assembly.GetExecutingAssembly().GetName().CodeBase);

      // Retrieve application directory for internal use.
      applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
	    // CodeBase is a URI, so the directory taken from it keeps its scheme. Dropping the first
	    // five characters and any leading backslashes turns, for example, "file:\C:\app" into
	    // "C:\app".
	    if (applicationDirectory.StartsWith("file:"))
	    {
	        applicationDirectory = applicationDirectory.Substring(5).TrimStart('\\');
	    }
	}

	  #region Public static fields
    public static int ServerPort
    {
      get
      {
        return serverPort;
      }
      set
      {
        serverPort = value;
      }
    }

		public static string ProductVersion
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		public static string ProductName
		{
			get
			{
			    // The full assembly name includes version, culture and public key token, not just
			    // the simple name.
			    return Assembly.GetExecutingAssembly().GetName().FullName;
			}
		}

		public static string LogFileName
		{
			get
			{
				return logFileName;
			}
		}

		public static string ApplicationDirectory
		{
			get
			{
				return applicationDirectory;
			}
		}

		public static string ApplicationName
		{
			get
			{
				return applicationName;
			}
		}

		public static bool UseAppDomains
		{
			get
			{
				return false;
			}
		}

		public static string ServerName
		{
			get
			{
				return serverName;
			}
		}

	  public static int WebserverStartTimeout
	  {
	    get
	    {
	      return webserverStartTimeout;
	    }
    }

	#endregion
  }


}
