using System;
using System.Runtime.Serialization;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Thrown when an unknown exception happens.
    /// </summary>
    [Serializable()]
    public class UnknownSesuException : Exception
    {
        /// <summary>
        /// Thrown when an unknown exception happens.
        /// </summary>
        /// <param name="message">Message of exception.</param>
        public UnknownSesuException(string message) : base(message) { }

        /// <summary>
        /// Creates a new UnknownSesuException with default values.
        ///
        /// Consumers should create UnknownSesuException with more
        /// relevant exception information. 
        /// </summary>
        public UnknownSesuException() { }

        /// <summary>
        /// Creates a new UnknownSesuException with supplied inner exception.
        /// </summary>
        /// <param name="exception">Inner exception.</param>
        public UnknownSesuException(Exception exception) : base(StringTable.GetString39(), exception) { }

        /// <summary>
        /// Creates a new UnknownSesuException with supplied inner exception and messages.
        /// </summary>
        /// <param name="message">Message of exception.</param>
        /// <param name="exception">Inner exception.</param>
        public UnknownSesuException(string message, Exception exception) : base(message, exception) { }

        /// <summary>
        /// Exception constructor to allow remoting serilisation
        /// </summary>
        /// <param name="serializationInfo">serializationInfo</param>
        /// <param name="streamingContext">streamingContext</param>
        protected UnknownSesuException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

    }
}
