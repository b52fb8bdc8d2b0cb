using System;
using System.Runtime.Serialization;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using JaldeMex.SesuBrick.DAD;

namespace JaldeMex.SesuBrick.DAD
{
  /// <summary>
  /// Thrown if no Internet connection avalable for the operation.
  /// </summary>
  [Serializable()]
  public class NoConnectionException : Exception
  {
    /// <summary>
    /// Hostname of the server that could not be connected to.
    /// </summary>
    public string Server { get; private set; }

    /// <summary>
    /// Creates a new NoConnectionException with default values.
    ///
    /// Consumers should create NoConnectionException with more
    /// relevant exception information. 
    /// </summary>
    public NoConnectionException() { }

    /// <summary>
    /// Creates a new NoConnectionException with a hostname and
    /// InnerException
    /// </summary>
    /// <param name="server">Hostname of the server that could not be connected to.</param>
    /// <param name="exception">Inner exception.</param>
    public NoConnectionException(string server, System.Exception exception) : base(server + StringTable.GetString13(), exception)
    {
      // Keep Server set so catch blocks can read the host directly instead of parsing it out of
      // the message, which has a fixed suffix appended.
      Server = server;
    }

    /// <summary>
    /// Creates a new NoConnectionException with a hostname
    /// </summary>
    /// <param name="server">Hostname of the server that could not be connected to.</param>
    public NoConnectionException(string server) : base(server + StringTable.GetString13())
    {
      // Same as the constructor above but without an inner exception. The message is the server
      // name followed by the shared suffix, so a null server gives only the suffix.
      Server = server;
    }

    /// <summary>
    /// Exception constructor to allow remoting serilisation
    /// </summary>
    /// <param name="serializationInfo">serializationInfo</param>
    /// <param name="streamingContext">streamingContext</param>
    protected NoConnectionException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { Server = serializationInfo.GetString(nameof(Server)); }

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
