/*
 * Checks that SesuConnect reports as its Version the product version stamped in the file of the
 * assembly that defines SesuConnect.
 */
using System.Diagnostics;
using Xunit;

namespace JaldeMex.SesuBrick.DAD.Tests
{
    public class BrickFactsTests
    {
        [Fact]
        public void VersionIsTheBricksProductVersion()
        {
            using (var connect = new SesuConnect())
            {
                Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(SesuConnect).Assembly.Location).ProductVersion, connect.Version);
            }
        }
    }
}
