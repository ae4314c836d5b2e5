/*
 * Plain Exception subclass whose three constructors pass an optional message and inner exception
 * unchanged to the base class.
 */
using System;

namespace NORRIZO.WebServer
{
	public class DeserializationException : Exception
	{
		public DeserializationException()
			: base()
		{ }

		public DeserializationException(string message)
			: base(message)
		{ }

		public DeserializationException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
