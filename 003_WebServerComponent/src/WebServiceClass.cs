/*
 * Describes one web service class found by reflection. LoadType records the class's public
 * parameterless constructor, the public instance methods that WebServiceMethod accepts, the
 * namespace from any WebServiceAttribute and a public Dispose method. The Load overloads choose
 * the type from an assembly file, a named type in one, or a Type directly, and Instantiate then
 * creates objects through the stored constructor. GenerateWsdl writes a WSDL document for the
 * loaded methods into memory, after each method adds its own namespaces and schema types. Equality
 * and hashing use only the virtual directory.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web.Services;
using System.Xml;
using System.Xml.Schema;

namespace NORRIZO.WebServer
{
	public class WebServiceClass:MarshalByRefObject
	{
    #region Private members
    private string virtualDirectory;
	  private string className;
	  /// <summary>
	  /// Keyed by each method's ToString text, which GetMethod looks up and the WSDL uses as the
	  /// operation name; two methods with the same text make Hashtable.Add throw.
	  /// </summary>
	  private Hashtable webMethods;
	  private ConstructorInfo constructorInfo;
	  private MethodInfo disposeInfo;
	  private string classNamespace;
    #endregion

    #region Constructor
    public WebServiceClass() : base() {
      this.virtualDirectory = string.Empty;
      this.className = string.Empty;
      // Kept when the loaded type carries no WebServiceAttribute.
      this.classNamespace = "http://tempuri.org/";
    }
    #endregion

    #region Private methods

	  /// <summary>
	  /// Returns true only when the type has a public parameterless constructor and at least one
	  /// method that WebServiceMethod reports as initialized. The method table is reset on every
	  /// call, and className is set only on success.
	  /// </summary>
	  private bool LoadType(Type type) {
      bool found = false;

      this.webMethods = new Hashtable();

      this.constructorInfo = type.GetConstructor(Type.EmptyTypes);

      if (this.constructorInfo != null) {

        foreach (MethodInfo methodInfo in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)) {

          WebServiceMethod method = new WebServiceMethod(methodInfo);

          if (method.IsInitialized) {
            found = true;
            this.webMethods.Add(method.ToString(), method);
          }
        }

        foreach (Attribute attribute in type.GetCustomAttributes(true)) {

          if (attribute is WebServiceAttribute) {
            this.classNamespace = ((WebServiceAttribute)attribute).Namespace;
          }
        }

        // Null when the type has no public instance Dispose; GetMethod throws if several public
        // overloads named Dispose exist.
        this.disposeInfo = type.GetMethod("Dispose", BindingFlags.Public | BindingFlags.Instance);

        if (found) {
          this.className = type.Name;
        }
      }
      return found;
    }
    #endregion

    #region Public methods


	  /// <summary>
	  /// Keeps the first type, in GetTypes order, that LoadType accepts.
	  /// </summary>
	  public bool Load(string classPath) {
      bool found = false;

      foreach(Type type in Utilities.LoadAndUnlockAssembly(classPath).GetTypes()) {
	      if (this.LoadType(type)) {
		  found = true;
		  break;
        } 
      }

      return found;
    }

    /// <summary>
    /// Returns false without calling LoadType when the assembly has no type with that name.
    /// </summary>
    public bool Load(string classPath, string typeName) {
      bool found = false;
      Assembly assembly = Utilities.LoadAndUnlockAssembly(classPath);

        Type type = assembly.GetType(typeName);

      if (type != null) {

	      found = this.LoadType(type);
      }

      return found;
    }

    public bool Load(Type type) {
      return LoadType(type);
    }

    public override bool Equals(object obj) {
      WebServiceClass clazz = obj as WebServiceClass;

      if (clazz != null) {
        return this.virtualDirectory.Equals(clazz.virtualDirectory);
      } else {
        return false;
      }
    }

    public override int GetHashCode() {
      return this.virtualDirectory.GetHashCode();
    }

    public WebServiceInstance Instantiate() {
      return this.Instantiate(this.constructorInfo.Invoke(null));
    }

    public WebServiceInstance Instantiate(object webServiceInstance) {
      return new WebServiceInstance(this, webServiceInstance);
    }
    #endregion
    #region Properties

    public string VirtualDirectory {
      get {
        return this.virtualDirectory;
      }
      set {
        this.virtualDirectory = value;
      }
    }

    /// <summary>
    /// Returns null for an unknown name, because the Hashtable indexer yields null for missing
    /// keys.
    /// </summary>
    public WebServiceMethod GetMethod(string methodName) {
      return (WebServiceMethod)this.webMethods[methodName];
	   }

    /// <summary>
    /// Hashtable order is unspecified, so the WSDL lists operations in no guaranteed order.
    /// </summary>
    private WebServiceMethod[] GetAllMethods()
    {
      WebServiceMethod[] wsm = new WebServiceMethod[this.webMethods.Count];
      this.webMethods.Values.CopyTo(wsm, 0);
      return wsm;          
	  }

	  public MethodInfo DisposeMethod {
      get {
        return this.disposeInfo;
      }
    }

    public string Namespace {
      get {
        return this.classNamespace;
      }
    }
    #endregion

    public override string ToString() {
      return this.className;
    }

    /// <summary>
    /// Writes the sections in WSDL order: types, messages, portType, binding and service. A single
    /// generatedTypes table and schema set are passed to every method.
    /// </summary>
    public byte[] GenerateWsdl() {
      WebServiceMethod[] wsm = GetAllMethods();

      Hashtable generatedTypes = new Hashtable();

      WsdlNamespaceManager namespaceManager = new WsdlNamespaceManager();

      XmlSchemaSet wsdlSchemaSet = new XmlSchemaSet();

      MemoryStream memoryStream = new MemoryStream();

      // UTF-8 without a byte order mark, so the returned bytes start directly with the XML
      // declaration.
      XmlTextWriter writer = new XmlTextWriter(new StreamWriter(memoryStream, Utf8NoBomEncoding.Instance));

      namespaceManager.GeneratorPrefix = "s";

      namespaceManager.AddNamespace("http", "http://schemas.xmlsoap.org/wsdl/http/");
      namespaceManager.AddNamespace("soap", "http://schemas.xmlsoap.org/wsdl/soap/");
      namespaceManager.AddNamespace("s", "http://www.w3.org/2001/XMLSchema");
      namespaceManager.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
      namespaceManager.AddNamespace("tns", this.classNamespace);
      namespaceManager.AddNamespace("tm", "http://microsoft.com/wsdl/mime/textMatching/");
      namespaceManager.AddNamespace("mime", "http://schemas.xmlsoap.org/wsdl/mime/");

      // Methods register their namespaces first, because the root element's xmlns attributes are
      // written from the manager right after.
      foreach(WebServiceMethod wsMethod in wsm) {
        wsMethod.CollectCustomNamespaces(namespaceManager, wsdlSchemaSet);
      }

      writer.WriteStartDocument();

      writer.WriteStartElement("wsdl", "definitions", "http://schemas.xmlsoap.org/wsdl/");

      foreach (string prefix in namespaceManager) {
        if (namespaceManager.HasNamespace(prefix)) {
          writer.WriteAttributeString("xmlns", prefix, null, namespaceManager.LookupNamespace(prefix));
        }
      }

      writer.WriteAttributeString("targetNamespace", this.classNamespace);
      writer.WriteStartElement("wsdl", "types", null);
      writer.WriteStartElement("s", "schema", null);
      writer.WriteAttributeString("elementFormDefault", "qualified");
      writer.WriteAttributeString("targetNamespace", this.classNamespace);

      // Each generated prefix gets an import element so the inline schema can reference types from
      // that namespace.
      foreach (string prefix in namespaceManager.GetGeneratedPrefixes()) {
        writer.WriteStartElement("s", "import", null);
        writer.WriteAttributeString("namespace", namespaceManager.LookupNamespace(prefix));
        writer.WriteEndElement();
      }

      foreach(WebServiceMethod wsMethod in wsm) {
        wsMethod.GenerateWsdl(writer, generatedTypes, namespaceManager, wsdlSchemaSet);
      }

      writer.WriteEndElement();

      foreach (XmlSchema schema in wsdlSchemaSet.Schemas()) {
        schema.Write(writer);
      }

      writer.WriteEndElement();

      // Each operation gets an input message pointing at element tns:Name and an output message
      // pointing at tns:NameResponse; for a method Add these are AddSoapIn and AddSoapOut.
      foreach(WebServiceMethod wsMethod in wsm) {
        writer.WriteStartElement("wsdl", "message", null);
        writer.WriteAttributeString("name", wsMethod.ToString() + "SoapIn");
        writer.WriteStartElement("wsdl", "part", null);
        writer.WriteAttributeString("name", "parameters");
        writer.WriteAttributeString("element", "tns:" + wsMethod.ToString());
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("wsdl", "message", null);
        writer.WriteAttributeString("name", wsMethod.ToString() + "SoapOut");
        writer.WriteStartElement("wsdl", "part", null);
        writer.WriteAttributeString("name", "parameters");
        writer.WriteAttributeString("element", "tns:" + wsMethod.ToString() + "Response");
        writer.WriteEndElement();
        writer.WriteEndElement();
      }

      writer.WriteStartElement("wsdl", "portType", null);
      // Port type, binding and service names come from the normalized class name; e.g. class Calc
      // gives CalcSoap.
      writer.WriteAttributeString("name", WsdlGenerator.NormalizeGenericTypeName(this.className) + "Soap");

      foreach(WebServiceMethod wsMethod in wsm) {
        writer.WriteStartElement("wsdl", "operation", null);
        writer.WriteAttributeString("name", wsMethod.ToString());
        writer.WriteStartElement("wsdl", "input", null);
        writer.WriteAttributeString("message", "tns:" + wsMethod.ToString() + "SoapIn");
        writer.WriteEndElement();
        writer.WriteStartElement("wsdl", "output", null);
        writer.WriteAttributeString("message", "tns:" + wsMethod.ToString() + "SoapOut");
        writer.WriteEndElement();
        writer.WriteEndElement();
      }

      writer.WriteEndElement();

      writer.WriteStartElement("wsdl", "binding", null);
      writer.WriteAttributeString("name", WsdlGenerator.NormalizeGenericTypeName(this.className) + "Soap");
      writer.WriteAttributeString("type", "tns:" + WsdlGenerator.NormalizeGenericTypeName(this.className) + "Soap");
      writer.WriteStartElement("soap", "binding", null);
      writer.WriteAttributeString("transport", "http://schemas.xmlsoap.org/soap/http");
      writer.WriteAttributeString("style", "document");
      writer.WriteEndElement();

      foreach(WebServiceMethod wsMethod in wsm) {
        writer.WriteStartElement("wsdl", "operation", null);
        writer.WriteAttributeString("name", wsMethod.ToString());
        writer.WriteStartElement("soap", "operation", null);
        // The namespace and method name are joined by exactly one slash: "urn:calc" and
        // "urn:calc/" both give "urn:calc/Add" for method Add.
        writer.WriteAttributeString("soapAction", (classNamespace.EndsWith("/") ? classNamespace : classNamespace + "/" ) + wsMethod.ToString());
        writer.WriteAttributeString("style", "document");
        writer.WriteEndElement();
        writer.WriteStartElement("wsdl", "input", null);
        writer.WriteStartElement("soap", "body", null);
        writer.WriteAttributeString("use", "literal");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("wsdl", "output", null);
        writer.WriteStartElement("soap", "body", null);
        writer.WriteAttributeString("use", "literal");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
      }
        
      writer.WriteEndElement();
      writer.WriteStartElement("wsdl", "service", null);
      writer.WriteAttributeString("name", WsdlGenerator.NormalizeGenericTypeName(this.className));
      writer.WriteStartElement("wsdl", "port", null);
      writer.WriteAttributeString("name", WsdlGenerator.NormalizeGenericTypeName(this.className) + "Soap");
      writer.WriteAttributeString("binding", "tns:" + WsdlGenerator.NormalizeGenericTypeName(this.className) + "Soap");
      writer.WriteStartElement("soap", "address", null);

      // The address uses the local host name and adds the port unless it is 80, then the virtual
      // directory and an .asmx file named after the class; e.g. port 8080, directory svc and class
      // Calc give ":8080" after the host and a path ending "/svc/Calc.asmx".
      string serviceLocation = "http://" + System.Net.Dns.GetHostName();

      if (WebServerConfiguration.ServerPort != 80) {
        serviceLocation +=  ":" + WebServerConfiguration.ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }

      serviceLocation +=  "/" + this.virtualDirectory + "/" + WsdlGenerator.NormalizeGenericTypeName(this.className) + ".asmx";
      writer.WriteAttributeString("location", serviceLocation);
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteEndElement();
      writer.WriteEndElement();
      // Flush pushes the writer's buffered text into the memory stream before its length is read.
      writer.Flush();

      byte[] wsdl;

      // GetBuffer returns the whole internal buffer, which is usually larger than the written
      // data. Only when length equals capacity can it be returned as is; e.g. 3,000 bytes in a
      // 4,096-byte buffer are copied into a 3,000-byte array.
      if (memoryStream.Length != memoryStream.Capacity) {
        wsdl = new byte[memoryStream.Length];
        Array.Copy(memoryStream.GetBuffer(), 0, wsdl, 0, memoryStream.Length);
      } else {
        wsdl = memoryStream.GetBuffer();
      }

      return wsdl;
   }
	}
}
