/*
 * Checks how SesuConnect maps each NotificationServer value to a URL, including the HKLM word that
 * FromRegistry reads, and when the HKCU value keeps files with bad signatures. The assembly
 * attribute turns off parallel runs for the whole test assembly, since tests here and in other
 * classes write the same registry keys and files.
 */
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldeMex.SesuBrick.DAD.Tests
{
    public class ServerUrlTests
    {
        [Fact]
        public void EachServerHasItsUrl()
        {
            Assert.Equal(Constants.ProductionDADUrl, SesuConnect.GetServerUrl(NotificationServer.Production));
            Assert.Equal(Constants.PreProductionDADUrl, SesuConnect.GetServerUrl(NotificationServer.Preproduction));
            Assert.Equal(Constants.ProductionDADUrl, SesuConnect.GetServerUrl(NotificationServer.SupportingTls10));
            // With no registry key, FromRegistry falls back to production, as SupportingTls10
            // does.
            Assert.Equal(Constants.ProductionDADUrl, SesuConnect.GetServerUrl(NotificationServer.FromRegistry));
        }

        /// <summary>
        /// Only "preprod" picks preproduction; another word such as "STAGING", or a key with no
        /// value, gives production.
        /// </summary>
        [Theory]
        [InlineData("preprod", Constants.PreProductionDADUrl)]
        [InlineData("STAGING", Constants.ProductionDADUrl)]
        [InlineData(null, Constants.ProductionDADUrl)]
        public void RegistryChoosesTheServer(string word, string expected)
        {
            using (BrickRegistry.SetMachineServer(word))
            {
                Assert.Equal(expected, SesuConnect.GetServerUrl(NotificationServer.FromRegistry));
            }
        }

        [Fact]
        public void BadSignatureFilesAreKeptOnlyWhenHkcuSaysTrue()
        {
            // False with no key, true for "true", and false for any other word such as "no".
            Assert.False(SharedBrickHelpers.KeepFilesWithBadSignature());
            using (BrickRegistry.KeepFilesWithBadSignature("true"))
            {
                Assert.True(SharedBrickHelpers.KeepFilesWithBadSignature());
            }
            using (BrickRegistry.KeepFilesWithBadSignature("no"))
            {
                Assert.False(SharedBrickHelpers.KeepFilesWithBadSignature());
            }
        }
    }
}
