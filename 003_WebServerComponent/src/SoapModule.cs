using System;

using NORRIZO.WebServer;

namespace NORRIZO.WebServer
{
	#region SoapModule Class
	/// <summary>
	/// The SoapModule class handles every SOAP request. How the
	/// request is handled depends on the virtual directory given
	/// in the request header.
	/// </summary>
	public class SoapModule : ServerModule
	{
		/// <summary>
		/// Shared by every instance and by all static members, so those members need at least one
		/// SoapModule to have been constructed and not yet disposed; otherwise this field is null
		/// and they throw NullReferenceException.
		/// </summary>
		static WebServiceManager webServiceManager;

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		public SoapModule()
		{
			// Each new instance replaces the shared manager, so all instances and static calls use
			// the one created last.
			webServiceManager = new WebServiceManager();
		}

        /// <summary>
        /// Calls the module for handling a request,has to be implemented by the specialized modules derived from ServerModule.
        /// </summary>
        /// <param name="request">HttpHeader object.</param>
        /// <param name="requestBody">HttpRequestBody object</param>
		public override void Handle(HttpHeader request, HttpRequestBody requestBody)
		{
			// Routing to the matching web service is left entirely to the shared manager.
			webServiceManager.Handle(request, requestBody);
		}

		/// <summary>
		/// Cleans up the SoapModule object.
		/// </summary>
		protected override void MyDispose()
		{
			if (webServiceManager != null)
			{
				webServiceManager.Dispose();
				// Clearing the shared field makes later static calls fail until another SoapModule
				// is constructed; the null check above makes a repeated dispose do nothing.
				webServiceManager = null;
			}
		}

		/// <summary>
		/// Returns a string that identifies this class.
		/// </summary>
		public static string Identity()
		{
			return "SoapModule";
		}
		
		/// <summary>
		/// Browses an HttpHeader for SOAP-related infomation and returns true
		/// if this module can handle the request.
		/// </summary>
		/// <param name="request">An HttpHeader object.</param>
		/// <returns></returns>
		public static bool CanHandle(HttpHeader request)
		{
			// A non-empty SOAPAction header is always accepted; only when it is null or empty does
			// the manager decide, from the header, whether a mapped web service handles the
			// request. The request itself must not be null.
			if ((request.SoapAction == null) || (request.SoapAction.Length == 0))
			{
				if (webServiceManager.HandledByWebService(request))
						return true;
				return false;
			}
			return true;
		}

		#region Endpoint management

		/// <summary>
		/// Add a web service to this SoapModule.
		/// </summary>
		/// <param name="virtualDirectory">The virtual directory which the web service can be reached.</param>
		/// <param name="webServiceInstance">The instance of the class that acutally implements the web service.</param>
		/// <returns>True if the web service is mapped successfully.</returns>
		public static bool AddWebService(string virtualDirectory, object webServiceInstance)
		{
			return webServiceManager.AddWebService(virtualDirectory, webServiceInstance);
		}

		/// <summary>
		/// Add a web service to this SoapModule.
		/// </summary>
		/// <param name="virtualDirectory">The virtual directory which the web service will be reachable.</param>
		/// <param name="classPath">Relative Path to the assembly which contains the class.</param>
		/// <param name="typeName">Name of the .NET-Type which is provided as a Web-Service.</param>
		/// <returns></returns>
		public static bool AddWebService(string virtualDirectory, string classPath, String typeName)
		{
			return webServiceManager.AddWebService(virtualDirectory, classPath, typeName);
		}

		/// <summary>
		/// Remove a web service from this SoapModule.
		/// </summary>
		/// <param name="virtualDirectory">The virtual directory of the web service.</param>
		/// <returns>True if the serivce was successfuly removed.</returns>
		public static bool RemoveWebService(string virtualDirectory)
		{
			return webServiceManager.RemoveWebService(virtualDirectory);
		}

		/// <summary>
		/// Returns the amount of running web services.
		/// </summary>
		public static int RunningWebServices
		{
			get
			{
				return webServiceManager.RunningWebServices;
			}
		}

		/// <summary>
		/// Gets the URI's of all mounted web services.
		/// </summary>
		/// <returns></returns>
		public static Uri[] GetWebServices()
		{
			return webServiceManager.GetWebServices();
		}

		/// <summary>
		/// Returns the location for the mounted web service given by
		/// its virtual directory. The URI returned is a HTTP address
		/// which may be resolvable by the HTTP GET mechanism for
		/// receiving WSDL.
		/// </summary>
		/// <param name="virtualDirectory">Virtual directory of a previously mounted web service.</param>
		public static Uri GetWebServiceLocation(string virtualDirectory)
		{
			return webServiceManager.GetWebServiceLocation(virtualDirectory);
		}

		#endregion

		/// <summary>
		/// Indicates the priority level of this module.
		/// </summary>
		public override PriorityLevelType PriorityLevel
		{
			get
			{
				return PriorityLevelType.High;
			}
		}

	}
	#endregion	
}
