using System;
using System.Runtime.Serialization;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Thrown when wrong server url given .
    /// </summary>
    [Serializable()]
    public class WrongServerUrlException : Exception
    {
        /// <summary>
        /// Hostname of the server that could not be connected to.
        /// </summary>
        public string Server { get; private set; }

        /// <summary>
        /// Create a new WrongServerUrlException with specific server
        /// </summary>
        /// <param name="server">Wrong server</param>
        public WrongServerUrlException(string server) : base(server + StringTable.GetString14()){Server = server;  }

        /// <summary>
        /// Creates a new WrongServerUrlException with default values.
        /// 
        /// Consumers should create WrongServerUrlException with more
        /// relevant exception information. 
        /// </summary>
        public WrongServerUrlException():base() { }

        /// <summary>
        /// Creates a new WrongServerUrlException with supplied inner exception and messages.
        /// </summary>
        /// <param name="message">Message of exception.</param>
        /// <param name="exception">Inner exception.</param>
        public WrongServerUrlException(string message, Exception exception) : base(message, exception) { }

        /// <summary>
        /// Exception constructor to allow remoting serilisation
        /// </summary>
        /// <param name="serializationInfo">serializationInfo</param>
        /// <param name="streamingContext">streamingContext</param>
        protected WrongServerUrlException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { Server = serializationInfo.GetString(nameof(Server)); }

        /// <summary>
        /// overiding the GetObjectData of Exception to allow remoting serilaisation
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(Server), Server);
        }
    }
}
