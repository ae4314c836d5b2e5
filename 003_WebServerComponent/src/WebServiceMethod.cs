using System;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Xml.Schema;

namespace NORRIZO.WebServer
{
	#region WebServiceMethod class
	/// <summary>
	/// Represents a single web service method.
	/// </summary>
	public class WebServiceMethod : System.MarshalByRefObject
	{
		private MethodInfo methodInfo;
		// True if it's really a webservice method
		// ie. has the WebMethodAttribute set
		private bool initialized = false;

		/// <summary>
		/// Instantiate a new WebServiceMethod object.
		/// </summary>
		/// <param name="methodInfo">MethodInfo of the web service method.</param>
		public WebServiceMethod(MethodInfo methodInfo)
		{
			this.methodInfo = methodInfo;

			// Inherited attributes count too, and the is test also accepts subclasses of
			// WebMethodAttribute.
			foreach (object attribute in methodInfo.GetCustomAttributes(true))
			{
				if (attribute is WebMethodAttribute)
				{
					initialized = true;
					break;
				}
			}
		}

		/// <summary>
		/// True if this WebServiceMethod is really a webservice method.
		/// </summary>
		public bool IsInitialized
		{
			get
			{	
				return initialized;
			}
		}

		/// <summary>
		/// Returns the originating methods name as a string.
		/// </summary>
		public override string ToString()
		{
			return methodInfo.Name;
		}

		private static Type RefTypeDereffed(Type refType)
		{
			return refType.GetElementType();
		}

		/// <summary>
		/// Deserializes parameters for a method call, using an already
		/// constructed XmlReader object (ie. reading from an XML document).
		/// </summary>
		/// <param name="reader">An XmlReader object that is used for deserialization.</param>
		/// <returns>An array of objects that can be used when calling this method on an
		/// instance of a web service.</returns>
		public object[] DeserializeParameters(XmlReader reader)
		{
			// Prepare the resulting array
			object[] parameters = new object[methodInfo.GetParameters().Length];
			
			// If not parameters to deserialize just return the empty array
			if (reader.IsEmptyElement)
				return parameters;

			// Start the deserialization
			int paramIndex;
			// mode is the index of the next parameter expected while elements arrive in
			// declaration order; -1 means that order broke, and from then on every element is
			// looked up by name. For parameters (a, b, c) sent as a, c, b: a takes 0 and mode
			// becomes 1; c is not b, so mode turns -1 and the search finds 2; b is then found at
			// 1.
			int mode = 0 ; // better to be right sometimes then never
			
			// Save name and namespace of element, 
			// because ReadStartElement() advances the parser !
			string methodName = reader.LocalName ;
			string methodNamespace = reader.NamespaceURI ;

			try
			{
				// The reader must stand on the method's start element; an empty one already
				// returned an array of nulls.
				reader.ReadStartElement(); // Move to first argument
				reader.MoveToContent();
				
				// Currently it's not checked, if there are the right amount of children, 
				// but it should be checked sometime.
				while( ! ( reader.LocalName.Equals(methodName)
						&& ( reader.NodeType == XmlNodeType.EndElement )
						&& ( reader.NamespaceURI.Equals(methodNamespace) ) ) )
				{
					// Nothing else in this loop moves the reader, so it only ends if
					// DeserializeObject consumes the whole parameter element. A repeated element
					// overwrites the earlier value, and a parameter that never appears stays null.
					paramIndex = -1;
					// check if mode is 'param stream', which means you can assume
					// that the indicies are given in a row.
					if (mode != -1)
					{
						// set param index to the current, if within bounds
						if ( (mode < methodInfo.GetParameters().Length)
						  && (methodInfo.GetParameters()[mode].Name == reader.Name))
						{
							paramIndex = mode++;
						}
						else
						{
							mode = -1 ;// sadly, not consecutive params, so
									  // reset mode to 'not knowing where to look'
						}
					}

					if (mode == -1) // default behaivior (take a look at every name)
					{
						// Find this parameters index
						for(int i=0;i < methodInfo.GetParameters().Length; i++)
						{
							if (methodInfo.GetParameters()[i].Name == reader.Name)
							{
								paramIndex = i;
								break;
							}
						}
						// if paramIndex still equals -1, find no matching parameter 
						if (paramIndex == -1)
							throw new DeserializationException("Unknown parameter was used with: "+methodInfo.Name);
					}
					
					// Deserialize this parameter into the result array
					parameters[paramIndex] = Deserializer.DeserializeObject( methodInfo.GetParameters()[paramIndex].ParameterType,
																				 reader, reader.IsEmptyElement );
				}
				
				reader.ReadEndElement(); // Cursor is now where it started
			}
			catch (Exception ex)
			{
				// This also wraps the unknown-parameter exception, so callers always get this
				// outer message with the cause as the inner exception.
				throw new DeserializationException("Error while deserializing parameters of method: " +
					methodInfo.Name + " see inner exception for details.",ex);
			}
			
