/*
 * Handles one SOAP call against a wrapped service object, and turns that call's results into XML.
 * Invoke runs Deserialize, the reflected method call and Serialize in that order, then sends a
 * header and body over the request's connection. If any of those steps throws, it replies 500 with
 * a fault envelope built by SoapError. Deserialize stores the envelope namespace on the request
 * header, and Serialize and SoapError read it back, so Deserialize has to run first. Serializer
 * turns a return value into XML by its runtime type: strings, byte arrays, other arrays, enums,
 * built-in values, then classes.
 */
namespace NORRIZO.WebServer 
{
	using System;
	using System.Net;
	using System.Collections;
	using System.Xml;
	using System.Xml.Serialization;
	using System.IO;
	using System.Text;
	using System.Reflection;
	using System.Security.Policy;
	using System.Globalization;

	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Lifetime;
	using System.Runtime.Remoting.Messaging;
	
	/// <summary>
	/// Summary description for WebServiceInstance.
	/// </summary>
	public class WebServiceInstance : MarshalByRefObject, IDisposable 
	{
		/// <summary>
		/// The user's service object; methods and the dispose method are called on it by
		/// reflection.
		/// </summary>
		private object webServiceInstance;
		private WebServiceClass webServiceClass;
		/// <summary>
		/// Only a fully sent reply refreshes this, so failed calls leave an instance looking idle.
		/// </summary>
		private DateTime lastUsed;

		public WebServiceInstance(WebServiceClass webServiceClass, object instance)
		{
			this.webServiceClass = webServiceClass;
			this.webServiceInstance = instance;
			this.lastUsed = DateTime.Now;
		}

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

			// Call dispose method, if any
			if (this.webServiceClass.DisposeMethod != null)
			{
				// The disposed flag is set only after this call returns, so if the service's
				// dispose method throws, a later Dispose calls it again.
				this.webServiceClass.DisposeMethod.Invoke(this.webServiceInstance, new object[0]);
			}


			// Specify that current instance has been discarded
			disposed = true;

