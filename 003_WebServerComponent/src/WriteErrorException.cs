/*
 * Exception type with default, message and message-plus-inner-exception constructors.
 */
using System;

namespace NORRIZO.WebServer {
	public class WriteErrorException: Exception {
		public WriteErrorException(): base() {
		}

		public WriteErrorException(string message): base(message) {
		}

		public WriteErrorException(string message, Exception innerException): base(message, innerException) {
		}
	}
}
