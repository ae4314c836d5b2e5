using System;
using System.Xml;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// Use TypeAttribute to tag your service as a discoverable service
	/// </summary>
	/// <example>
	/// <code>
	/// [Type("StockTicker", "http://schemas.example/StockTicker/Types/")]
	/// public class StockTicker : Service
	/// { }
	/// </code>
	/// </example>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public sealed class TypeAttribute : Attribute
	{
		private ServiceType type;
		
		/// <summary>
		/// The private constructor ensures every instance gets a type from a name.
		/// </summary>
		private TypeAttribute()
		{
		}

		/// <summary>
		/// Constructor for TypeAttribute
		/// </summary>
		/// <param name="name">The local name of the service type</param>
		/// <param name="ns">The namespace of the service type</param>
		public TypeAttribute(string name, string ns)
		{
			// AllowMultiple is set, so one class may carry several of these, each adding one
			// service type.
			type = new ServiceType(name, ns);
		}

		/// <summary>
		/// Constructor for TypeAttribute
		/// </summary>
		/// <param name="name">The xml qualified name of the service type</param>
		public TypeAttribute(string name)
		{
			// The whole string becomes the local name, with no namespace given.
			type = new ServiceType(new XmlQualifiedName(name));
		}

		/// <summary>
		/// The service type derived from the attribute
		/// </summary>
		public ServiceType Type
		{
			get { return type; }
		}
	}
}