			return parameters;
		}

		/// <summary>
		/// Serializes any and all ref and out parameters from a 
		/// web service method call.
		/// </summary>
		/// <param name="parameters">An object array of objects which this method returned.</param>
		/// <param name="writer">An XmlWriter that's used to serialize the parameters.</param>
		
		public void SerializeOutParameters(object[] parameters, XmlWriter writer)
		{
			// parameters is indexed like GetParameters(). Ref and out values are both written, in
			// declaration order, each in an element named after the parameter.
			for(int i=0;i<parameters.Length;i++)
			{
				if (methodInfo.GetParameters()[i].ParameterType.IsByRef)
				{
					writer.WriteStartElement(methodInfo.GetParameters()[i].Name); // To make e.g. <param1>
					Serializer.SerializeObject(parameters[i],writer);
					writer.WriteEndElement();
				}
			}
		}

		/// <summary>
		/// Ref parameters count as input: only the Out flag keeps a parameter out of the request.
		/// </summary>
		private 	bool HasNonOutParameters()
		{
			foreach(ParameterInfo parameter in methodInfo.GetParameters())
			{
				if (!WebServiceMethod.IsOut(parameter))
				{
					return true;
				}
			}
			return false;
		}

		private bool HasOutOrRefParameters()
		{
			foreach(ParameterInfo parameter in methodInfo.GetParameters())
			{
				if (parameter.ParameterType.IsByRef)
				{
					return true;
				}
			}
			return false;

		}
		// Necessary, because the underlying reflection 
		// class isnt working that way.
		public static bool IsOut(ParameterInfo pi)
		{
			// Tests the Out flag alone; a ref parameter has a by-ref type but no Out flag, so it
			// is not out here.
			return ( (pi.Attributes & ParameterAttributes.Out) == ParameterAttributes.Out );
		}

