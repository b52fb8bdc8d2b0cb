namespace JaldeMex.SesuBrick.DAD
{
    using System;
    using System.IO;
    using JaldeMex.DownloadBrick;

    /// <summary>
    /// Constants class.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Key naming the production environment; the matching address is ProductionDADUrl.
        /// </summary>
        public const string ProdKey = "PROD";

        /// <summary>
        /// Key naming the pre-production environment; the matching address is PreProductionDADUrl.
        /// </summary>
        public const string PreProdKey = "PREPROD";

        /// <summary>
        /// Pre-production server base address; the trailing slash is part of the value, so relative
        /// paths combine directly onto it.
        /// </summary>
        public const string PreProductionDADUrl = "https://sw.dev.download.example/";

        /// <summary>
        /// Production server base address, also ending with a slash.
        /// </summary>
        public const string ProductionDADUrl = "https://sw.download.example/";

        /// <summary>
        /// Cloud Front Base Url corresponding to DAD Download storage
        /// </summary>
        public const string CloudFrontBaseAddress = "https://www.update.example/download";

        /// <summary>
        /// Registry Key name for getting Production Url.
        /// </summary>
        public const string DADUrlRegistryKeyName = "Software\\JaldeMex\\Software Update\\";

        /// <summary>
        /// Registry Key value for getting Production Url.
        /// </summary>
        public const string DADUrlRegistryValueName = "ServerURL";

        /// <summary>
        /// Registry Key value for Product download.
        /// </summary>
        public const string FncUrlRegistryContentForMockup = "MOCKUP";

        /// <summary>
        /// Registry Key name for Mockup Download speed.
        /// </summary>
        public const string MockupDownloadSpeedRegistryValueName = "MockupDownloadSpeed";

        /// <summary>
        /// Always use special characters in SESU data directory
        /// </summary>
        private static bool ForceUseSpecialCharactersInAppDataDirectory = false;

        /// <summary>
        /// For unit test.
        /// </summary>
        public static bool UseSpecialCharactersInAppDataDirectory
        {
            // Reads and writes the private static flag directly, so a value set here holds for
            // every later caller in the process until it is set again.
            get { return ForceUseSpecialCharactersInAppDataDirectory; }
            set { ForceUseSpecialCharactersInAppDataDirectory = value; }
        }

        /// <summary>
        /// SESU Product.
        /// </summary>
        public static readonly Guid ProductCodeSesu = new Guid("2bf8af12-d5b4-466e-9dfc-eadbd0c4ac9a");

        /// <summary>
        /// SESU Local App Data directory path
        /// </summary>
        public static string SesuLocalAppDataDirectory
        {
            get
            {
                // Folder under the current user's local application data, e.g.
                // C:\Users\name\AppData\Local\SESU.
                string sesuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SESU");

                // When the flag is set, an extra subfolder containing a non-ASCII character is
                // appended, so path handling is exercised with such characters.
                if (UseSpecialCharactersInAppDataDirectory)
                {
                    sesuDir = Path.Combine(sesuDir, "SESU-A_propos_é");
                }

                return sesuDir;
            }
        }

        /// <summary>
        /// Gets the SESU Local Download Directory
        /// </summary>
        public static string SesuLocalDownloadDirectory
        {
            // On a default install the common desktop is C:\Users\Public\Desktop, which this
            // rewrites to C:\PUBLIC, giving C:\PUBLIC\ZallanexDownloadTool. If the desktop path
            // does not contain that text, it is used unchanged.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).Replace("Users\\Public\\Desktop", "PUBLIC"), "ZallanexDownloadTool"); }
        }

        /// <summary>
        /// Product Name for Unit Tests here in test bench
        /// </summary>
        public static readonly string ProductNameUnitTestProduct1 = "SDT-TestApplication";

        /// <summary>
        /// Product Name for Unit Tests here in test bench
        /// </summary>
        public static readonly string ProductVersion_1_0 = "1.0";

        /// <summary>
        /// SESU Product for Unit Tests here in test bench
        /// </summary>
        public static readonly Guid ProductCodeUnitTestProduct1 = new Guid("9dc9eee4-09bc-4b2c-bc7f-1eba08241ae1");

        /// <summary>
        /// SESU.EXE Product for Unit Tests here in test bench
        /// </summary>
        public static readonly Guid ProductCodeGuiUnitTestProduct1 = new Guid("34e5f6fd-a177-4ee4-8a30-defed294771c");

        /// <summary>
        /// Gets the DAD Storage Path for the downloaded updates
        /// </summary>
        public static string DADStoragePath
        {
            // Derived from SesuLocalAppDataDirectory on every read, so it moves into the
            // special-character subfolder whenever that flag is set.
            get { return Path.Combine(SesuLocalAppDataDirectory, "DADStorage"); }
        }
    }
}
