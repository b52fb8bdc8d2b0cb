/*
 * Supplies the brick's constant strings through internal static getters. Most return their own
 * method name via nameof; the rest return fixed literals, values from Constants, library algorithm
 * identifiers or paths built at call time. Several getters return the same value: GetString53 to
 * GetString56 forward to GetString43 to GetString46, and GetString34, GetString40 and GetString148
 * all return Constants.DADUrlRegistryKeyName. Callers can therefore use different getters while
 * reading one value.
 */
using System.IO;
using Microsoft.IdentityModel.Tokens;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Strings of the brick. Texts meant for people are given by their getter's name; values the code
    /// compares, parses or uses to reach something are given by what they name.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// A property rather than a method; it returns a fixed English literal that does not change
        /// with culture.
        /// </summary>
        internal static string Sesu_ServerUrlCannotBeResolved
        {
            get { return "No such host is known"; }
        }

        /// <summary>
        /// nameof yields the identifier, so this returns the literal "GetString13", and renaming
        /// the method changes the returned string as well.
        /// </summary>
        internal static string GetString13() { return nameof(GetString13); }

        internal static string GetString14() { return nameof(GetString14); }

        internal static string GetString15() { return nameof(GetString15); }

        /// <summary>
        /// Built from the assembly's simple name, so for an assembly named Brick it returns
        /// "Brick.dll" whatever file the assembly was loaded from.
        /// </summary>
        internal static string GetString16() { return typeof(StringTable).Assembly.GetName().Name + ".dll"; }

        internal static string GetString17() { return nameof(GetString17); }

        /// <summary>
        /// Returns the same value as GetString37.
        /// </summary>
        internal static string GetString18() { return Constants.PreProdKey; }

        internal static string GetString19() { return nameof(GetString19); }

        internal static string GetString20() { return nameof(GetString20); }

        internal static string GetString21() { return nameof(GetString21); }

        internal static string GetString22() { return nameof(GetString22); }

        internal static string GetString23() { return nameof(GetString23); }

        internal static string GetString24() { return nameof(GetString24); }

        /// <summary>
        /// The path is combined on each call from Constants.SesuLocalAppDataDirectory and the file
        /// name DeliveryChannel.txt.
        /// </summary>
        internal static string GetString25() { return Path.Combine(Constants.SesuLocalAppDataDirectory, "DeliveryChannel.txt"); }

        internal static string GetString26() { return nameof(GetString26); }

        internal static string GetString27() { return nameof(GetString27); }

        internal static string GetString28() { return nameof(GetString28); }

        internal static string GetString29() { return nameof(GetString29); }

        internal static string GetString30() { return Constants.ProductionDADUrl; }

        internal static string GetString31() { return Constants.PreProductionDADUrl; }

        internal static string GetString32() { return nameof(GetString32); }

        internal static string GetString33() { return nameof(GetString33); }

        internal static string GetString34() { return Constants.DADUrlRegistryKeyName; }

        internal static string GetString35() { return Constants.DADUrlRegistryValueName; }

        internal static string GetString36() { return Constants.ProdKey; }

        internal static string GetString37() { return Constants.PreProdKey; }

        internal static string GetString38() { return nameof(GetString38); }

        internal static string GetString39() { return nameof(GetString39); }

        internal static string GetString40() { return Constants.DADUrlRegistryKeyName; }

        /// <summary>
        /// nameof keeps only the last identifier, so this returns "KeepFilesWithBadSignature"
        /// without the class name.
        /// </summary>
        internal static string GetString41() { return nameof(SharedBrickHelpers.KeepFilesWithBadSignature); }

        /// <summary>
        /// bool.TrueString is "True".
        /// </summary>
        internal static string GetString42() { return bool.TrueString; }

        // The pins and signature keys below name the stand-in DAD server's PKI and keys (stubs/pki, stubs/DadServer).
        internal static string GetString43() { return "9FAAF0F371354190F7B9A25A21642F992C381C39"; }

        internal static string GetString44() { return "3082010A0282010100BE080540C73DAFDEA803AA42635F79BC2CA5AB95647DCF1B46598BAB426FA7DDC351D2A9EB17E76501AF3C0F19D3B469A2E6FF4191CFBF0DE06291B76B147490226D143C4DB5592F9BC8E61582B7C5924539D0FFD6AADBA3504B271316DF6D1DD7DAB33F340E3ABA96EF474D02556FDC6B4E709D501AD138F73EB1F3FA31F3338EB4DEB8F2DB4A147E9246F6FCC45601EFBB7E392909785944451DAE40003338EE8DEECE0FD43AAAFBEF287D7F5F4897D242F42B187167F005476D52942DC0972EB5270DA066F4E8218D954922794E5B14041A9496E3FF3498E6048E0748F9B817FA7DBEBC39DE91EDD10ECCA42767AF9D8D4EF26A83E38783E4092D797B59F30203010001"; }

        internal static string GetString45() { return "DCAFD3C004292C33AE4084EB7CB39D6FDD636297"; }

        internal static string GetString46() { return "3082010A0282010100EECED75C02BDEB9AB8ACC104D4EFE613FD861F831DA93EE4653F7803706046050F8DC8E12AB73627AD1CC90799A472395478E39C14C324B0CF25D6976ACAB08F8F55359CB188ACCA9DAB9E12637905EB16F89788AEDBB8F777DA59A0E9100B9DD0773B9E342A8EAD1294C3F0A69B88744F2E75D5E6C15CCEF1920CFDF76FFF7C7481B31FD69F5F307F24890FEF4B775428D059F237C7529D1B4656A4644B50630729314C30975B3EF8A288BBF3CF7E6865535BE08B1577AF41054B01C9A38E3F8F5EBAE750B135154F8B4BC407AE05CB772DD05B1DCAD69B24FB83D8FCE8C9357E60CBD2047D1D916672B64418DA910CB3664C6FFFF9E96FA518ED7F2937DBD70203010001"; }

        /// <summary>
        /// GetString47 to GetString51 return the same five element names that the DAD server
        /// program lists in ExcludedElements of its metadata signature policy, so these node fields
        /// are left out of the signed metadata payload.
        /// </summary>
        internal static string GetString47() { return "Urls"; }

        internal static string GetString48() { return "Signatures"; }

        internal static string GetString49() { return "Etag"; }

        internal static string GetString50() { return "Created"; }

        internal static string GetString51() { return "Modified"; }

        /// <summary>
        /// Matches the key under which the server program stores a node's metadata signature in
        /// Node.Signatures.
        /// </summary>
        internal static string GetString52() { return "sesu-metadata"; }

        /// <summary>
        /// GetString53 to GetString56 forward to GetString43 to GetString46, so changing one of
        /// those changes its forwarder too.
        /// </summary>
        internal static string GetString53() { return GetString43(); }

        internal static string GetString54() { return GetString44(); }

        internal static string GetString55() { return GetString45(); }

        internal static string GetString56() { return GetString46(); }

        /// <summary>
        /// Matches the key under which the server program stores the signature of a revocation
        /// list.
        /// </summary>
        internal static string GetString57() { return "dad-revocation"; }

        /// <summary>
        /// GetString65 to GetString73 return the nine ECDSA, RSA PKCS#1 and RSA-PSS identifiers,
        /// each with SHA-256, SHA-384 or SHA-512, as defined by SecurityAlgorithms.
        /// </summary>
        internal static string GetString65() { return SecurityAlgorithms.EcdsaSha256; }

        internal static string GetString66() { return SecurityAlgorithms.EcdsaSha384; }

        internal static string GetString67() { return SecurityAlgorithms.EcdsaSha512; }

        internal static string GetString68() { return SecurityAlgorithms.RsaSha256; }

        internal static string GetString69() { return SecurityAlgorithms.RsaSha384; }

        internal static string GetString70() { return SecurityAlgorithms.RsaSha512; }

        internal static string GetString71() { return SecurityAlgorithms.RsaSsaPssSha256; }

        internal static string GetString72() { return SecurityAlgorithms.RsaSsaPssSha384; }

        internal static string GetString73() { return SecurityAlgorithms.RsaSsaPssSha512; }

        internal static string GetString95() { return "en"; }

        internal static string GetString98() { return nameof(GetString98); }

        internal static string GetString100() { return nameof(GetString100); }

        internal static string GetString101() { return nameof(GetString101); }

        /// <summary>
        /// Environment.NewLine depends on the platform, so the returned text differs between
        /// Windows and other systems.
        /// </summary>
        internal static string GetString102() { return System.Environment.NewLine; }

        internal static string GetString140() { return nameof(GetString140); }

        internal static string GetString141() { return nameof(GetString141); }

        internal static string GetString144() { return string.Empty; }

        internal static string GetString148() { return Constants.DADUrlRegistryKeyName; }

        internal static string GetString149() { return "YN_TOTAL_POPULATION_GROUP"; }

        internal static string GetString150() { return "sesu"; }
    }
}