			// Dispose can be called from user code, but ONLY for managed object
			// and Finalize can NEVER be called
			if(disposing)
			{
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
		~WebServiceInstance()
		{
			// Passing false skips SuppressFinalize, but the service's own dispose method is still
			// invoked from the finalizer thread.
			Dispose(false);
		}
		#endregion

		public DateTime LastUsed 
		{
			get {return this.lastUsed;}
		}

		/// <summary>
		/// Returns true only when both header and body were written. GetMethod runs outside the
		/// try, so a failure there reaches the caller instead of a fault reply.
		/// </summary>
		public bool Invoke(string ns, string method, HttpHeader requestHeader, HttpRequestBody requestBody)
		{
			HttpHeader responseHeader;
			byte[] responseBody;

			bool success = true;
			WebServiceMethod webServiceMethod = webServiceClass.GetMethod(method);
			
			try 
			{
				// Also sets request.SerializationNamespace, which Serialize and SoapError need.
				object[] parameters = Deserialize(webServiceMethod, requestHeader, requestBody);
				object o = webServiceMethod.Invoke(webServiceInstance, parameters);
			
				// The same parameters array is passed back so that out and ref values written by
				// the call are serialized.
				responseBody = Serialize(webServiceMethod, o, parameters, requestHeader);

				// Build header
				responseHeader = new HttpHeader(requestHeader.HttpConnection);
				// Status 200 makes the header report a body, so Compose writes Content-Length and
				// Content-Type.
				responseHeader.StatusCode = 200;
				responseHeader.HttpVersion = requestHeader.HttpVersion;
				// The ContentType setter upper-cases this value with the current culture before it
				// is sent.
				responseHeader.ContentType = @"text/xml; charset=utf-8";
				responseHeader.LastModified = DateTime.Now;
				responseHeader.ContentLength = responseBody.Length;

				// A failed write becomes WriteErrorException, which the catch below turns into a
				// 500 attempt.
				if (!responseHeader.HttpConnection.SendReply(responseHeader))
				{
					throw new WriteErrorException();
				}

				if (!responseHeader.HttpConnection.WriteData(responseBody))
				{
					throw new WriteErrorException();
				}
				
				// Update LastUsed datetime, so we can recycle old ones
				this.lastUsed = DateTime.Now;
			}
			catch(Exception e) 
			{
				// Any exception ends here, for example a body in an unknown envelope namespace.
				// The text from SoapError is sent as the body of a 500 reply.
				requestHeader.HttpConnection.SendReply(
					500, 
					requestHeader, 
					@"text/xml; charset=utf-8",
					SoapError(e,requestHeader));
				success = false;
			}
			return success;
		}
		
		private object[] Deserialize(WebServiceMethod method, HttpHeader request, HttpRequestBody requestBody)
		{
			// The payload is read as UTF-8, and any DTD is ignored rather than processed.
			XmlTextReader textReader = new XmlTextReader(new StreamReader(new MemoryStream(requestBody.GetPayload()), Encoding.UTF8));
			textReader.DtdProcessing = DtdProcessing.Ignore;
			textReader.MoveToContent();

			// An envelope with no namespace is accepted as a plain Envelope element. Otherwise
			// only the SOAP envelope namespaces listed below are accepted.
			request.SerializationNamespace = textReader.NamespaceURI;

			if (request.SerializationNamespace == null || request.SerializationNamespace.Length == 0)
			{
				textReader.ReadStartElement("Envelope");
			}
			else if (request.SerializationNamespace.Equals("http://schemas.xmlsoap.org/soap/envelope/") || request.SerializationNamespace.Equals("http://www.w3.org/2002/06/soap-envelope") || request.SerializationNamespace.Equals("http://www.w3.org/2003/05/soap-envelope"))
			{
				textReader.ReadStartElement("Envelope", request.SerializationNamespace);
			}
			else
			{
				throw new DeserializationException("Invalid envelope namespace");
			}

			// An optional SOAP Header is skipped whole; only the Body is read.
			if (textReader.IsStartElement("Header", request.SerializationNamespace))
			{
				textReader.Skip();
			}

			// Body is required; after MoveToContent the reader rests on the first parameter
			// element, which DeserializeParameters consumes.
			textReader.ReadStartElement("Body", request.SerializationNamespace);
			textReader.MoveToContent();

			return method.DeserializeParameters(textReader);
		}
		
		private byte[] Serialize(WebServiceMethod method, object o, object[] parameters, HttpHeader request) 
		{
			MemoryStream ms = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(new StreamWriter(ms, Utf8NoBomEncoding.Instance));
			
			writer.WriteStartDocument();
			
			// Body open
			writer.WriteStartElement("soap", "Envelope", request.SerializationNamespace);
			writer.WriteAttributeString("xmlns", "soap", null, request.SerializationNamespace);
			writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
			writer.WriteStartElement("Body", request.SerializationNamespace);
			
			// Response open
			writer.WriteStartElement(method.ToString() + "Response", this.webServiceClass.Namespace);
			
			// Serialize result node of response
			writer.WriteStartElement(method.ToString() + "Result");
			// A null result leaves an empty Result element.
			if (o != null) 
			{
				Serializer.SerializeObject(o, writer);
			}

			writer.WriteEndElement();
			
			// Serialize all out and ref parameters in order of appearane
			method.SerializeOutParameters(parameters, writer);
			
			// Close all open tags
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			// Flush pushes the StreamWriter buffer into ms; without it ms.Length would miss the
			// tail of the XML.
			writer.Flush();
			
			byte[] data;
			
			// Optimize for capacity match (avoid one copy of memory operation),
			// Since XmlTextWriter always ensures capacity to be 4096 bytes + or - 1
			// regardless what we are doing
			if (ms.Length != ms.Capacity) 
			{
				// GetBuffer returns the whole backing array, which may be larger than what was
				// written. For example, 3000 bytes in a 4096-byte buffer are copied into a
				// 3000-byte array.
				data = new byte[ms.Length];
				Array.Copy(ms.GetBuffer(), 0, data, 0, (int) ms.Length);
			}
			else 
			{
				data = ms.GetBuffer();
			}
			
			return data;
		}
		
		/// <summary>
		/// If Deserialize failed before reading the root element, the namespace is still the
		/// header's initial empty string, so env is bound to no namespace.
		/// </summary>
		private string SoapError(Exception e, HttpHeader request)
		{
			MemoryStream ms = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(new StreamWriter(ms, Utf8NoBomEncoding.Instance));

			writer.WriteStartDocument();

			writer.WriteStartElement("env", "Envelope", request.SerializationNamespace);
			writer.WriteAttributeString("xmlns", "env", null, request.SerializationNamespace);

			writer.WriteStartElement("env", "Body", null);
			writer.WriteStartElement("env", "Fault", null);

			writer.WriteStartElement("env", "Code", null);
			writer.WriteStartElement("env", "Value", null);
			// Every fault carries the Sender code, whatever the exception was.
			writer.WriteString("env:Sender");
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.WriteStartElement("env", "Reason", null);
			writer.WriteStartElement("env", "Text", null);
			writer.WriteAttributeString("xml:lang", "en-US");
			// The exception's ToString output, including its stack trace, goes to the client as
			// the reason text.
			writer.WriteString(e.ToString());
			writer.WriteEndElement();

			writer.WriteEndElement();

			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();

			writer.Flush();
			
			byte[] data;
			
			// Optimize for capacity match (avoid one copy of memory operation),
			// Since XmlTextWriter always ensures capacity to be 4096 bytes + or - 1
			// regardless what we are doing
			if(ms.Length != ms.Capacity) 
			{
				data = new byte[ms.Length];
				Array.Copy(ms.GetBuffer(), 0, data, 0, (int) ms.Length);
			}
			else 
			{
				data = ms.GetBuffer();
			}
			
			// Decoded back to a string because the SendReply overload used in Invoke takes its
			// body as text.
			return Encoding.UTF8.GetString(data, 0, data.Length);
		}	

		# region MarshalByRefObject overrides

		/// <summary>
		/// A null lease keeps the remoted object alive for as long as its domain exists, instead of
		/// expiring after the default lease time.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
		# endregion


		/// <summary>
		/// Matches the interface by its full name rather than by type, so a copy of that interface
		/// loaded from another assembly still matches. It calls SetLocation once with this
		/// service's URL; a type without the interface is left alone.
		/// </summary>
		public void PropagateLocation()
		{		
			foreach(Type interfaceType in this.webServiceInstance.GetType().GetInterfaces())
			{
				if(interfaceType.FullName.Equals("NORRIZO.ISetLocation"))
				{
					MethodInfo methodInfo = interfaceType.GetMethod("SetLocation");

					// WebServiceClass here resolves to this object's property, so the URL uses
					// this instance's virtual directory.
					Uri wsLocation = new Uri(@"http://" + Dns.GetHostName()
						+ @":" + WebServerConfiguration.ServerPort + @"/"
						+ WebServiceClass.VirtualDirectory + @"/service.asmx");

					methodInfo.Invoke(this.webServiceInstance, new object[]{wsLocation});
					break;
				}
			}
		}

		public string VirtualDirectory 
		{
			get { return this.webServiceClass.VirtualDirectory; }
		}

		public WebServiceClass WebServiceClass 
		{
			get {return this.webServiceClass;}
		}
	}
	
