/*
 * Asks SesuConnect.GetUpdates for one test product at version 1.0 and checks which entries come
 * back and with what fields, using ids such as "released" or "rollout" to name the server's
 * entries. The helpers open a fresh SesuConnect for each query and copy the result into an array
 * before disposing it; DownloadTests uses them to pick single updates by id. Tests change one
 * input the brick reads (the delivery channel file, a marker file, the HKCU population group, the
 * culture, the registry server or the proxy) and check whether an entry is present, restoring that
 * input in finally or using blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JaldeMex.SesuBrick.DAD.Tests
{
    /// <summary>
    /// Lists the updates of the test product from the stand-in DAD server started with tests/data.
    /// </summary>
    public class GetUpdatesTests
    {
        /// <summary>
        /// Shared with DownloadTests through GetUpdate.
        /// </summary>
        internal static readonly Guid Product = Constants.ProductCodeGuiUnitTestProduct1;

        internal static ISesuUpdate[] GetUpdates(CultureInfo culture = null)
        {
            using (var connect = new SesuConnect())
            {
                // Without a culture the shorter overload is used; with one, the Production server
                // is named explicitly.
                var updates = culture == null ? connect.GetUpdates(Product, Constants.ProductVersion_1_0) : connect.GetUpdates(Product, Constants.ProductVersion_1_0, NotificationServer.Production, culture);
                // ToArray copies the entries while connect is still open, so the returned array
                // does not rely on enumerating after disposal.
                return updates.ToArray();
            }
        }

        internal static ISesuUpdate GetUpdate(string id, CultureInfo culture = null)
        {
            // Single throws when no entry or more than one has the id, so a missing or repeated
            // entry fails the calling test.
            return GetUpdates(culture).Single(update => update.Id == id);
        }

        private static string[] Ids()
        {
            return GetUpdates().Select(update => update.Id).ToArray();
        }

        [Fact]
        public void ReleasedSignedAvailableNodeIsReturnedWithItsFields()
        {
            var update = GetUpdate("released");

            Assert.Equal("Released update", update.Title);
            Assert.Equal("Description of released", update.Description);
            Assert.Equal(SeverityType.Critical, update.Severity);
            Assert.Equal(UpdateType.SingleFile, update.UpdateType);
            Assert.Equal("https://www.update.example/download/tests/Update.bin", update.DownloadAddress);
            Assert.Equal(131072, update.DownloadSize);
            Assert.Equal(new Uri("https://www.update.example/info/released"), update.AdditionalInfoUri);
            Assert.Equal("Run released", update.AdditionalInstallInstructions);
            Assert.True(update.ForcedUpdate);
            Assert.False(update.AutomaticUpdate);
            // ProductCode is the GUID as 32 hex digits without dashes, in upper case.
            Assert.Equal(Product.ToString("N").ToUpperInvariant(), update.ProductCode);
            Assert.Equal(Constants.ProductVersion_1_0, update.ProductVersion);
        }

        [Fact]
        public void NodesFailingARuleAreLeftOut()
        {
            var ids = Ids();

            Assert.Contains("released", ids);
            // Each of these ids names an entry that breaks one rule, such as another product, an
            // expired or tampered entry, or a revoked signature.
            foreach (var id in new[] { "other-product", "tampered", "expired", "not-yet-available", "other-architecture", "unsupported-media", "preproduction", "condition-unknown-kind", "rollout", "revoked" })
            {
                Assert.DoesNotContain(id, ids);
            }
        }

        [Fact]
        public void PreproductionNodeAppearsOnlyOnThePreproductionChannel()
        {
            var channelFile = Path.Combine(Constants.SesuLocalAppDataDirectory, "DeliveryChannel.txt");
            Directory.CreateDirectory(Constants.SesuLocalAppDataDirectory);
            try
            {
                // The trailing newline must not stop the preproduction key from being recognised.
                File.WriteAllText(channelFile, Constants.PreProdKey + Environment.NewLine);
                Assert.Contains("preproduction", Ids());
                File.WriteAllText(channelFile, Constants.ProdKey);
                Assert.DoesNotContain("preproduction", Ids());
            }
            finally
            {
                // Deleting the file restores the default channel for later tests; the directory is
                // left in place.
                File.Delete(channelFile);
            }
        }

        [Fact]
        public void ClientConditionDecides()
        {
            // A fixed absolute path; the entry appears only while this file exists, and the first
            // assertion also fails if an earlier run left it behind.
            const string marker = "/tmp/sesu-condition-marker";
            Assert.DoesNotContain("condition", Ids());
            File.WriteAllText(marker, string.Empty);
            try
            {
                Assert.Contains("condition", Ids());
            }
            finally
            {
                File.Delete(marker);
            }
        }

        [Fact]
        public void RolloutFollowsThePopulationGroup()
        {
            // The same entry is included for group 10 and left out for group 90; each using block
            // deletes the HKCU key before the next sets it.
            using (BrickRegistry.PopulationGroup("10"))
            {
                Assert.Contains("rollout", Ids());
            }
            using (BrickRegistry.PopulationGroup("90"))
            {
                Assert.DoesNotContain("rollout", Ids());
            }
        }

        [Fact]
        public void TitleIsInTheCultureAskedForOrTheDefaultLanguage()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The thread's culture has the title, but the culture asked for decides.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                // The thread's culture is set to fr-FR too, but the de-DE call below still gets
                // the default-language title.
                Assert.Equal("Mise à jour publiée", GetUpdate("released", new CultureInfo("fr-FR")).Title);
                Assert.Equal("Released update", GetUpdate("released", new CultureInfo("de-DE")).Title);
            }
            finally
            {
                // Restores the thread's culture so later tests are not affected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NullVersionOrCultureThrows()
        {
            using (var connect = new SesuConnect())
            {
                // A null version or a null culture is rejected with ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => connect.GetUpdates(Product, null));
                Assert.Throws<ArgumentNullException>(() => connect.GetUpdates(Product, Constants.ProductVersion_1_0, NotificationServer.Production, null));
            }
        }

        [Fact]
        public void UnresolvableServerGivesWrongServerUrlException()
        {
            // HKLM ServerURL is set to the preproduction word, which makes FromRegistry choose the
            // preproduction URL.
            using (BrickRegistry.SetMachineServer(Constants.PreProdKey))
            using (var connect = new SesuConnect())
            {
                // The server asked for decides, not the registry.
                Assert.Contains(connect.GetUpdates(Product, Constants.ProductVersion_1_0, NotificationServer.Production), update => update.Id == "released");
                var exception = Assert.Throws<WrongServerUrlException>(() => connect.GetUpdates(Product, Constants.ProductVersion_1_0, NotificationServer.FromRegistry));
                // The exception message must begin with the URL that could not be reached.
                Assert.Equal(Constants.PreProductionDADUrl, exception.Message.Substring(0, Constants.PreProductionDADUrl.Length));
            }
        }

        [Fact]
        public void RequestsGoThroughTheProxy()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            try
            {
                using (var connect = new SesuConnect())
                {
                    connect.SesuProxyDescription = new ProxyDescription { ProxyAddress = "http://localhost:" + ((IPEndPoint)proxy.LocalEndpoint).Port };
                    string request = null;
                    // Accepts one connection, reads only the first request line and closes it, so
                    // GetUpdates fails, which the test expects.
                    var proxyThread = new Thread(() =>
                    {
                        using (var client = proxy.AcceptTcpClient())
                        {
                            request = new StreamReader(client.GetStream()).ReadLine();
                        }
                    });
                    proxyThread.Start();

                    Assert.ThrowsAny<Exception>(() => connect.GetUpdates(Product, Constants.ProductVersion_1_0));
                    // The join timeout keeps the test from hanging if the brick never contacts the
                    // proxy.
                    Assert.True(proxyThread.Join(TimeSpan.FromSeconds(30)), "The proxy was not asked");
                    // HTTPS through an HTTP proxy starts with CONNECT host:443, which shows the
                    // brick sent its request for that host through the proxy.
                    Assert.StartsWith("CONNECT sw.download.example:443 ", request);
                }
            }
            finally
            {
                // Stops the listener even when an assertion above fails.
                proxy.Stop();
            }
        }
    }
}
