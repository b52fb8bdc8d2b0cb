namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Enumeration with values indicating platform on which updates are running
    /// </summary>
    public enum Platform
    {
        /// <summary>
        /// Used primarily for bricks, which have other PDEs to run (like CSVG4 and SEMGR on Windows 32bit)
        /// </summary>
        Windows32Bit,

        /// <summary>
        /// Used primarily for bricks, which have other PDEs to run (like CSVG4 and SEMGR on Windows 64bit)
        /// </summary>
        Windows64Bit,

        /// <summary>
        /// Automatically detects the OS type and returns all updates for that OS.
        /// </summary>
        DetectAutomatically,
    }
}
