using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Web;
using System.Web.Services;

namespace NORRIZO.WebServer
{
	/// <summary>
	/// Helper methods that map CLR types to WSDL type names.
	/// </summary>
	public sealed class WsdlGenerator
	{
		// Static class cannot be instantiated
		private WsdlGenerator()
		{
		}
		
		/// <summary>
		/// This function is tailored for webservice generation,
		/// depends on the current state of the standard
		/// </summary>
		/// <remarks>
		/// <para>This method does not decide where to ruppture and where to add an 's' as a prefix</para>
		/// <para>The reason is, that the name space of <see cref="Type"/> used in a webservice is not
		/// specifed by <see cref="Type"/> and is in consequence the <b>Prefix</b> is absolutely
		/// user space.</para>
		/// <para>If you want to use this method for anything else, you will risk
		/// the implementation detail of favoring the <see cref="SchemaType"/> "String" over
		/// the mamber of <see cref="XmlSchemaType"/> which may result in the method returning
		/// "String" instead of "string" for an an input of <see cref="String" type="CLR Type"/>
		/// </para>
		/// </remarks>
		/// <example>
		/// <para>ClrTypeToWsdlType(<see cref="String" type="CLR Type"/> ,false) returns "string"</para>
		/// <para>ClrTypeToWsdlType(<see cref="String" type="CLR Type"/> ,true) returns "String"</para>
		/// </example>
		public static string ClrTypeToWsdlType(Type type, bool capitalized)
		{
			//only return values
			if (type.Equals(typeof(string))) 
			{
				if (!capitalized)
					return "string";
				else
					return "String";
			}
			if (type.Equals(typeof(int))) 
			{
				if (!capitalized)
					return "int";
				else
					return "Int";
			}
			if (type.Equals(typeof(uint))) 
			{
				if (!capitalized)
					return "unsignedInt";
				else
					return "UnsignedInt";
			}
			if (type.Equals(typeof(bool))) 
			{
				if (!capitalized)
					return "boolean";
				else
					return "Boolean";
			}
			if (type.Equals(typeof(long))) 
			{
				if (!capitalized)
					return "long";
				else
					return "Long";
			}
			if (type.Equals(typeof(ulong))) 
			{
				if (!capitalized)
					return "unsignedLong";
				else
					return "UnsignedLong";
			}
			// XSD byte is signed, so byte maps to unsignedByte and sbyte to byte.
			if (type.Equals(typeof(byte))) 
			{
				if (!capitalized)
					return "unsignedByte";
				else
					return "UnsignedByte";
			}
			if (type.Equals(typeof(sbyte)))
			{
				if (!capitalized)
					return "byte";
				else
					return "Byte";
			}
			if (type.Equals(typeof(char)))
			{
				if (!capitalized)
					return "char";
				else
					return "Char";
			}
			if (type.Equals(typeof(decimal))) 
			{
				if (!capitalized)
					return "decimal";
				else
					return "Decimal";
			}
			if (type.Equals(typeof(double))) 
			{
				if (!capitalized)
					return "double";
				else
					return "Double";
			}
			if (type.Equals(typeof(float))) 
			{
				if (!capitalized)
					return "float";
				else
					return "Float";
			}
			if (type.Equals(typeof(short))) 
			{
				if (!capitalized)
					return "short";
				else
					return "Short";
			}
			if (type.Equals(typeof(ushort))) 
			{
				if (!capitalized)
					return "unsignedShort";
				else
					return "UnsignedShort";
			}
			if (type.Equals(typeof(DateTime))) 
			{
				if (!capitalized)
					return "dateTime";
				else
					return "DateTime";
			}
			if(type.IsArray)
			{
				// byte[] is one base64Binary value rather than an array of bytes.
				if (type.GetElementType().Equals(typeof(byte))) 
				{
					if (!capitalized)
						return "base64Binary";
					else
						return "Base64Binary";
				}
			}
			// Unmapped types yield the empty string, never null; callers take that to mean a type
			// of their own must be described.
			return String.Empty;
		}

		/// <summary>
		/// Returns the WSDL type name ("ArrayOf..." once per array rank) for an array type.
		/// </summary>
		public static string ArrayTypeToWsdlType(Type arrayType)
		{
			string arrayTypeName;
			
			// Each jagged rank adds "[]" to the name, so every two removed characters count one
			// rank: Int32[][] becomes Int32 with (9 - 5) / 2 = 2 ranks.
			arrayTypeName = arrayType.Name.Replace("[]", "");
			int paramCount = (arrayType.Name.Length - arrayTypeName.Length) / 2;
			arrayTypeName = WsdlGenerator.NormalizeGenericTypeName(arrayTypeName);
			
			Type elementType = null;
			// Type.GetType with a name that is not assembly-qualified only searches the calling
			// assembly and mscorlib; an unresolved element type keeps its CLR name, e.g.
			// ArrayOfCustomer.
			if (arrayType.Namespace != null)
				elementType = Type.GetType(arrayType.Namespace + "." + arrayTypeName) ;
				
			if (elementType != null) 
			{
				// The capitalized form is used, so int[][] gives ArrayOfArrayOfInt.
				string resolvedType = WsdlGenerator.ClrTypeToWsdlType(elementType, true) ;
				if ( (resolvedType != null) && (resolvedType.Length>0) )
					arrayTypeName = resolvedType;
			}

			// Convert multidimensional arrays
			for (int i=0; i < paramCount; i ++)
			{
				arrayTypeName = "ArrayOf"+arrayTypeName;
			}

			return arrayTypeName;
		}

		// Replaces the generic arity marker, so the name can be used in WSDL
		public static string NormalizeGenericTypeName(string typeName)
		{
			// List`1 becomes List__1, since a backtick is not allowed in an XML name.
			return typeName.Replace("`", "__");
		}		
	}
}
