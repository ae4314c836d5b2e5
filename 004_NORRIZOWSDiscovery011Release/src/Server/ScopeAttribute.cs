using System;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// An attriute used to annotate classes that provide implementations of IWebService, ScopeAttribute can be stated more than once.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public sealed class ScopeAttribute : Attribute
	{
		/// <summary>
		/// A constructor that takes a string parameter. This will be used to create a ServiceScope for the annotated class.
		/// </summary>
		/// <param name="scope">The string using which the ServiceScope for the annotated class is created.</param>
		public ScopeAttribute(string scope)
		{
			// The string must be an absolute URI, or new Uri throws when the attribute is read.
			this.scope = new ServiceScope(new Uri(scope));
		}

		/// <summary>
		/// Holds one scope per attribute. AllowMultiple lets a class declare several.
		/// </summary>
		private ServiceScope scope;

		/// <summary>
		/// A property of a ServiceScope that holds a reference to the service scope for the annotated class.
		/// </summary>
		public ServiceScope Scope
		{
			get
			{
				return scope;
			}
		}
	}
}
