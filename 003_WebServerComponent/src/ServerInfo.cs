using System;

namespace NORRIZO.WebServer
{
	public class ServerInfo // State Class which provides useful properties and functions to get information about a server.
	{
		private Server server;

		public ServerInfo(Server server)
		{
			this.server = server;
		}

		/// <summary>
		/// This reads the shared configuration, so once the server thread has bound, it reports the
		/// port actually in use.
		/// </summary>
		public int Port
		{
			get { return WebServerConfiguration.ServerPort; }
		}

		public Uri GetWebServiceLocation(string virtualDirectory)
		{
			return SoapModule.GetWebServiceLocation(virtualDirectory);
		}
        public Uri[] GetWebServices()
		{
			return SoapModule.GetWebServices();
		}
	}
}
