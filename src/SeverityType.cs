namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Critical or normal fix
    /// </summary>
    public enum SeverityType
    {
        /// <summary>
        /// Critical Fix
        /// </summary>
        Critical,
        /// <summary>
        /// Normal Fix
        /// </summary>
        Normal
    }
}
