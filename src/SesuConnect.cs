using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using SE.DAD.Core.Client;
using SE.DAD.Services.ClientAPI.Client;
using SE.DAD.Core.Common.Models;
using SE.DAD.SESU.Common;
using SE.DAD.SESU.Common.Models;
using SE.DAD.SESU.Common.Models.SearchFilters;
using System.Net;
using System.Net.Http;
using SE.DAD.Core.Common.Models.SearchFilters;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Connection to SESU metadata database
    /// </summary>
    public class SesuConnect : IDisposable
    {
        /// <summary>
        /// Proxy description
        /// </summary>
        private ProxyDescription _sesuProxyDescription;

        /// <summary>
        /// Dispose done already
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Generation api client class
        /// </summary>
        private ApiClient _sesuClient;

        /// <summary>
        /// HTTP client under the api client, disposed with it
        /// </summary>
        private HttpClient _httpClient;

        /// <summary>
        /// API interface
        /// </summary>
        private CollectionApi _sesuApi;

        /// <summary>
        /// Flag to treat windows CE updates as any other update.
        /// </summary>
        private bool _skipMultiPlatformUpdates;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SesuConnect()
        {
            CreateInstance(GetServerUrl(NotificationServer.FromRegistry));
        }

        /// <summary>
        /// Sets the proxy description used when contacting SESU servers
        /// </summary>
        public ProxyDescription SesuProxyDescription
        {
            get { return _sesuProxyDescription; }
            set
            {
                _sesuProxyDescription = value;
                // The proxy is stored before the client is rebuilt, on the same server, so that
                // CreateInstance hands it to the new HttpClient.
                string serverUrl = _httpClient.BaseAddress.ToString();
                ClearInstance();
                CreateInstance(serverUrl);
            }
        }

        /// <summary>
        /// Called by contstructors
        /// </summary>
        /// <param name="serverUrl">Server the client sends its requests to.</param>
        private void CreateInstance(string serverUrl)
        {
            // The constructor gives the registry choice, and GetUpdates rebuilds the client when
            // it is given another server. A failed registry read falls back to production inside
            // GetServerUrl, so the constructor does not throw for registry errors.
            var handler = new HttpClientHandler { DefaultProxyCredentials = _sesuProxyDescription?.ProxyCredential };
            if (!string.IsNullOrEmpty(_sesuProxyDescription?.ProxyAddress))
            {
                handler.Proxy = new WebProxy(_sesuProxyDescription.ProxyAddress) { Credentials = _sesuProxyDescription.ProxyCredential };
            }
            _httpClient = new HttpClient(handler) { BaseAddress = new Uri(serverUrl) };
            _sesuClient = new ApiClient(_httpClient);
            // _sesuApi belongs to this instance, so each SesuConnect uses its own client.
            _sesuApi = new CollectionApi(_sesuClient);
            // Plugins are loaded after the CollectionApi is built on the same client. Both are
            // needed before GetNodeList is called.
            _sesuClient.LoadClientPlugin<ClientApiPlugin>();
            _sesuClient.LoadModelPlugin<SESUModelPlugin>();
        }

        /// <summary>
        /// Flag to skip updates on different platform (Like: when Windows is asking for updates, CE updates are skipped when this
        /// flag is true)
        /// </summary>
        public bool SkipMultiPlatformUpdates
        {
            get { return _skipMultiPlatformUpdates; }
            private set { _skipMultiPlatformUpdates = value; }
        }

        /// <summary>
        /// Gets the version this Brick. This value is initialised by inspecting the Product Version property of the brick.
        /// </summary>
        public string Version
        {
            get
            {
                // This default value is returned when the file being inspected is not next to this
                // assembly.
                string version = StringTable.GetString15();
                string location = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), StringTable.GetString16());

                if (File.Exists(location))
                {
                    // ProductVersion can be null when the file has no version resource, so callers
                    // should not assume a non-null result.
                    version = FileVersionInfo.GetVersionInfo(location).ProductVersion;
                }
                return version;
            }
        }

        /// <summary>
        /// Gets the client id, this has been anonymized.
        /// </summary>
        public string ClientId
        {
            get { return StringTable.GetString17(); }
        }

        /// <summary>
        /// Gets all available updates from SESU database
        /// </summary>
        /// <param name="productCode">Product code to return updates for.</param>
        /// <param name="productVersion">Product version to return updates for.</param>
        /// <returns>Returns all available updates for given product from SESU database</returns>
        /// <exception cref="NoConnectionException">Thrown if no internet connection.</exception>
        public Collection<ISesuUpdate> GetUpdates(Guid productCode, string productVersion)
        {
            // LCID 1033 is en-US. This culture is only checked for null, and the language sent
            // comes from VerifyNotNull.
            return GetUpdates(productCode, productVersion, NotificationServer.Production, new CultureInfo(1033), Platform.DetectAutomatically);
        }

        /// <summary>
        /// Gets all available updates from SESU database
        /// </summary>
        /// <param name="productCode">Product code to return updates for.</param>
        /// <param name="productVersion">Product version to return updates for.</param>
        /// <param name="notificationServer">Selects NotificationServer to be used to get notifications from.</param>
        /// <returns>Returns all available updates for given product from SESU database</returns>
        /// <exception cref="NoConnectionException">Thrown if no internet connection.</exception>
        public Collection<ISesuUpdate> GetUpdates(Guid productCode, string productVersion, NotificationServer notificationServer)
        {
            return GetUpdates(productCode, productVersion, notificationServer, new CultureInfo(1033), Platform.DetectAutomatically);
        }

        /// <summary>
        /// Gets all available updates from SESU database
        /// </summary>
        /// <param name="productCode">Product code to return updates for.</param>
        /// <param name="productVersion">Product version to return updates for.</param>
        /// <param name="notificationServer">Selects NotificationServer to be used to get notifications from.</param>
        /// <param name="cultureInfo">CultureInfo for whose Updates are returned. Null not accepted.</param>
        /// <returns>Returns all available updates for given product from SESU database</returns>
        /// <exception cref="NoConnectionException">Thrown if no internet connection.</exception>
        public Collection<ISesuUpdate> GetUpdates(Guid productCode, string productVersion, NotificationServer notificationServer, CultureInfo cultureInfo)
        {
            return GetUpdates(productCode, productVersion, notificationServer, cultureInfo, Platform.DetectAutomatically);
        }

        /// <summary>
        /// Gets all available updates from SESU database
        /// </summary>
        /// <param name="productCode">Product code to return updates for.</param>
        /// <param name="productVersion">Product version to return updates for.</param>
        /// <param name="notificationServer">Selects NotificationServer to be used to get notifications from.</param>
        /// <param name="cultureInfo">CultureInfo for whose Updates are returned. Null not accepted.</param>
        /// <param name="platform">Determines which platform updates are retreived.</param>
        /// <returns>Returns all available updates for given product from SESU database</returns>
        /// <exception cref="NoConnectionException">Thrown if no internet connection.</exception>
        public Collection<ISesuUpdate> GetUpdates(Guid productCode, string productVersion, NotificationServer notificationServer, CultureInfo cultureInfo, Platform platform)
        {
            MultiPlatformUpdate update;
            List<SE.DAD.Core.Public.Models.Node> nodes;

            // Checks run before any network work, so a null version or culture throws
            // ArgumentNullException to the caller and is never logged or swallowed like the errors
            // below.
            productVersion = VerifyNotNull(productVersion);

            string twoLetterISOLanguageName = VerifyNotNull(cultureInfo);

            // The request goes to serverUrl: a client made for another server is rebuilt on it.
            string serverUrl = GetServerUrl(notificationServer);
            if (_httpClient.BaseAddress.ToString() != serverUrl)
            {
                ClearInstance();
                CreateInstance(serverUrl);
            }

            var updates = new Collection<ISesuUpdate>();

            // An empty string comes back when the channel file is missing or unreadable, so Trim
            // below never sees null.
            string deliveryChannel = GetDeliveryChannel();

            nodes = null;

            try
            {
                List<SearchFilter> searchFilters = new List<SearchFilter>();
                var nodeStateList = new List<NodeState>();
                // Released nodes are always requested. Pre-production nodes are added only when
                // the channel file text, trimmed, equals the configured value exactly
                // (case-sensitive).
                nodeStateList.Add(NodeState.Released);
                if (deliveryChannel.Trim().Equals(StringTable.GetString18()))
                {
                    nodeStateList.Add(NodeState.InPreproduction);
                }
                searchFilters.Add(new NodeStateFilter(nodeStateList));

                // The product code is sent in Guid "D" format, for example
                // 12345678-1234-1234-1234-123456789abc, in lower case.
                searchFilters.Add(new ProductAssignmentFilter(productCode.ToString(), productVersion, false));

                // Task.Run moves the async call onto the thread pool so that .Result cannot
                // deadlock on a captured synchronization context. Failures arrive wrapped in an
                // AggregateException, which the first catch below handles.
                nodes = Task.Run(() => _sesuApi.GetNodeList(StringTable.GetString150(), searchFilters)).Result;//For safety purpose, we will directly wait until the result is returned, to avoid task deadlocking. This approach of force waiting for result is OK in case of background task!
                if (nodes != null)
                {
                    Serilog.Log.Information(string.Format(StringTable.GetString19(), nodes.Count, productCode, productVersion));
                    // Nodes whose Data is not PackageData are skipped silently.
                    foreach (var node in nodes)
                    {
                        if (node.Data is PackageData)
                        {
                            update = new MultiPlatformUpdate(node, twoLetterISOLanguageName, platform);
                            if (update.IsMetadataValidated)
                            {
                                Serilog.Log.Information(StringTable.GetString20() + update.Title);
                                // The product identity must be set before IsAvailableForInstall is
                                // checked. Updates with invalid metadata are logged only and never
                                // returned.
                                update.SetProductIdentity(productCode, productVersion);
                                if (update.IsAvailableForInstall())
                                {
                                    updates.Add(update);
                                }
                            }
                            else
                            {   //write failure in logs if we have metadata issue.
                                Serilog.Log.Information(StringTable.GetString21() + update.Title);
                            }
                        }
                    }
                }
                else
                {
                    Serilog.Log.Error(StringTable.GetString22(), productCode, productVersion, serverUrl, cultureInfo, platform);
                }
            }
            catch (AggregateException exp)
            {
                Serilog.Log.Error(exp, StringTable.GetString23(), productCode, productVersion, serverUrl, cultureInfo, platform);
                // Handle rethrows as soon as an HttpRequestException maps to a specific exception.
                // Other inner exceptions return false, so Handle throws a new AggregateException
                // with them. That exception is not caught by the catch below, so it reaches the
                // caller.
                exp.Flatten().Handle((innerEx) =>
                {
                    if (innerEx is HttpRequestException)
                    {
                        UnknownSesuException updatedEx = new UnknownSesuException(innerEx.Message, innerEx);
                        // The check is a substring match on the transport's message text, so it
                        // depends on that wording.
                        if (updatedEx.Message.Contains(StringTable.Sesu_ServerUrlCannotBeResolved))
                        {   // connection is there, but url is not resolved (Cannot resolve)
                            throw new WrongServerUrlException(GetServerUrl(notificationServer), updatedEx);
                        }
                        else if (innerEx.InnerException != null && innerEx.InnerException is TimeoutException)
                        {   // connection is not there, but url is resolved (Cannot complete)
                            throw new NoConnectionException(GetServerUrl(notificationServer), updatedEx);
                        }
                        // something else happened!
                        throw updatedEx;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, and the method returns whatever
                // updates were collected, possibly none.
                Serilog.Log.Error(ex, StringTable.GetString24(), productCode, productVersion, serverUrl, cultureInfo, platform);
            }
            return updates;
        }
        /// <summary>
        /// Reads the file with the delivery channel from SESU
        /// </summary>
        private string GetDeliveryChannel()
        {
            string deliveryChannel = string.Empty;
            // A missing file is not an error. Read or permission failures are logged, and the
            // method then returns empty, which means released updates only.
            string deliveryChannelFilePath = StringTable.GetString25();
            try
            {
                if (File.Exists(deliveryChannelFilePath))
                {
                    deliveryChannel = File.ReadAllText(deliveryChannelFilePath);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, StringTable.GetString26());
            }
            return deliveryChannel;
        }
        /// <summary>
        /// Verifies supplied value has something and throws if not
        /// </summary>
        /// <param name="value">Value that must not be null.</param>
        /// <returns>Returns the value given</returns>
        private static string VerifyNotNull(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(StringTable.GetString29());
            }

            return value;
        }

        /// <summary>
        /// Verifies supplied value has something and throws if not
        /// </summary>
        /// <param name="cultureInfo">Value that must not be null.</param>
        /// <returns>Returns language of the given culture</returns>
        private static string VerifyNotNull(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
            {
                throw new ArgumentNullException(StringTable.GetString27(), StringTable.GetString28());
            }

            return cultureInfo.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Gets server url for notification server.
        /// </summary>
        /// <param name="notificationServer">Server to get url for.</param>
        /// <returns>Returns url of given server.</returns>
        public static string GetServerUrl(NotificationServer notificationServer)
        {
            // Production is the fallback for every path. SupportingTls10 and any undefined enum
            // value land in default.
            string serverUrl = StringTable.GetString30();

            switch (notificationServer)
            {
                case NotificationServer.Production:
                    serverUrl = StringTable.GetString30();
                    break;
                case NotificationServer.Preproduction:
                    serverUrl = StringTable.GetString31();
                    break;
                case NotificationServer.FromRegistry:
                    try
                    {
                        // Production is passed in as the default, so a missing registry key also
                        // yields production.
                        serverUrl = GetServerUrlFromRegistry(serverUrl);
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        // Security errors are caught before the general catch so they get their
                        // own log message. Both fall back to production.
                        Serilog.Log.Error(ex, StringTable.GetString32());
                        serverUrl = StringTable.GetString30();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, StringTable.GetString33());
                        serverUrl = StringTable.GetString30();
                    }
                    break;
                default:
                    serverUrl = StringTable.GetString30();
                    break;
            }
            return serverUrl;
        }

        /// <summary>
        /// Get server URL from Registry (if possible)
        /// </summary>
        /// <param name="serverUrl">serverUrl</param>
        /// <returns>Server Url extracted from registry.</returns>
        private static string GetServerUrlFromRegistry(string serverUrl)
        {
            // Open Registry subKey to get the Web Server from which SESU retrieve Notification
            using (RegistryKey registryMachineLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey rkeySesu = registryMachineLM.OpenSubKey(StringTable.GetString34(), false))
                {
                    if (rkeySesu != null)
                    {
                        // If the value is absent, the default is the production keyword, so a
                        // missing value selects production.
                        var registryServerValue = rkeySesu.GetValue(StringTable.GetString35(), StringTable.GetString36()).ToString();
                        string server;

                        // Registry names the server by a word; anything unknown means production
                        string upperServerValue = registryServerValue.ToUpperInvariant();
                        if (upperServerValue == StringTable.GetString36())
                        {
                            server = StringTable.GetString30();
                        }
                        else if (upperServerValue == StringTable.GetString37())
                        {
                            server = StringTable.GetString31();
                        }
                        else
                        {
                            server = StringTable.GetString30();
                        }

                        // Only the two known URLs are accepted. Given the branches above, the else
                        // branch can only be reached if those URLs change.
                        if (server.Equals(StringTable.GetString31(), StringComparison.OrdinalIgnoreCase) || server.Equals(StringTable.GetString30(), StringComparison.OrdinalIgnoreCase))
                        {
                            serverUrl = server;
                        }
                        else
                        {
                            Serilog.Log.Error(StringTable.GetString38() + server);
                            serverUrl = StringTable.GetString30();
                        }
                    }
                }
            }

            return serverUrl;
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of client connection
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the client connection if required
        /// </summary>
        /// <param name="disposing">if object is already disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    ClearInstance();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Clear references to instances
        /// </summary>
        private void ClearInstance()
        {
            if (_sesuClient != null)
            {
                // The HttpClient is disposed with the reference; CreateInstance makes a new one.
                _httpClient.Dispose();
                _sesuClient = null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Class To assist with Client Prefernces in thr Adin Pde tools.
    /// </summary>
    public class SharedBrickHelpers
    {
        /// <summary>
        /// Determines Whewther Corrupt Files are to be kept [True] or deleted [False]
        /// </summary>
        public static bool KeepFilesWithBadSignature()
        {
            bool RetValue = false;
            try
            {
                // This is a per-user setting under HKCU. A missing key or value means
                // bad-signature files are deleted.
                using (RegistryKey aKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString40()))
                {
                    if (aKey != null)
                    {
                        String RegValue = (String)aKey.GetValue(StringTable.GetString41());
                        // The comparison ignores case. A value that is not a string throws on the
                        // cast, lands in the catch, and the method returns false.
                        if (RegValue != null && String.Equals(RegValue, StringTable.GetString42(), StringComparison.OrdinalIgnoreCase))
                        {
                            RetValue = true;
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Any registry failure is ignored and the method returns the default of false.
                ex.ToString();
            }
            return RetValue;
        }
    }
}
