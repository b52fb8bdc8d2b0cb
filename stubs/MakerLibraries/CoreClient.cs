// Stand-in for the maker's DAD core client library (SE.DAD.Core.Client): an HTTP client for the
// DAD server that loads client plugins (which service a call goes to) and model plugins (which
// type a node's data is read as).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SE.DAD.Core.Client
{
    /// <summary>
    /// A client plugin names the path of the DAD service that its API classes call.
    /// </summary>
    public interface IClientPlugin
    {
        /// <summary>
        /// Path of the service, relative to the server's base address, ending with a slash.
        /// </summary>
        string ServicePath { get; }
    }

    /// <summary>
    /// A model plugin names the type that a node's data is read as.
    /// </summary>
    public interface IModelPlugin
    {
        /// <summary>
        /// Type of the node data.
        /// </summary>
        Type DataType { get; }
    }

    /// <summary>
    /// Sends requests to the DAD server relative to the HttpClient's base address.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly Dictionary<Type, string> _servicePaths = new Dictionary<Type, string>();
        private readonly List<Type> _dataTypes = new List<Type>();

        /// <summary>
        /// Creates a client on the given HttpClient, whose BaseAddress is the server.
        /// </summary>
        public ApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Loads a client plugin, so the API classes of its service can be called.
        /// </summary>
        public void LoadClientPlugin<T>() where T : IClientPlugin, new()
        {
            _servicePaths[typeof(T)] = new T().ServicePath;
        }

        /// <summary>
        /// Loads a model plugin, so node data is read as its type.
        /// </summary>
        public void LoadModelPlugin<T>() where T : IModelPlugin, new()
        {
            _dataTypes.Add(new T().DataType);
        }

        internal string ServicePath<T>() where T : IClientPlugin
        {
            if (!_servicePaths.TryGetValue(typeof(T), out var path))
            {
                throw new InvalidOperationException("Client plugin " + typeof(T).Name + " is not loaded.");
            }
            return path;
        }

        internal object ToModel(object data)
        {
            var json = data as JObject;
            return json == null || _dataTypes.Count == 0 ? data : json.ToObject(_dataTypes[0]);
        }

        internal async Task<T> SendAsync<T>(HttpMethod method, string relativeUri, object body = null)
        {
            using (var request = new HttpRequestMessage(method, relativeUri))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }
    }
}