		/// <summary>
		/// Outputs WSDL for this method.
		/// </summary>
		/// <param name="writer">An XmlTextWriter object which the WSDL is written to.</param>
		/// <param name="alreadyDeclared">A Hashtable of Types which already have been created int the WSDL.
		/// This parameter is updated.</param>
		/// <param name="namespaces">Instance of WsdlNamespaceManager that allows to manage WSDL namespace aliases.</param>
		/// <param name="schemas">Imported Schemas so far</param>
		public void GenerateWsdl(XmlWriter writer, Hashtable alreadyDeclared, WsdlNamespaceManager namespaces, XmlSchemaSet schemas)
		{
			// Pass 1 writes the message elements and only pushes the types they use; pass 2 writes
			// those types afterwards. The request element is closed first because pass 2 writes
			// its types beside it, not inside it.
			Stack complexTypes = new Stack();
			
			// Create request element
			writer.WriteStartElement("s","element",null);
			writer.WriteAttributeString("name",methodInfo.Name);
			writer.WriteStartElement("s","complexType",null);

			// Don't create the sequence, if there are no non-out-params
			if (HasNonOutParameters())
			{
				writer.WriteStartElement("s","sequence",null);

				foreach(ParameterInfo parameter in methodInfo.GetParameters())
				{
					if (!WebServiceMethod.IsOut(parameter))
					{
						GenerateWSDLPass1(parameter.Name,parameter.ParameterType.IsByRef?RefTypeDereffed(parameter.ParameterType):parameter.ParameterType,false,writer,complexTypes,namespaces,schemas);
					}

				}
				writer.WriteEndElement(); // sequence
			}
			writer.WriteEndElement(); // complexType
			writer.WriteEndElement(); // method element

			// This pass will create the complex types recursively
			if (complexTypes.Count > 0)
			{
				// When the caller passes the same table for every method, a type used by several
				// methods is declared only once.
				GenerateWSDLPass2(complexTypes,writer,alreadyDeclared,namespaces,schemas);
				complexTypes = new Stack();
			}

			// Create response element
			writer.WriteStartElement("s","element",null);
			writer.WriteAttributeString("name",methodInfo.Name+"Response");
			writer.WriteStartElement("s","complexType",null);

			// Don't create a sequence, if there will be no parameters
			if (!(methodInfo.ReturnType.Equals(typeof(void))) || HasOutOrRefParameters())
			{
				writer.WriteStartElement("s","sequence",null);
				
				// Add one element for the return value
				if (!methodInfo.ReturnType.Equals(typeof(void)))
				{
					// For a method Add, this writes the element AddResult inside AddResponse.
					GenerateWSDLPass1(methodInfo.Name+"Result",methodInfo.ReturnType,false,writer,complexTypes,namespaces,schemas);
				}

				// Add elements for out-/ref-parameters
				if (HasOutOrRefParameters())
				{
					foreach(ParameterInfo parameter in methodInfo.GetParameters())
					{
						if (parameter.ParameterType.IsByRef)
						{
							GenerateWSDLPass1(parameter.Name,RefTypeDereffed(parameter.ParameterType),false,writer,complexTypes,namespaces,schemas);
						}
					}
				}
				
				writer.WriteEndElement(); // sequence
			}

			writer.WriteEndElement(); // complexType
			writer.WriteEndElement(); // element

			// This pass will create the complex types recursively, if necessary
			if (complexTypes.Count > 0)
			{
				GenerateWSDLPass2(complexTypes,writer,alreadyDeclared,namespaces,schemas);
			}
		}

		private class StackElement
		{
			private string name;
			private Type type;
			public StackElement(string elementName, Type elementType)
			{
				name = elementName ;
				type = elementType;
			}
			public string ElementName 
			{
				get { return name; }
			}
			public Type ElementType 
			{
				get { return type; }
			}
		}

		/// <summary>
		/// Built-in types are referenced directly with s:; arrays, classes and enums are pushed for
		/// pass 2 and referenced through tns:, or through their registered prefix when they have
		/// their own schema.
		/// </summary>
		private static void GenerateWSDLPass1(string name, Type type, bool isArrayElement, XmlWriter writer, Stack complexTypes, WsdlNamespaceManager namespaces, XmlSchemaSet schemas)
		{
			writer.WriteStartElement("s","element",null);

			// work-around, cause .Net (at least 1.1) adds
			// minOccurs="1" sometimes, if you specify string
			// Don't assume anything ;)
			// Assumption:
			// reference type -> minOccurs = "0"
			// value type -> minOccurs = "1"
			if (type.IsValueType && !type.Equals(typeof(string))) 
				writer.WriteAttributeString("minOccurs","1");
			else
				writer.WriteAttributeString("minOccurs","0");

			if (isArrayElement)
				writer.WriteAttributeString("maxOccurs","unbounded");
			else
				writer.WriteAttributeString("maxOccurs","1");
			writer.WriteAttributeString("name",name);
			
			string typeName = WsdlGenerator.ClrTypeToWsdlType(type,false);
			// Checked before IsArray, so byte[] becomes s:base64Binary and is never pushed as an
			// array type.
			if ( (typeName != null) && (typeName.Length > 0) )
			{
				writer.WriteAttributeString("type","s:"+typeName);
			}
			else if (type.IsArray)
			{
				string wsdlType = WsdlGenerator.ArrayTypeToWsdlType(type);
				complexTypes.Push(new StackElement(wsdlType,type));
				writer.WriteAttributeString("type","tns:"+wsdlType);
			}
			else if (type.IsClass || type.IsAnsiClass || type.IsEnum)
			{
				complexTypes.Push(new StackElement(type.Name,type));

				string referencedType;
				if (namespaces.TryGetReferencedTypeForTypeWithCustomSchema(type, out referencedType))
				{
					writer.WriteAttributeString("type", referencedType);
				}
				else
				{
					writer.WriteAttributeString("type","tns:"+WsdlGenerator.NormalizeGenericTypeName(type.Name));
				}
			}
			else
			{
				throw new WsdlGeneratorException("Unknown type: "+type.ToString());
			}
			writer.WriteEndElement(); // element
		}

