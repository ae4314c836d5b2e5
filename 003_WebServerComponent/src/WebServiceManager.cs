namespace NORRIZO.WebServer 
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections;
	using System.Threading;
	using System.Xml.Serialization;
	using System.IO;
	using System.Security.Policy;

	/// <summary>
	/// Summary description for WebServiceManager.
	/// </summary>
	public class WebServiceManager : IDisposable 
	{
		/// <summary>
		/// All three tables are keyed by virtual directory and are changed together under
		/// lkHashTables. An app domain value of null means the service runs in the current domain.
		/// </summary>
		private Hashtable webServiceInstances = new Hashtable();
		private Hashtable webServiceAppDomains = new Hashtable();
		private Hashtable webServiceClasses = new Hashtable();
		private object lkHashTables = new object();

		// Check if a web service is eligeble for recycling every minute
		private const int webServiceCheckInSeconds = 60;

		// A web service instance will be recycled if not used for 5 minutes
		private const int webServiceIdleTimeInSeconds = 5 * 60;

		#region Implementing IDisposable operation

		// Flag to let us know if Dispose has been called.
		private bool disposed = false;

		// Cleanup for managed and umnanged objects
		protected virtual void Dispose(bool disposing) 
		{
			// Check if this instance has been disposed
			if(disposed == true)
			{
				return;
			}

			// Destroy all web service instances
			foreach(WebServiceInstance wsi in webServiceInstances.Values)
			{
				wsi.Dispose();
			}

			// Specify that current instance has been discarded
			disposed = true;

			// Dispose can be called from user code, but ONLY for managed object
			// and Finalize can NEVER be called
			if(disposing)
			{
				// Unload the app domains the instances were loaded in
				foreach(OurAppDomain webServiceAppDomain in webServiceAppDomains.Values)
				{
					if (webServiceAppDomain != null)
					{
						OurAppDomain.Unload(webServiceAppDomain);
					}
				}

				// From now on, no finalization calls
				GC.SuppressFinalize(this);
			}
		}

		// Implements IDisposable operation
		public void Dispose()
		{
			Dispose(true);
		}

		// Destructor, will be called indirectly
		~WebServiceManager()
		{
			Dispose(false);
		}
		#endregion

		
		/// <summary>
		/// Adds a web service to the manager
		/// </summary>
		/// <remarks>
		/// The <code>virtualDirectory</code> specifies the uri
		/// where the web service will be found.
		/// <p/>
		/// <code>webServiceInstance</code> must be an instance
		/// of an object implementing the <code>IWebService</code> interface.
		/// </remarks>
		/// <param name="virtualDirectory">Virtual directory where web service will be exposed</param>
		/// <param name="webServiceInstance">Instance of IWebservice</param>
		public bool AddWebService(string virtualDirectory, object webServiceInstance)
		{
			WebServiceClass webServiceClass;
			WebServiceInstance webServiceInstanceObject;
			
			try 
			{
				webServiceClass = new WebServiceClass();
				
				if (webServiceClass.Load(webServiceInstance.GetType()))
				{
					webServiceClass.VirtualDirectory = virtualDirectory;			
					webServiceInstanceObject = webServiceClass.Instantiate(webServiceInstance);

					// Lock/unlock web service instance HashTable
					lock (lkHashTables) 
					{
						webServiceInstances.Add(virtualDirectory, webServiceInstanceObject);
						webServiceAppDomains.Add(virtualDirectory, null);
					}
					// The location is pushed after registration and outside the lock.
					webServiceInstanceObject.PropagateLocation();
					return true;
				}
				else 
				{
					return false;
				}
			}
			catch 
			{
				return false;
			}
		}

		
		/// <summary>
		/// Adds a web service to the manager
		/// </summary>
		/// <remarks>
		/// The <code>virtualDirectory</code> specifies the uri
		/// where the web service will be found.
		/// <p/>
		/// <code>classPath</code> is the physical path to
		/// the assembly where the web service IS located.
		/// <p/>
		/// <code>typeName</code> is the full typename and must implement the
		/// <code>IWebService</code> interface
		/// </remarks>
		/// <param name="virtualDirectory">Virtual directory where web service will be exposed</param>
		/// <param name="classPath">Path to assembly with web service implementation</param>
		/// <param name="typeName">Fully qualified typename of web service</param>
		public bool AddWebService(string virtualDirectory, string classPath, string typeName)
		{
			WebServiceClass webServiceClass;
			OurAppDomain webServiceAppDomain = null;
			
			if (OurAppDomain.CanUse)
			{
				// Each virtual directory gets its own domain, and WebServiceClass is created
				// inside it from this application's assembly. The object used here is a remoting
				// proxy.
				webServiceAppDomain = OurAppDomain.Clone(virtualDirectory);
				webServiceClass = (WebServiceClass) webServiceAppDomain.CreateInstanceFromAndUnwrap(Path.Combine(WebServerConfiguration.ApplicationDirectory, WebServerConfiguration.ApplicationName), typeof(WebServiceClass).ToString());
			}
			else
			{
				webServiceClass = new WebServiceClass();
			}

			webServiceClass.VirtualDirectory = virtualDirectory;

			bool loaded = false;
			try
			{
				loaded = webServiceClass.Load(classPath, typeName);
			}
			finally
			{
				// A service that did not load leaves no app domain behind
				if (!loaded && webServiceAppDomain != null)
				{
					OurAppDomain.Unload(webServiceAppDomain);
				}
			}

			if (loaded)
			{
				// Instantiate the web service
				WebServiceInstance webServiceInstance = webServiceClass.Instantiate();

				// Lock/unlock web service instance HashTable
				lock (lkHashTables) 
				{
					webServiceInstances.Add(virtualDirectory, webServiceInstance);
					webServiceAppDomains.Add(virtualDirectory, webServiceAppDomain);
					webServiceClasses.Add(virtualDirectory, webServiceClass);
				}
				webServiceInstance.PropagateLocation();
				return true;
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Removes a web service from the manager
		/// </summary>
		/// <param name="virtualDirectory">virtualDirectory of web service</param>
		public bool RemoveWebService(string virtualDirectory)
		{
			OurAppDomain webServiceAppDomain;

			// The instance is disposed before its domain is unloaded, since Dispose calls into
			// that domain.
			lock (lkHashTables) 
			{
				if (webServiceInstances.ContainsKey(virtualDirectory))
				{
					((WebServiceInstance)webServiceInstances[virtualDirectory]).Dispose();

					webServiceInstances.Remove(virtualDirectory);
					webServiceAppDomain = (OurAppDomain) webServiceAppDomains[virtualDirectory];

					if (webServiceAppDomain != null)
					{
						OurAppDomain.Unload(webServiceAppDomain);
					}

					webServiceAppDomains.Remove(virtualDirectory);
					webServiceClasses.Remove(virtualDirectory);
					return true;
				}
				else 
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Gets the amount of running web services
		/// </summary>
		public int RunningWebServices
		{
			get
			{
				return this.webServiceInstances.Count;
			}
		}

		/// <summary>
		/// Returns an array of available web services
		/// </summary>
		/// <returns>Uris where web services are reachable</returns>
		public Uri[] GetWebServices()
		{
			lock (lkHashTables) 
			{
				// The array is sized inside the lock, so it matches the number of entries iterated
				// below.
				Uri[] webServiceUris = new Uri[webServiceInstances.Count];
				// We must send hostname, so client don't have to use
				// a special IP address to connect
				string hostName = Dns.GetHostName();
				// Iterator for the webServiceUris array.
				int cnt = 0; 

				// Iterate through web services, return location of each service
				foreach(WebServiceInstance wsi in webServiceInstances.Values) 
				{
					webServiceUris[cnt++] = 
						new Uri(@"http://" + hostName + @":" 
						+ WebServerConfiguration.ServerPort + @"/" 
						+ wsi.VirtualDirectory);
				}

				return webServiceUris;
			}
		}

		public Uri GetWebServiceLocation(string virtualDirectory)
		{
			return new Uri(@"http://" + Dns.GetHostName() + @":" + WebServerConfiguration.ServerPort
				+ @"/" + ((WebServiceInstance)webServiceInstances[virtualDirectory]).VirtualDirectory);
		}

		/// <summary>
		/// Determines if a request is destined for one of the managed web services
		/// </summary>
		/// <param name="request">Reference to a <c>HttpHeader</c> with all request headers</param>
		/// <returns><c>True</c> if a web service is registered for the destination, otherwise <c>false</c></returns>
		public bool HandledByWebService(HttpHeader request)
		{
			if (request.Destination == null || request.Destination.Length == 0)
			{
				return false;
			}

			string virtualDirectory = GetVirtualDirectory(request.Destination);

			if (virtualDirectory == null || virtualDirectory.Length == 0 || webServiceInstances[virtualDirectory] == null)
			{
				return false;
			}

			return true;
		}

		public void Handle(HttpHeader request, HttpRequestBody requestBody)
		{
          	// A SOAPAction header selects a method call. A request without one gets the WSDL.
          	if (request.SoapAction != null && request.SoapAction.Length > 0)
			{
    			Invoke(request, requestBody);
			}
			else 
			{
				ReturnWSDL(request);
			}
		}
		
		private void Invoke(HttpHeader request, HttpRequestBody requestBody)
		{
			WebServiceInstance webServiceInstance = null;
			string virtualDirectory = GetVirtualDirectory(request.Destination);

			if (virtualDirectory == null || virtualDirectory.Length == 0)
			{
				throw new InvalidServiceException("Invalid destination: " + request.Destination);
			}

			string soapAction;
			int i;
			lock(lkHashTables) 
			{
				webServiceInstance = (WebServiceInstance) webServiceInstances[virtualDirectory];
			}

			// Check if web service is available
			if (webServiceInstance != null)
			{
				soapAction = (request.SoapAction).Trim('"');

				i = soapAction.LastIndexOf('/');

				// A false return means the fault reply has already been sent.
				if(!webServiceInstance.Invoke(
					soapAction.Substring(0, (i == -1 ? 0 : i)), 
					soapAction.Substring(i == -1 ? 0 : i + 1),
					request,
					requestBody))
				{
					return;
				}
			}
			else
			{
				throw new InvalidServiceException("No service for destination: " + request.Destination);
			}
		}

		private void ReturnWSDL(HttpHeader request) 
		{
			string virtualDirectory = GetVirtualDirectory(request.Destination);

			if (request.Destination == null || virtualDirectory == null || virtualDirectory.Length == 0)
			{
				// The 404 is sent before throwing, so the client always receives a reply.
				request.HttpConnection.SendReply(404, request);
				throw new InvalidServiceException("Invalid destination: " + request.Destination);
			}

			WebServiceInstance webServiceInstance =
				(WebServiceInstance) webServiceInstances[virtualDirectory];

			if (webServiceInstance == null)
			{
				request.HttpConnection.SendReply(404, request);
				throw new InvalidServiceException("No service for destination: " + request.Destination);
			}
			
			// Serialize the web service and send it back to the client
			byte[] data = webServiceInstance.WebServiceClass.GenerateWsdl();
			
			HttpHeader response = new HttpHeader(request.HttpConnection);
			response.StatusCode = 200;
			response.HttpVersion = request.HttpVersion;
			response.ContentType = @"text/xml; charset=utf-8";
			response.LastModified = DateTime.Now;
			response.ContentLength = data.Length;
			response.Connection = HttpHeader.ConnectionType.KeepAlive;
					
			if (!response.HttpConnection.SendReply(response))
			{
				throw new WriteErrorException();
			}
					
			if (!response.HttpConnection.WriteData(data))
			{
				throw new WriteErrorException();
			}
		}
		
		private static string GetVirtualDirectory(string requestUri)
		{
			if (Uri.IsWellFormedUriString(requestUri, UriKind.Absolute))
			{
				Uri uri = new Uri(requestUri);
				return (uri.Segments.Length <= 1) ? string.Empty : uri.Segments[1].TrimEnd('/');
			}
			else
			{
				int offsetStart = requestUri.Substring(1).IndexOf('/');
				return (offsetStart != -1)
					? requestUri.Substring(1, offsetStart)
					: requestUri.Substring(1);
			}
		}
	}
}
