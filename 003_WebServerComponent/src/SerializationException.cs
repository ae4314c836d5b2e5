/*
 * Exception type with default, message and message-plus-inner-exception constructors.
 */
using System;

namespace NORRIZO.WebServer {
	public class SerializationException: Exception {
		public SerializationException(): base() {
		}

		public SerializationException(string message): base(message) {
		}

		public SerializationException(string message, Exception innerException): base(message, innerException) {
		}
	}
}
