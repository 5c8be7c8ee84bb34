/*
 * Signals malformed JSON as a FormatException subtype. It is serializable, and the protected
 * constructor rebuilds the exception from serialized data.
 */
using System;

namespace Cobalt.Net
{
	[Serializable]
	public class InvalidJsonException : FormatException
	{
		public InvalidJsonException() : base() { }
		public InvalidJsonException(string message) : base(message) { }
		public InvalidJsonException(string message, Exception inner) : base(message, inner) { }
		protected InvalidJsonException(System.Runtime.Serialization.SerializationInfo info,
		  System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
