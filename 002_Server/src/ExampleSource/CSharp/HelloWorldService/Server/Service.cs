using NORRIZO.WSDiscovery.Server;
using System;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;
using System.Net;


namespace Server
{
	/// <summary>
	/// A class that represents a simple web service which can be discovered
	/// on the network.
	/// </summary>
	[Type("HelloWorldService")]
	[Scope("urn:AmigoDemo")]
	class Service : DiscoverableService
	{
		#region Web Methods

		[WebMethod]
		public bool isTrue(int x)
		{
			return (true);
		}


		[WebMethod]
		public int AddOne(int parameter)
		{
			// Unchecked by default, AddOne(int.MaxValue) wraps to int.MinValue instead of
			// throwing.
			return (parameter + 1);
		}

		[WebMethod]
		public void SetState(int state)
		{

		}

		/// <summary>
		/// A simple HelloWorld web service that takes in a parameter (could be a
		/// name) and concatenates it with the hostname of the machine running the
		/// web service.  This way we discover that someone called in and who executed
		/// the service.
		/// </summary>
		[WebMethod]
		public string HelloWorld(string parameter)
		{
			// A null parameter concatenates as an empty string, so the reply then begins with "
			// called".
			return (parameter + " called HelloWorld on " + Dns.GetHostName());
		}

		#endregion

	}
}
