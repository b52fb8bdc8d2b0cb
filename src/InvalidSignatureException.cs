using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Class defining an exception thrown when a signature check fail.
    /// </summary>
    [Serializable]
    public class InvalidSignatureException : Exception
    {
        /// <summary>
        /// Constructor of a new instance of <see cref="InvalidSignatureException"/>.
        /// </summary>
        /// <param name="expectedSignature">The expected signature.</param>
        /// <param name="calculatedSignature">The signature calculated.</param>
        /// <param name="exception">The exception thrown (if any).</param>
        public InvalidSignatureException(
            string expectedSignature,
            string calculatedSignature,
            Exception exception)
            : base("Calculated Signature is " + calculatedSignature + " instead of " + expectedSignature, exception)
        {
            // These two values go into both the message and the properties. If either is null,
            // string concatenation turns it into an empty string in the message.
            this.ExpectedSignature = expectedSignature;
            // Only this constructor sets the signature properties; the other constructors leave
            // both null.
            this.CalculatedSignature = calculatedSignature;
        }

        /// <summary>
        /// Creation of Invalid signature exception with message
        /// </summary>
        /// <param name="message">Message to display as part of exception</param>
        public InvalidSignatureException(string message) 
            : base(message) 
        {}

        /// <summary>
        /// Creation of Invalid signature exception with message and exception
        /// </summary>
        /// <param name="message">Message to display as part of exception</param>
        /// <param name="exception">Inner exception</param>
        public InvalidSignatureException(string message, Exception exception) 
            : base(message, exception) 
        {}

        /// <summary>
        /// Creation of Invalid signature exception
        /// </summary>
        public InvalidSignatureException() 
            : base() 
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSignatureException"/> class.
        /// </summary>
        /// <param name="serializationInfo">Serialization info</param>
        /// <param name="streamingContext">Streaming context</param>
        protected InvalidSignatureException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
            ExpectedSignature = serializationInfo.GetString(nameof(ExpectedSignature));
            CalculatedSignature = serializationInfo.GetString(nameof(CalculatedSignature));
        }

        /// <summary>
        /// Populates the serialization info with the data of this exception.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ExpectedSignature), ExpectedSignature);
            info.AddValue(nameof(CalculatedSignature), CalculatedSignature);
        }

        /// <summary>
        /// Gets the expected signature.
        /// </summary>
        public string ExpectedSignature { get; private set; }

        /// <summary>
        /// Gets the calculated signature.
        /// </summary>
        public string CalculatedSignature { get; private set; }
    }
}
