/*
 * Exception type in the PopBugs namespace, marked serializable, with the usual parameterless,
 * message, inner-exception and serialization constructors.
 */
using System;


namespace PopBugs {
    [Serializable]
    public class InvalidDataException : Exception {
        public InvalidDataException() {
        }

        public InvalidDataException(string message) : base(message) {
        }

        public InvalidDataException(string message, Exception inner)
            : base(message, inner) {
        }

        protected InvalidDataException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {
        }
    }
}
