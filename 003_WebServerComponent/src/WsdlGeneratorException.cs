namespace NORRIZO.WebServer
{
	using System;

	/// <summary>
	/// Exception thrown when a WSDL document can't be generated
	/// </summary>
	public class WsdlGeneratorException : Exception
	{
		public WsdlGeneratorException()
		{
		}

		public WsdlGeneratorException(string message) : base(message)
		{
		}

		/// <summary>
		/// Keeps the underlying failure as InnerException, so its cause and stack trace stay
		/// available.
		/// </summary>
		public WsdlGeneratorException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
