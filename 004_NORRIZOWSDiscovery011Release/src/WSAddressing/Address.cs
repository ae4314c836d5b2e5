using System;

namespace NORRIZO.WSAddressing
{
	/// <summary>
	/// The address of an endpoint reference
	/// </summary>
	public class Address
	{
		private Uri value;

		/// <summary>
		/// Constructor for an empty address
		/// </summary>
		public Address()
		{ }

		/// <summary>
		/// The address as an URI
		/// </summary>
		public Uri Value
		{
			get { return value; }
			set { this.value = value; }
		}
	}
}
