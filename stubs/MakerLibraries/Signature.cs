// Stand-in for the maker's DAD signature libraries (SE.DAD.Signature.Api, SE.DAD.Signature.Client):
// the canonical payload that a signature covers, revocation lists, and the signature service's
// certificates and revocation lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SE.DAD.Core.Client;
using SE.DAD.Signature.Api.Models;

namespace SE.DAD.Signature.Api.Models
{
    /// <summary>
    /// Signatures and certificates (by thumbprint) revoked by a certificate's issuer, and the issuer's signatures of the list.
    /// </summary>
    public class RevocationList
    {
        public Dictionary<string, string> Signatures { get; set; } = new Dictionary<string, string>();

        public List<string> RevokedSignatures { get; set; } = new List<string>();

        public List<string> RevokedCertificates { get; set; } = new List<string>();
    }
}

namespace SE.DAD.Signature.Api.Payload
{
    /// <summary>
    /// Names the elements, at any depth, that a signature does not cover.
    /// </summary>
    public class SignaturePolicy
    {
        public List<string> ExcludedElements { get; set; } = new List<string>();
    }

    /// <summary>
    /// Writes the canonical JSON of an object that a signature covers.
    /// </summary>
    public class PayloadGenerator
    {
        /// <summary>
        /// JSON of the value with its properties sorted by name, without excluded elements or white space.
        /// </summary>
        public string GeneratePayload(object value, SignaturePolicy policy)
        {
            return Canonical(JToken.FromObject(value), policy.ExcludedElements ?? new List<string>()).ToString(Formatting.None);
        }

        private static JToken Canonical(JToken token, List<string> excluded)
        {
            if (token is JObject obj)
            {
                var sorted = new JObject();
                foreach (var property in obj.Properties().Where(p => !excluded.Contains(p.Name)).OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    sorted.Add(property.Name, Canonical(property.Value, excluded));
                }
                return sorted;
            }
            if (token is JArray array)
            {
                return new JArray(array.Select(item => Canonical(item, excluded)));
            }
            return token;
        }
    }
}

namespace SE.DAD.Signature.Client
{
    /// <summary>
    /// Reads certificates and revocation lists from the signature service.
    /// </summary>
    public class SignatureApi
    {
        private readonly ApiClient _client;

        public SignatureApi(ApiClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Certificate with the given subject.
        /// </summary>
        public Task<X509Certificate2> GetCertificateBySubject(string subject)
        {
            return GetCertificateAsync("signature/certificates?subject=" + Uri.EscapeDataString(subject));
        }

        /// <summary>
        /// Certificate with the given thumbprint, hex or base64url (x5t).
        /// </summary>
        public Task<X509Certificate2> GetCertificateByThumbprintAsync(string thumbprint)
        {
            return GetCertificateAsync("signature/certificates/" + Uri.EscapeDataString(thumbprint));
        }

        /// <summary>
        /// Revocation list of the certificate with the given thumbprint.
        /// </summary>
        public Task<RevocationList> GetRevocationListAsync(string thumbprint)
        {
            return _client.SendAsync<RevocationList>(HttpMethod.Get, "signature/revocation-lists/" + Uri.EscapeDataString(thumbprint));
        }

        private async Task<X509Certificate2> GetCertificateAsync(string path)
        {
            return new X509Certificate2(Convert.FromBase64String(await _client.SendAsync<string>(HttpMethod.Get, path).ConfigureAwait(false)));
        }
    }
}
