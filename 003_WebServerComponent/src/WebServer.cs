/*
 * Static front end over one Server and its ServerInfo, both built once in the static constructor.
 * Registering a web service starts the server first if it is not running, then hands the service
 * to SoapModule. Removing a service leaves the server running.
 */
namespace NORRIZO.WebServer
{
	public class WebServer
	{
        private static Server server;
		private static ServerInfo serverInfo;
		
		static WebServer()
		{
            server = new Server();
			serverInfo = new ServerInfo(server);
		}

        /// <summary>
        /// The server binds to this value when it starts and then writes back the port it actually
        /// bound, so a value of 0 reads back as the port the system chose. Setting it while running
        /// takes effect only after a restart.
        /// </summary>
        public static int Port
        {
            get { return WebServerConfiguration.ServerPort; }
            set { WebServerConfiguration.ServerPort = value; }
        }

		public static ServerInfo ServerInfo
		{
			get { return serverInfo; }
		}

        /// <summary>
        /// Server.Start throws ApplicationException when the bind fails, so registration is skipped
        /// then.
        /// </summary>
        public static bool AddWebService(string virtualDirectory, object webServiceInstance)
		{
			if(server.IsStarted == false)
                server.Start();
            
            return SoapModule.AddWebService(virtualDirectory, webServiceInstance);
        }

		public static bool AddWebService(string virtualDirectory, string classPath, string typeName)
		{
			if(server.IsStarted == false)
				server.Start();
            
            return SoapModule.AddWebService(virtualDirectory, classPath, typeName);
        }

		public static bool RemoveWebService(string virtualDirectory)
		{
			return SoapModule.RemoveWebService(virtualDirectory);
		}

		public static void Start()
		{
			if(server.IsStarted == false)
				server.Start();
		}

		public static void Stop()
		{
			if(server.IsStarted == true)
				server.Stop();
		}
	}
}
