/*
 * Plain Exception subclass whose three constructors pass an optional message and inner exception
 * unchanged to the base class.
 */
using System;

namespace NORRIZO.WebServer
{
	public class InvalidServiceException : Exception
	{
		public InvalidServiceException()
			: base()
		{ }

		public InvalidServiceException(string message)
			: base(message)
		{ }

		public InvalidServiceException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