		/// <summary>
		/// Works through the stack until it is empty. Member types found on the way are pushed onto
		/// the same stack, so nested types need no recursion. A type is marked declared before the
		/// next pop, so a class that contains itself is written only once.
		/// </summary>
		private static void GenerateWSDLPass2(Stack complexTypes, XmlWriter writer, Hashtable alreadyDeclared, WsdlNamespaceManager namespaces, XmlSchemaSet schemas)
		{
			while (complexTypes.Count > 0)
			{
				StackElement element = (StackElement) complexTypes.Pop();

				if (!alreadyDeclared.ContainsKey(element.ElementType.ToString()))
				{
					if (element.ElementType.IsEnum)
					{
						// create new <s:simpleType name="wsdlTypeName">
						writer.WriteStartElement("s","simpleType",null);
						writer.WriteAttributeString("name", element.ElementName);
						// towards restrictions creation
						writer.WriteStartElement("s","restriction",null);
						writer.WriteAttributeString("base","s:string");
						// towards enumeration values creation
						foreach(string enumValue in Utilities.enumGetNames(element.ElementType)) 
						{
							writer.WriteStartElement("s", "enumeration",null);
							writer.WriteAttributeString("value",enumValue);
							writer.WriteEndElement(); // s:enumeration
						}
						// back from enumeration values creation
						writer.WriteEndElement(); // s:restriction
						// back from restictions creation
						writer.WriteEndElement(); // s:simpleType
					}
					else if (! namespaces.TypeHasCustomSchema(element.ElementType) )
					{
						// Make an xsd:complexType for the stack element
						writer.WriteStartElement("s","complexType",null);
						writer.WriteAttributeString("name",WsdlGenerator.NormalizeGenericTypeName(element.ElementName));

						// Make an xsd:sequence, which will contain the properties and fields as elements 
						writer.WriteStartElement("s","sequence",null);

						string typeName;

						if (element.ElementType.IsArray)
						{
							if (element.ElementType.GetElementType().IsArray)
							{
								// For int[][] the outer type is ArrayOfArrayOfInt, and its single
								// item element is named ArrayOfInt, which pass 1 pushes as the
								// inner array type.
								typeName = WsdlGenerator.ArrayTypeToWsdlType(element.ElementType.GetElementType());
							}
							else
							{
								typeName = WsdlGenerator.ClrTypeToWsdlType(element.ElementType.GetElementType(),false);
								if ( (typeName == null) || (typeName.Length == 0) )
									typeName = element.ElementType.GetElementType().Name;
							}

							GenerateWSDLPass1(typeName,element.ElementType.GetElementType(),true,writer,complexTypes,namespaces,schemas);
						}
						else if (element.ElementType.IsClass || element.ElementType.IsAnsiClass)
						{
							foreach(FieldInfo f in element.ElementType.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
							{
								GenerateWSDLPass1(f.Name,f.FieldType,false,writer,complexTypes,namespaces,schemas);
							}

							foreach(PropertyInfo p in element.ElementType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
							{
								GenerateWSDLPass1(p.Name,p.PropertyType,false,writer,complexTypes,namespaces,schemas);
							}
						}

						writer.WriteEndElement(); // sequence
						writer.WriteEndElement(); // complexType
					}

					// Types with a custom schema get no definition here but are still marked,
					// since their schema comes from their provider.
					alreadyDeclared.Add(element.ElementType.ToString(),true);
				}
			}
		}

		// Sets up the <s:import namespace="" /> entry and makes a new xml namespace alias for the namespace
		static private XmlQualifiedName GenerateWSDLCustomSerializationClass(Type elementType, XmlSchemaSet schemas)
		{
			// Only the first XmlSchemaProviderAttribute is used. Its public static method gets the
			// schema set and returns the type's qualified name; null when the attribute or the
			// method is missing.
			XmlSchemaProviderAttribute[] attributes = (XmlSchemaProviderAttribute[]) elementType.GetCustomAttributes(typeof(XmlSchemaProviderAttribute),true);

			// elementType implements IXmlSerializable and has an XmlSchemaProviderAttribute
			if ( (attributes != null) && (attributes.Length > 0) )
			{
				MethodInfo method = elementType.GetMethod(attributes[0].MethodName,BindingFlags.Public | BindingFlags.Static);
				if (method != null)
				{
					// Success
					return (XmlQualifiedName)(method.Invoke(null, new object[] { schemas }));
				}
			}
			return null;
		}

		static private void ClassCollectCustomNamespaces(Type type, WsdlNamespaceManager namespaces, XmlSchemaSet schemas, Hashtable processedTypes)
		{
			// Simple and Enum types are no custom types, just skip!
			if (Utilities.IsBuildInType(type))
				return ;

			if 	(type.IsClass || type.IsAnsiClass)
			{
				// Skipping types already seen makes cyclic member references end.
				if (processedTypes.ContainsKey(type))
					return ;

				processedTypes.Add(type, null);

				XmlQualifiedName schemaType;
				// type is IXmlSerializable -> inspect XmlSchemaProvider-Attribute
				if (Utilities.ImplementsInterface(type, "IXmlSerializable")) 
				{
					// An IXmlSerializable type describes itself: its members are not walked, and
					// without a working schema provider, generation fails.
					schemaType = GenerateWSDLCustomSerializationClass(type, schemas);
					if (schemaType != null)
					{
						namespaces.AddTypeWithCustomSchema(type, schemaType);
						return ;
					}
					else
					{
						throw new SerializationException("Type " + type.ToString() + " implements IXmlSerializable but does not provide a valid XmlSchemaProvider Attribute");
					}
				}
					
				//Type does not implement IXmlSerializable -> inspect XmlRootAttribute
				XmlRootAttribute[] attributes = (XmlRootAttribute[]) type.GetCustomAttributes(typeof(XmlRootAttribute),true);

				// There are one or more XmlRoot attributes
				if ( (attributes != null) && (attributes.Length > 0) )
				{
					namespaces.GenerateNamespace(attributes[0].Namespace);
				}
			
				// Inspect fields
				foreach(FieldInfo f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
				{
					ClassCollectCustomNamespaces(f.FieldType,namespaces,schemas,processedTypes);
				}
					
				// Inspect properties
				foreach(PropertyInfo p in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
				{
					ClassCollectCustomNamespaces(p.PropertyType,namespaces,schemas,processedTypes);
				}

			}
		}

		/// <summary>
		/// Get all referenced XML namespaces and put it into namespaces
		/// </summary>
		/// <param name="namespaces">namespace manager object which collects all names</param>
		public void CollectCustomNamespaces(WsdlNamespaceManager namespaces, XmlSchemaSet schemas)
		{
			// A fresh table per call, so types are only skipped within this one method.
			CollectCustomNamespaces(namespaces, schemas, new Hashtable());
		}

		/// <summary>
		/// Get all referenced XML namespaces from the return value and all parameters of this WebServerMethod 
		/// </summary>
		/// <param name="namespaces">namespace manager object which collects all names</param>
		private void CollectCustomNamespaces(WsdlNamespaceManager namespaces, XmlSchemaSet schemas, Hashtable processedTypes)
		{
			ClassCollectCustomNamespaces(methodInfo.ReturnType, namespaces, schemas, processedTypes);
			foreach(ParameterInfo p in methodInfo.GetParameters())
			{
				ClassCollectCustomNamespaces(p.ParameterType,namespaces, schemas, processedTypes);
			}
		}

		/// <summary>
		/// Invokes this web service method.
		/// </summary>
		/// <param name="instance">Instance of the web service this method belongs to.</param>
		/// <param name="parameters">Object array of input parameters for the method.</param>
		/// <returns></returns>
		public object Invoke(object instance, object[] parameters)
		{
			// MethodInfo.Invoke writes ref and out results back into parameters, which
			// SerializeOutParameters then reads. Exceptions from the method arrive wrapped in
			// TargetInvocationException.
			return methodInfo.Invoke(instance, parameters);
		}

	}
	#endregion
}
