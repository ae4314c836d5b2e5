using System;

namespace NORRIZO.WSDiscovery.Server
{
	/// <summary>
	/// An attriute used to annotate classes that provide implementations of IWebService, LocationAttribute can only be stated once.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class LocationAttribute : Attribute
	{
		
		/// <summary>
		/// A default constructor that sets the Uri to null;
		/// </summary>
		public LocationAttribute()
		{ }

		/// <summary>
		/// A constructor that takes a string parameter. This will be used to create a Uri for the annotated class.
		/// </summary>
		/// <param name="uri">The string using which the Uri for the annotated class is created.</param>
		public LocationAttribute(string uri)
		{
			// new Uri throws on a null, malformed or relative string. Attribute constructors run
			// when the attribute is read through reflection, so the error appears there.
			this.uri = new Uri(uri);
		}

		/// <summary>
		/// Stays null when the parameterless constructor is used.
		/// </summary>
		private Uri uri;

		/// <summary>
		/// A property that holds a reference to the Uri for the annotated class.
		/// </summary>
		public Uri Uri
		{
			get
			{
				return uri;
			}
		}
	}
}
