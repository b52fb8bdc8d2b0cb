namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Provides a list of supported Security Features. 
    /// <remarks>
    /// The overall check on main file (and files from connection) is done in Brick.
    /// Beware! That if download is NotSigned/SHA1, 32bit Executalbe check will always work because this is in agrement with Brick and MsiSecureChecker and Norton Cleaner
    /// But if It is Signed or SHA256, 32bit Executable checks will fail this test, and Security model would need modifications to accomodate that file check not being enforced,
    /// but there is also no consistense check in Brick/MsiSecureChecker/Norton Cleaner, therefore SHA1 and SHA256 would mean security checks using different approaches.
    /// </remarks>
    /// </summary>
    public enum SecurityType
    {
        /// <summary>
        /// Executable is expected to be signed with digital certificate. (from the publisher or from another issuer relayed by the publisher)
        /// </summary>
        Signed,

        /// <summary>
        /// Not signed downlaod check can still occour for post-2013 files using SHA1 checksums
        /// </summary>
        NotSigned,

        /// <summary>
        /// SHA1, post 2013 checksume check possible - BUT whole file check will not be done for signed files
        /// </summary>
        Sha1,

        /// <summary>
        /// SHA256 is post 2017 files checksum check possible
        /// </summary>
        Sha256,
        /// <summary>
        /// Blake2b is the post 2019 vanrage checksum instead of Sha 1 For Site Edition
        /// </summary>
        Blake2b
    } 
}