	/// <summary>
	/// Writes values as element content onto an XmlWriter that is already positioned; callers open
	/// and close the surrounding element.
	/// </summary>
	class Serializer 
	{
		internal static void SerializeObject(object o, XmlWriter writer) 
		{
			if (o != null)
			{
				// Order matters: string and arrays are classes too, so they must be tested before
				// the IsClass branch.
				if (o.GetType().Equals(typeof(string)))
				{
					writer.WriteString(o.ToString());
				}
				else if (o.GetType().IsArray) 
				{
					SerializeArray(o, writer);
				}
				else if (o.GetType().IsEnum) 
				{
					SerializeEnum(o, writer);
				}
				else if (Utilities.IsBuildInType(o.GetType())) 
				{
					SerializeBuildIn(o, writer);
				}
				else if (o.GetType().IsClass || o.GetType().IsAnsiClass) 
				{ 
					SerializeClass(o, writer);
				}
				else 
				{
					throw new SerializationException("Don't know how to serialize: " + o.GetType().ToString());
				}
			}
		}
		
		private static void SerializeArray(object o, XmlWriter writer) 
		{
			if (o.GetType().GetElementType().Equals(typeof(byte)))
			{
				byte[] b = (byte[]) o;
				// A byte array becomes one base64 text node, for example bytes 1, 2, 3 become
				// "AQID".
				writer.WriteString(Convert.ToBase64String(b, 0, b.Length));
			}
			else
			{
				string elementName;

				if(o.GetType().GetElementType().IsArray) {
					// recursively create the singlenamedarray element names
					// to end up with e.g. GeekGirl[]/Geekgirl[] for IList of GeekGirl[][]
					// when creating the singlenamedarray
					elementName = WsdlGenerator.ArrayTypeToWsdlType(o.GetType().GetElementType());
				}
				else {
					// If the WSDL generator has no name for the element type, a CLR type such as
					// Foo falls back to "Foo".
					elementName = WsdlGenerator.ClrTypeToWsdlType(o.GetType().GetElementType(), false);
					if (elementName == null || elementName.Length == 0) {
						elementName = o.GetType().GetElementType().Name;
					}
				}

				// Iterate
				foreach(object obj in (Array) o) 
				{
					writer.WriteStartElement(elementName);
					// Null items still get an empty element, because SerializeObject writes
					// nothing for null.
					SerializeObject(obj, writer);
					writer.WriteEndElement();
				}
			}
		}
		
