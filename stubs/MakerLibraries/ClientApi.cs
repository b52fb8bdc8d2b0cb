// Stand-in for the maker's DAD client API service library (SE.DAD.Services.ClientAPI.Client):
// lists the nodes of a collection through the server's client API.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using SE.DAD.Core.Client;
using SE.DAD.Core.Common.Models.SearchFilters;
using SE.DAD.Core.Public.Models;

namespace SE.DAD.Services.ClientAPI.Client
{
    /// <summary>
    /// Client plugin of the client API service.
    /// </summary>
    public class ClientApiPlugin : IClientPlugin
    {
        public string ServicePath
        {
            get { return "clientapi/"; }
        }
    }

    /// <summary>
    /// Reads the nodes of a collection.
    /// </summary>
    public class CollectionApi
    {
        private readonly ApiClient _client;

        public CollectionApi(ApiClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Lists the nodes of the collection that pass all the filters.
        /// </summary>
        public async Task<List<Node>> GetNodeList(string collection, List<SearchFilter> filters)
        {
            var path = _client.ServicePath<ClientApiPlugin>() + "collections/" + Uri.EscapeDataString(collection) + "/nodes";
            var nodes = await _client.SendAsync<List<Node>>(HttpMethod.Post, path, filters).ConfigureAwait(false);
            foreach (var node in nodes)
            {
                node.Data = _client.ToModel(node.Data);
            }
            return nodes;
        }
    }
}
