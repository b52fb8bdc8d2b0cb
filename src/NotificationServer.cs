namespace JaldeMex.SesuBrick.DAD
{
	/// <summary>
	/// Enumerates indend notification servers
	/// </summary>
    public enum NotificationServer
    {
		/// <summary>
		/// Production notification server
		/// </summary>
        Production,

        /// <summary>
        /// Preproduction notification server
        /// </summary>
        Preproduction,

        /// <summary>
        /// Has Production notification server, but using TLS 1.0
        /// </summary>
        SupportingTls10,

        /// <summary>
        /// Notification server obtained from registry
        /// </summary>
        FromRegistry,

    }
}
