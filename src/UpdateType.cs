namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Enumerates possible update types
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// UpdateType is not supplied for this file, or is not known.
        /// </summary>
        Unknown,

        /// <summary>
        /// Single file need to be downloaded and installed (and of course restart)
        /// </summary>
        SingleFile,

        /// <summary>
        /// Files that need to be [possibly partially] downloaded to local system, and synced
        /// </summary>
        FileSync,

        /// <summary>
        /// Update description (manifest) needs to be downloaded, and files referenced in manifest
        /// </summary>
        Manifest,

        /// <summary>
        /// Web update. Consumer will open browser and let user manage the update.
        /// </summary>
        WebUpdate

    }
}