		private static void SerializeEnum(object o, XmlWriter writer) 
		{
			writer.WriteString(o.ToString());
		}
		
		private static void SerializeBuildIn(object o, XmlWriter writer) 
		{
			if (o.GetType() == typeof(DateTime))
			{
				// dateTimes in XSD can't handle nanoseconds eg 2001-04-19T15:14:10.4833539-04:00 in XSD 1.0.. 
				// can handle it in XSD 1.1, therefore leaving it in is okay for future growth, but otherwise
				// we need to remove the last 3 places
				writer.WriteString(((DateTime) o).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture));
			}
			else if (o.GetType() == typeof(Double))
			{
				// The invariant culture keeps the decimal point as '.', so 1.5 is never written as
				// "1,5".
				writer.WriteString(((Double) o).ToString(CultureInfo.InvariantCulture.NumberFormat));
			}
			else if (o.GetType() == typeof(Single))
			{
				writer.WriteString(((Single) o).ToString(CultureInfo.InvariantCulture.NumberFormat));
			}
			else
			{
				// Lower-casing turns booleans into XSD form, for example True becomes "true".
				writer.WriteString(Convert.ToString(o, CultureInfo.InvariantCulture).ToLower());
			}
		}
		
		private static void SerializeClass(object o, XmlWriter writer) 
		{
			if (Utilities.ImplementsInterface(o.GetType(), "IXmlSerializable"))
			{
				MethodInfo serMethodInfo = o.GetType().GetMethod("WriteXml", new Type[] { typeof(XmlWriter) });

				if (serMethodInfo == null)
				{
					throw new DeserializationException("Class with custom serialization didn't implement ReadXml: " + o.GetType().ToString());
				}
				
				serMethodInfo.Invoke(o, new object[] {writer});
			}
			else
			{
				// Public instance fields are written first, then properties, each as an element
				// named after the member.
				FieldInfo[] fieldInfoArray = o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
				PropertyInfo[] propertyInfoArray = o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

				// Public fields
				foreach(FieldInfo fieldInfo in fieldInfoArray) 
				{
					writer.WriteStartElement(fieldInfo.Name);
					SerializeObject(o.GetType().GetField(fieldInfo.Name).GetValue(o), writer);	
					writer.WriteEndElement();
				}

				// Public new() property properties
				foreach(PropertyInfo propertyInfo in propertyInfoArray) 
				{
					// Write-only properties and indexers are skipped, since GetValue is called
					// below with no index arguments.
					if (!propertyInfo.CanRead || propertyInfo.GetIndexParameters().Length > 0)
						continue;

					writer.WriteStartElement(propertyInfo.Name);
					SerializeObject(o.GetType().GetProperty(propertyInfo.Name).GetValue(o, null), writer);
					writer.WriteEndElement();
				}
			}
		}
	}


}
