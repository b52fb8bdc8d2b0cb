// Stand-in for the maker's DAD server. Serves, with TLS on 127.0.0.1:443 for every host name the
// brick calls, the nodes of its data folders (filtered by state and product), their metadata
// signed at start by the signing certificate of stubs/pki, the certificates and signed revocation
// lists of that PKI (the signing certificate's list revokes the signatures of the entries marked
// Revoked), and the update files of the data folders.
// Usage: DadServer PKI_FOLDER DATA_FOLDER... ; a data folder holds COLLECTION.json files of
// entries (State, Products, Revoked, Node) and a files/ folder served under /download/.
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SE.DAD.Core.Common.Models;
using SE.DAD.Core.Common.Models.SearchFilters;
using SE.DAD.Core.Public.Models;
using SE.DAD.SESU.Common.Models;
using SE.DAD.SESU.Common.Models.SearchFilters;
using SE.DAD.Signature.Api.Models;
using SE.DAD.Signature.Api.Payload;

const string MetadataSignatureKey = "sesu-metadata";
const string RevocationSignatureKey = "dad-revocation";
var metadataPolicy = new SignaturePolicy { ExcludedElements = { "Urls", "Signatures", "Etag", "Created", "Modified" } };
var revocationPolicy = new SignaturePolicy { ExcludedElements = { "Signatures" } };
// Round trip of a download host, so that a download takes its time block by block.
var downloadLatency = TimeSpan.FromMilliseconds(5);

var pki = args[0];
var dataFolders = args.Skip(1).ToArray();
X509Certificate2 Load(string name) => X509Certificate2.CreateFromPemFile(Path.Combine(pki, name + ".pem"), Path.Combine(pki, name + ".key"));
var root = Load("root");
var signer = Load("signer");
var certificates = Directory.GetFiles(pki, "*.pem").Select(path => X509Certificate2.CreateFromPem(File.ReadAllText(path))).ToList();

string Sign(X509Certificate2 certificate, string payload)
{
    var header = new JwtHeader(new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), SecurityAlgorithms.RsaSha256));
    header["x5t"] = Base64UrlEncoder.Encode(certificate.GetCertHash());
    var claims = new JwtPayload(null, null, new[] { new Claim("payload", payload) }, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
    return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, claims));
}

var collections = new Dictionary<string, List<Entry>>();
foreach (var file in dataFolders.SelectMany(folder => Directory.GetFiles(folder, "*.json")))
{
    var name = Path.GetFileNameWithoutExtension(file);
    collections[name] = collections.GetValueOrDefault(name, new List<Entry>()).Concat(JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(file))).ToList();
}
foreach (var node in collections.Values.SelectMany(entries => entries).Select(entry => entry.Node))
{
    node.Data = ((JObject)node.Data).ToObject<PackageData>();
    if (!node.Signatures.ContainsKey(MetadataSignatureKey))
    {
        node.Signatures[MetadataSignatureKey] = Sign(signer, new PayloadGenerator().GeneratePayload(node, metadataPolicy));
    }
}

bool Passes(Entry entry, JObject filter) => (string)filter["Kind"] switch
{
    nameof(NodeStateFilter) => filter["States"].ToObject<List<NodeState>>().Contains(entry.State),
    nameof(ProductAssignmentFilter) => entry.Products.Any(product =>
        string.Equals(product.ProductCode, (string)filter["ProductCode"], StringComparison.OrdinalIgnoreCase)
        && ((bool)filter["MatchAnyVersion"] || product.Version == (string)filter["Version"])),
    _ => throw new BadHttpRequestException("Unknown filter " + filter["Kind"]),
};
X509Certificate2 Find(string thumbprint) => certificates.FirstOrDefault(certificate =>
    string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase) || Base64UrlEncoder.Encode(certificate.GetCertHash()) == thumbprint);
IResult Json(object value) => value == null ? Results.NotFound() : Results.Content(JsonConvert.SerializeObject(value), "application/json");

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(Load("tls"))));
var app = builder.Build();

app.MapPost("/clientapi/collections/{collection}/nodes", async (string collection, HttpRequest request) =>
{
    var filters = JArray.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Cast<JObject>().ToList();
    return Json(collections.GetValueOrDefault(collection)?.Where(entry => filters.All(filter => Passes(entry, filter))).Select(entry => entry.Node));
});
app.MapGet("/signature/certificates/{thumbprint}", (string thumbprint) => Json(Find(thumbprint)?.RawData));
app.MapGet("/signature/certificates", (string subject) => Json(certificates.FirstOrDefault(certificate => certificate.SubjectName.Name == subject)?.RawData));
app.MapGet("/signature/revocation-lists/{thumbprint}", (string thumbprint) =>
{
    var certificate = Find(thumbprint);
    if (certificate == null)
    {
        return Results.NotFound();
    }
    var list = new RevocationList();
    if (certificate.Thumbprint == signer.Thumbprint)
    {
        list.RevokedSignatures.AddRange(collections.Values.SelectMany(entries => entries).Where(entry => entry.Revoked).Select(entry => entry.Node.Signatures[MetadataSignatureKey]));
    }
    list.Signatures[RevocationSignatureKey] = Sign(root, new PayloadGenerator().GeneratePayload(list, revocationPolicy));
    return Json(list);
});
app.MapGet("/download/{**path}", async (string path) =>
{
    await Task.Delay(downloadLatency);
    var file = dataFolders.Select(folder => Path.GetFullPath(Path.Combine(folder, "files", path))).FirstOrDefault(File.Exists);
    return file == null ? Results.NotFound() : Results.File(file, "application/octet-stream", enableRangeProcessing: true);
});
app.Run();

/// <summary>
/// A node of a data folder, with the state and the products it is assigned to.
/// </summary>
class Entry
{
    public NodeState State { get; set; }

    public List<Product> Products { get; set; } = new List<Product>();

    public bool Revoked { get; set; }

    public Node Node { get; set; }
}

/// <summary>
/// A product code and version a node is assigned to.
/// </summary>
class Product
{
    public string ProductCode { get; set; }

    public string Version { get; set; }
}
