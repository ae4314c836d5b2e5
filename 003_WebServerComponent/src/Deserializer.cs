namespace NORRIZO.WebServer
{
	using System;
	using System.Collections;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Reflection;
	using System.Globalization;

	/// <summary>
	/// Reads what the <c>Serializer</c> writes: the counterpart used for the parameters of a web method call.
	/// </summary>
	class Deserializer 
	{
		/// <summary>
		/// Reads the element the reader stands on, as a whole, and returns its value.
		/// </summary>
		/// <param name="type">Type of the value, ref types are dereferenced</param>
		/// <param name="reader">Reader positioned on the start tag of the element</param>
		/// <param name="isEmpty">True if the element is empty, which gives null or the default value</param>
		/// <returns>The value read</returns>
		internal static object DeserializeObject(Type type, XmlReader reader, bool isEmpty) 
		{
			object o = null;

			if (type.IsByRef)
			{
				type = type.GetElementType();
			}

			if (isEmpty)
			{
				// An empty element has no content to read, so Read only steps past it. Reference
				// types stay null and value types get their default, e.g. 0 for int.
				reader.Read();

				if (type.IsValueType)
				{
					o = Activator.CreateInstance(type);
				}
			}
			else if (type.Equals(typeof(string)))
			{
				o = reader.ReadElementContentAsString();
			}
			else if (type.IsArray) 
			{
				o = DeserializeArray(type, reader);
			}
			else if (type.IsEnum) 
			{
				o = Enum.Parse(type, reader.ReadElementContentAsString().Trim());
			}
			else if (Utilities.IsBuildInType(type)) 
			{
				o = DeserializeBuildIn(type, reader.ReadElementContentAsString().Trim());
			}
			else if (type.IsClass || type.IsAnsiClass) 
			{ 
				o = DeserializeClass(type, reader);
			}
			else 
			{
				throw new DeserializationException("Don't know how to deserialize: " + type.ToString());
			}

			// Skips whitespace so the caller's loop sees the next sibling element or the parent's
			// end tag in NodeType.
			reader.MoveToContent();
			return o;
		}

		private static object DeserializeArray(Type type, XmlReader reader) 
		{
			// A byte array is one base64 text element, not one child element per item.
			if (type.GetElementType().Equals(typeof(byte)))
			{
				return Convert.FromBase64String(reader.ReadElementContentAsString());
			}

			ArrayList items = new ArrayList();

			reader.ReadStartElement();
			reader.MoveToContent();

			// Each child element is one item, and its name is not checked.
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				items.Add(DeserializeObject(type.GetElementType(), reader, reader.IsEmptyElement));
			}

			reader.ReadEndElement();

			// Passing the element type gives a typed array, e.g. int[] rather than object[].
			return items.ToArray(type.GetElementType());
		}

		private static object DeserializeBuildIn(Type type, string text) 
		{
			if (type == typeof(DateTime))
			{
				// Local mode converts the parsed time to local time.
				return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Local);
			}

			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}

		private static object DeserializeClass(Type type, XmlReader reader) 
		{
			object o = Activator.CreateInstance(type);

			// An IXmlSerializable type reads its own element, so the member loop below is skipped.
			if (Utilities.ImplementsInterface(type, "IXmlSerializable"))
			{
				((IXmlSerializable) o).ReadXml(reader);
				return o;
			}

			reader.ReadStartElement();
			reader.MoveToContent();

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				string name = reader.LocalName;
				// Members are matched by the child's local name, case-sensitively, and a public
				// field wins over a property of the same name.
				FieldInfo fieldInfo = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
				PropertyInfo propertyInfo = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);

				// Public fields
				if (fieldInfo != null)
				{
					fieldInfo.SetValue(o, DeserializeObject(fieldInfo.FieldType, reader, reader.IsEmptyElement));
				}
				// Public properties, read-only ones are read and left as they are
				else if (propertyInfo != null)
				{
					// The value is read even when the property cannot be written, so the reader
					// still moves past the element.
					object value = DeserializeObject(propertyInfo.PropertyType, reader, reader.IsEmptyElement);

					if (propertyInfo.CanWrite)
					{
						propertyInfo.SetValue(o, value, null);
					}
				}
				else
				{
					throw new DeserializationException("Unknown member " + name + " of " + type.ToString());
				}
			}

			reader.ReadEndElement();

			return o;
		}
	}
}
