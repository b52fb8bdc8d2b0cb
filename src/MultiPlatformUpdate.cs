using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using SE.DAD.Core.Client;
using SE.DAD.Core.Common.Models;
using SE.DAD.Core.Public.Models;
using SE.DAD.SESU.Common.Models;
using SE.DAD.SESU.Common.Validation;
using JaldeMex.DownloadBrick;
using SE.DAD.Signature.Api.Models;
using SE.DAD.Signature.Api.Payload;
using SE.DAD.Signature.Client;
using Serilog;
using CoreSecurityType = SE.DAD.Core.Common.Models.SecurityType;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Wraps one manifest Node whose Data is PackageData. Construction picks the file for the
    /// platform and checks the manifest signature. The class then downloads through its own engine,
    /// verifies the file hashes, can run the file, and reports every step through DownloadProgress.
    /// </summary>
    public class MultiPlatformUpdate : ISesuUpdate, ISesuNotification
    {
        /// <summary>
        /// The process object for starting it having executable update file
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Process _process;

        /// <summary>
        /// Hash string of the update file coming from server.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _fileHashDigitalSignature;

        /// <summary>
        /// Hash string of the update file coming from server.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _sha256DigitalSignature;

        /// <summary>
        /// Hash string of the update file coming from server.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _sha1DigitalSignature;

        /// <summary>
        /// Hash string of the update file coming from server.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _sha512DigitalSignature;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string sha1File;
        /// <summary>
        /// Throttle callback set by the caller.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DownloadThrottleCallback throttleCallback;
        /// <summary>
        /// Manifest node this update is built from.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Node _model;

        /// <summary>
        /// Refers to the data associated with the node.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly PackageData _packageData;

        /// <summary>
        /// User language in 2 letter format
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _language;
       
        /// <summary>
        /// Instance of downloader object
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly NonProductionDownloadChannel _engine;
        /// <summary>
        /// Whole Uri for the download of the corresponding update
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Uri _downloadUri;

        /// <summary>
        /// Number of bytes of the file to download (having url=_downloadUri).
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _downloadSize;

        /// <summary>
        /// Product name set from the settings file
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _productName = string.Empty;

        /// <summary>
        /// Product code set through SetProductIdentity.
        /// For example, in {29DAA424-BD88-40CE-95B7-1D6E5E02E204} this is the string
        /// "29DAA424BD8840CE95B71D6E5E02E204".
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _productCode;

        /// <summary>
        /// The version of the product
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _productVersion;
        
        /// <summary>
        /// Media type of the update file.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MediaType _mediaType;

        /// <summary>
        /// Time when the last download progress event was received.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime? _lastTimeDownloadProgressEventReceived;
        /// <summary>
        /// MetadataSignature
        /// </summary>
        public Dictionary<string, string> MetadataSignature
        {
            // Filled from the manifest data; reading it has no side effect.
            get { return _metadataSignature; }
            set { _metadataSignature = value; }
        }

        public bool IsMetadataValidated
        {
            // Set during construction by ManifestValidation. It is true only when the metadata
            // token, its certificate chain and the revocation lists all checked out. The public
            // setter lets callers overwrite that result.
            get { return _isMetadataValidated; }
            set { _isMetadataValidated = value; }
        }
        /// <summary>
        /// Instance of signature client
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static SignatureApi _signatureApi;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _installFilePath;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _errorsDuringLastDownload;

        /// <summary>
        /// Set by AbortDownload and never cleared in this class, so an aborted instance stays
        /// unusable for downloads.
        /// </summary>
        protected bool _downloadAborted;

        /// <summary>
        /// The number of times DownloadProgress for this instace has been activated. This is just to avoid flooding of log files along the normal
        /// ati-hammering procedures with update instances, and DownloadProgress can be activated A LOT.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long _numDownloadProgressEvents;

        /// <summary>
        /// Whether a cancellation of the current download was requested
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _downloadCancelRequested;
        /// <summary>
        /// Whether the downloaded file is to be run after the download
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _executeAfterDownload;
        /// <summary>
        /// Whether the automatically update
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _automaticUpdate;
        /// <summary>
        /// Whether the forced update
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _forcedUpdate ;
        /// <summary>
        /// Just keep for additional info from SESU backend server this member should be kept here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SecurityType _securityType = SecurityType.NotSigned;

        /// <summary>
        /// Just keep for additional info from SESU backend server this member should be kept here.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<string, string> _metadataSignature = new Dictionary<string, string>();
        /// <summary>
        /// On/off to check if the node metadata has been successfully validated.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isMetadataValidated = false;
        /// <summary>
        /// Creates a new instance of MultiPlatformUpdate, an object representing a single update information coming from
        /// a manifest or from a notification webserver.
        /// </summary>
        /// <param name="model">Manifest node of the update.</param>
        /// <param name="language">String with the user language in 2 letter format (en, es, fr, ...).</param>
        /// <param name="platform">Platform that we are doing SeSu for -- let's say 32bit/64bit</param>
        internal MultiPlatformUpdate(Node model, string language, Platform platform)
        {
            // A null model throws here. Everything after this line reads _packageData without null
            // checks, so the type check below must stay before them.
            _model = model ?? throw new ArgumentNullException(nameof(model));

            if (!(_model.Data is PackageData))
            {
                throw new ArgumentException("The model was not of the expected type", nameof(model));
            }

            _packageData = _model.Data as PackageData;
            _language = language;

            // Each instance owns its engine, and both handlers are attached before any download
            // can start. The engine's own signature check is off because Engine_FinishedEvent
            // compares the file hashes itself.
            _engine = new NonProductionDownloadChannel();
            _engine.ProgressEvent += Engine_ProgressEvent;
            _engine.FinishedEvent += Engine_FinishedEvent;
            _engine.HowToReactOnExistingFile = ReactOnExistingFileMode.CheckIntegrity;
            _engine.MustCheckSignatureAfterDownload = false;

            // Sets _downloadUri, _downloadSize, the expected hashes and _mediaType. When no file
            // fits the platform they keep their defaults, and IsAvailableForInstall rejects the
            // update.
            ExtractUpdateDownloadInfoFromModel(platform);
            StoreIndividualSignature(model);
            AutomaticUpdate = _packageData.AutomaticUpdate;
            ForcedUpdate = _packageData.ForcedUpdate;
            // Never throws: any failure only leaves IsMetadataValidated false and is logged, so
            // construction still succeeds.
            ManifestValidation(model);
        }
        /// <summary>
        /// Cache of certificates by thumbprint.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Dictionary<string, X509Certificate2> cachedCertificates = new Dictionary<string, X509Certificate2>();

        /// <summary>
        /// Cache of signing certificates by subject, with their expiration date.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Dictionary<string, Tuple<X509Certificate2, DateTime>> _cachedSigningCertificates = new Dictionary<string, Tuple<X509Certificate2, DateTime>>();
        /// <summary>
        /// Cache of revocation lists by certificate thumbprint, with their expiration date.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Dictionary<string, Tuple<RevocationList, DateTime>> revocationListSignatureCache = new Dictionary<string, Tuple<RevocationList, DateTime>>();

        /// <summary>
        /// Registry key and entry read and written by IsInVisibilityRollout.
        /// </summary>
        public static readonly string VisibilityRegistryKeyName = StringTable.GetString148();

        public static readonly string VisibilityRegistryEntryName = StringTable.GetString149();

        /// <summary>
        /// Verify if the signature is valid
        /// </summary>
        private X509Certificate2 VerifySignature(string token, string payload)
        {
            // Decodificar o token para extrair o thumbprint do certificado
            var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            // ReadJwtToken only parses the token without checking it. The x5t header is needed
            // first to fetch the certificate whose key is used for the real validation below.
            var jwtToken = handler.ReadJwtToken(token);
            var certificateThumbprint = jwtToken.Header.X5t;

            var certificate = GetCertificateFromBackend(certificateThumbprint);

            // Configurar parâmetros de validação
            var validationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                ValidateAudience = false,
                ValidateIssuer = false,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = GetPublicKeyFromAlgorithm(jwtToken.Header.Alg, certificate)
            };

            // Validar o token
            var claimsPrincipal = handler.ValidateToken(token, validationParameters, out _);
            // The token must carry a "payload" claim equal to the payload generated locally from
            // the same data. Any change in how PayloadGenerator builds the string makes every
            // signature fail. A missing claim yields null and fails the comparison.
            var payloadClaim = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == "payload")?.Value;
            if (payloadClaim != payload)
            {
                throw new Exception("Payload does not match.");
            }
            // Returned so the caller can walk this certificate's issuer chain.
            return certificate;
        }

        /// <summary>
        /// Verify the manifest
        /// </summary>
        private void ManifestValidation(Node model)
        {
            try
            {
                // The excluded elements must match those used when the node was signed, or the
                // payload strings differ.
                var payloadGenerator = new PayloadGenerator();
                var payload = payloadGenerator.GeneratePayload(model, new SignaturePolicy() { ExcludedElements = WhiteListCert.MetadataExcludedElements });
                // A node without the metadata signature key is not an error: it simply stays
                // unvalidated, without a log entry.
                if (model.Signatures.TryGetValue(WhiteListCert.MetadataSignatureKey, out var token))
                {
                    // Order matters: the token is checked against its certificate first, then the
                    // chain is walked through signed revocation lists. Last, the token itself is
                    // looked up among the signatures revoked by any list on that chain.
                    var signingCertificate = VerifySignature(token, payload);
                    (var validCerts, var revokedSignatures) = GetSigningCertificatesRecursive(signingCertificate);
                    if (revokedSignatures.ToList().Contains(token))
                    {
                        throw new Exception($"Signature {token} has been revoked.");
                    }
                    // Validar os certificados com X509Chain
                    using (var chain = new X509Chain())
                    {
                        // Revocation comes from the backend revocation lists checked above, not
                        // from the OS. Trust is anchored by the pinned root in
                        // GetSigningCertificatesRecursive rather than by the machine store.
                        // ExtraStore supplies the certificates collected on the walk so Build can
                        // find the intermediates.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                        chain.ChainPolicy.ExtraStore.AddRange(validCerts.ToArray());

                        if (!chain.Build(signingCertificate))
                        {
                            throw new Exception($"Signature {token} is untrusted. Signing certificate is invalid.");
                        }
                    }

                    // The only place that sets true; every failing step above throws into the
                    // catch below.
                    IsMetadataValidated = true;
                }
                else
                {
                    IsMetadataValidated = false;
                }
            }
            catch (Exception e)
            {
                // Network, parsing, revocation and chain errors all end here and only lower the
                // flag.
                Log.Warning(e, "MultiPlatformUpdate Trust chain failed.");
                IsMetadataValidated = false;
            }
        }

        /// <summary>
        /// Convert propert format for the public key
        /// </summary>
        /// <exception cref="InvalidOperationException">The algorithm is not supported.</exception>
        private Microsoft.IdentityModel.Tokens.SecurityKey GetPublicKeyFromAlgorithm(string algorithm, X509Certificate2 certificate)
        {
            Microsoft.IdentityModel.Tokens.SecurityKey publicKey = null;

            // The header algorithm is upper-cased before comparing with the string table entries;
            // a null algorithm throws here. The first group takes the certificate's ECDsa key, the
            // second its RSA key.
            var upperAlgorithm = algorithm.ToUpperInvariant();
            if (upperAlgorithm == StringTable.GetString65() || upperAlgorithm == StringTable.GetString66() || upperAlgorithm == StringTable.GetString67())
            {
                publicKey = new Microsoft.IdentityModel.Tokens.ECDsaSecurityKey(certificate.GetECDsaPublicKey());
            }
            else if (upperAlgorithm == StringTable.GetString68() || upperAlgorithm == StringTable.GetString69() || upperAlgorithm == StringTable.GetString70()
                || upperAlgorithm == StringTable.GetString71() || upperAlgorithm == StringTable.GetString72() || upperAlgorithm == StringTable.GetString73())
            {
                publicKey = new Microsoft.IdentityModel.Tokens.RsaSecurityKey(certificate.GetRSAPublicKey());
            }
            else
            {
                // Reaches ManifestValidation's catch, so an unknown algorithm leaves the metadata
                // unvalidated.
                throw new InvalidOperationException("Unsupported algorithm: " + algorithm);
            }

            return publicKey;
        }
        /// <summary>
        /// Get the list of signing certificates
        /// </summary>
        private Tuple<HashSet<X509Certificate2>, HashSet<string>> GetSigningCertificatesRecursive(X509Certificate2 cert)
        {
            // Walks from the signing certificate up through its issuers and handles one
            // certificate per pass. The pinned root must be reached within
            // WhiteListCert.MaxCertificateChainLength certificates, the root included.
            var currentCert = cert;
            RevocationList currentRevocationList;
            var certificates = new HashSet<X509Certificate2>();
            var revokedCertificates = new HashSet<string>();
            var revokedSignatures = new HashSet<string>();
            var payloadGenerator = new PayloadGenerator();
            for (var i = 0; i < WhiteListCert.MaxCertificateChainLength; ++i)
            {
                // Each certificate has its own revocation list, fetched by its thumbprint, and
                // that list must be signed by a certificate pinned in RevocationListSignerPins.
                currentRevocationList = GetRevocationList(currentCert.GetCertHashString());

                string payload;
                if (currentRevocationList.Signatures.TryGetValue(WhiteListCert.RevocationListSignatureKey, out var revocationListSignature))
                {
                    payload = payloadGenerator.GeneratePayload(currentRevocationList, new SignaturePolicy() { ExcludedElements = WhiteListCert.RevocationListExcludedElements });
                    var parentCertificate = VerifySignature(revocationListSignature, payload);
                    if (!HasPinnedThumbprintAndPublicKey(parentCertificate, WhiteListCert.RevocationListSignerPins))
                    {
                        throw new Exception($"[dad-integrity] Certificate with thumbprint {currentCert.GetCertHashString()} has been signed by a parent certificate issued by an untrust issuer. Certificate thumbprint: {parentCertificate.GetCertHashString()}");
                    }
                }
                else
                {
                    throw new Exception($"[dad-integrity] Certificate with thumbprint {currentCert.GetCertHashString()} has been revoked. Revocation list does not contain signature {WhiteListCert.RevocationListSignatureKey} since it is untrusted.");
                }

                // Revocations accumulate over the whole walk, so the returned signature set holds
                // entries from every list on the chain.
                revokedSignatures.UnionWith(currentRevocationList.RevokedSignatures);
                revokedCertificates.UnionWith(currentRevocationList.RevokedCertificates);
                certificates.Add(currentCert);
                // Every certificate collected so far is rechecked after each union, so a list
                // fetched higher up can still revoke a certificate lower in the chain.
                if (certificates.Any(certificate => revokedCertificates.Contains(certificate.GetCertHashString())))
                {
                    throw new Exception($"[dad-integrity] Invalid signature chain. Certificate {cert.GetCertHashString()}.");
                }

                // The only successful exit: a certificate matching a root pin by both thumbprint
                // and public key. The returned set includes that root.
                if (HasPinnedThumbprintAndPublicKey(currentCert, WhiteListCert.RootCertificatePins)) return new Tuple<HashSet<X509Certificate2>, HashSet<string>>(certificates, revokedSignatures);
                // A self-signed certificate that is not a pinned root ends the walk. Otherwise the
                // next lookup would fetch the same subject again.
                if (currentCert.IssuerName.Name == currentCert.SubjectName.Name)
                {
                    throw new Exception($"Chain Not Valid! Certificate {currentCert.GetCertHashString()} is self-signed.");
                }

                // The parent is found by the issuer's distinguished name string, which is also the
                // cache key in GetSignerCertificateFromBackend.
                currentCert = GetSignerCertificateFromBackend(currentCert.IssuerName.Name);
            }

            // Reached when no pinned root appears within the allowed length.
            throw new Exception(string.Format("Certificate chain for {0} cannot be retrived, more than {1} certificates has been signed other certificates.", cert.GetCertHashString(), WhiteListCert.MaxCertificateChainLength));
        }

        /// <summary>
        /// Get the signing certificate from backend
        /// </summary>
        private X509Certificate2 GetSignerCertificateFromBackend(string subject)
        {
            // Entries are keyed by subject and kept for 7 days. An expired entry is dropped and
            // fetched again.
            if (_cachedSigningCertificates.TryGetValue(subject, out var cachedEntry))
            {
                (var cert, var validUntil) = cachedEntry;
                if (DateTime.UtcNow < validUntil)
                {
                    return cert;
                }

                _cachedSigningCertificates.Remove(subject);
            }

            // Every backend fetch builds a new client against the notification server address read
            // from the registry and replaces the shared static _signatureApi.
            _signatureApi = new SignatureApi(new ApiClient
                (new HttpClient { BaseAddress = new Uri(SesuConnect.GetServerUrl(NotificationServer.FromRegistry)) }));
            // Task.Run with .Result blocks the calling thread until the call completes. Running
            // the call on the thread pool keeps it from resuming on the caller's synchronization
            // context. Failures arrive wrapped in AggregateException.
            var signingCertificate = Task.Run(async () => await _signatureApi.GetCertificateBySubject(subject)).Result;
            _cachedSigningCertificates.Add(subject, Tuple.Create(signingCertificate, DateTime.UtcNow + TimeSpan.FromDays(7)));
            return signingCertificate;
        }

        /// <summary>
        /// Verify the pinned certificate
        /// </summary>
        private bool HasPinnedThumbprintAndPublicKey(X509Certificate2 cert, Dictionary<string, string> thumbprintToPublicKey)
        {
            // A null certificate never matches a pin.
            if (cert == null)
                return false;

            // GetCertHashString and the stored pin are both upper-cased, yet the dictionary lookup
            // uses the upper-cased thumbprint with the dictionary's own comparer. Pin keys
            // therefore have to be stored upper-case unless that comparer ignores case.
            var thumbprint = cert.GetCertHashString().ToUpperInvariant();
            var publickey = cert.GetPublicKeyString().ToUpperInvariant();
            // Thumbprint and public key must both match; a known thumbprint with a different key
            // is rejected.
            if (!thumbprintToPublicKey.TryGetValue(thumbprint, out var publicKeyFromPin) || publicKeyFromPin.ToUpperInvariant() != publickey)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get the certificate with signed thumbprint
        /// </summary>
        private X509Certificate2 GetCertificateFromBackend(string thumbprint)
        {
            // Certificates fetched by thumbprint are cached for the life of the process, with no
            // expiry. A null thumbprint makes the dictionary lookup throw.
            if (cachedCertificates.TryGetValue(thumbprint, out var cachedCert))
            {
                return cachedCert;
            }
            _signatureApi = new SignatureApi(new ApiClient
                (new HttpClient { BaseAddress = new Uri(SesuConnect.GetServerUrl(NotificationServer.FromRegistry)) }));
            var certificate = Task.Run(async () => await _signatureApi.GetCertificateByThumbprintAsync(thumbprint)).Result;
            cachedCertificates.Add(thumbprint, certificate);
            return certificate;
        }

        /// <summary>
        /// Get the revocation list
        /// </summary>
        private RevocationList GetRevocationList(string thumbprint)
        {
            // Entries are keyed by the thumbprint of the certificate the list belongs to and are
            // dropped once their expiry time passes.
            if (revocationListSignatureCache.TryGetValue(thumbprint, out var cached))
            {
                (var revocationList, var expirationDate) = cached;
                if (DateTime.UtcNow < expirationDate)
                {
                    return revocationList;
                }

                revocationListSignatureCache.Remove(thumbprint);
            }

            _signatureApi = new SignatureApi(new ApiClient
                (new HttpClient { BaseAddress = new Uri(SesuConnect.GetServerUrl(NotificationServer.FromRegistry)) }));
            var downloadedRevocationList = Task.Run(async () => await _signatureApi.GetRevocationListAsync(thumbprint)).Result;
            // Only lists carrying the signer token are cached. Unsigned lists are returned
            // uncached, and GetSigningCertificatesRecursive rejects them.
            if (downloadedRevocationList.Signatures.TryGetValue(WhiteListCert.RevocationListSignatureKey, out string token))
            {
                try
                {
                    var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                    var jwtToken = handler.ReadJwtToken(token);
                    // The cache time is the earlier of the token's ValidTo and one hour from now.
                    // A token valid for 20 more minutes is cached 20 minutes; one valid for a day
                    // is cached one hour. A token without expiry reports DateTime.MinValue, so its
                    // entry is already expired on the next lookup.
                    var expiredDate = jwtToken.ValidTo < DateTime.UtcNow + TimeSpan.FromHours(1) ?
                        jwtToken.ValidTo : DateTime.UtcNow + TimeSpan.FromHours(1);
                    revocationListSignatureCache.Add(thumbprint, Tuple.Create(downloadedRevocationList, expiredDate));
                }
                catch (Exception e)
                {
                    // A token that cannot be parsed only skips caching; the list is still returned
                    // to the caller.
                    Log.Warning(e, "Revocation List does not contain signing signature.");
                }
            }

            return downloadedRevocationList;
        }
        /// <summary>
        /// Generate individual signature for the parts of the node to check
        /// </summary>
        private void StoreIndividualSignature(Node model)
        {
            // One dictionary is shared by all files of the node, and the first value seen for each
            // security type is kept.
            var fileHashes = new Dictionary<CoreSecurityType, String>();
            foreach (var file in model.Files)
            {
                // The engine's table is keyed by node id, so the first file to get here registers
                // the hashes. Any later file finds the id present and changes nothing.
                if (!_engine.SecurityType.ContainsKey(model.NodeId))
                {
                    foreach (var store in file.Security)
                    {
                        if (!fileHashes.ContainsKey(store.Key))
                        {
                            fileHashes.Add(store.Key, store.Value.ToString());
                        }
                    }
                    _engine.SecurityType.Add(model.NodeId, fileHashes);
                }
            }
        }
        /// <summary>
        /// Constructor helper used to get the download info from the creation model object of this update wrapper.
        /// </summary>
        /// <param name="platform">Used to determine if 32 or 64 bits install&download are required</param>
        private void ExtractUpdateDownloadInfoFromModel(Platform platform)
        {
            string url = null;

            var requiredArchitectureAsString = GetArchitectureValueForPlatform(platform);

            string fileIdWithFittingArchitecture = null;
            long fileSizeWithFittingArchitecture = 0;

            // The first file whose architecture metadata contains the required value as a
            // substring, and that also has a URL, is chosen. A matching file without a URL is
            // passed over.
            foreach (var fileDescriptor in _model.Files)
            {
                if (fileDescriptor.Metadata.ContainsKey(FileDescConstants.MetaDataKeyArchitecture) &&
                    fileDescriptor.Metadata[FileDescConstants.MetaDataKeyArchitecture].ToString().Contains(requiredArchitectureAsString))
                {
                    fileIdWithFittingArchitecture = fileDescriptor.Id;
                    fileSizeWithFittingArchitecture = fileDescriptor.Size;
                    if (_model.Urls.ContainsKey(fileIdWithFittingArchitecture))
                    {
                        url = _model.Urls[fileIdWithFittingArchitecture].Url;
                        RetrieveAssociatedDigitalSignature(fileDescriptor);
                        GetMediaType(FileDescConstants.MetaDataKeyMediaType, fileDescriptor);

                        break;
                    }
                }
            }

            // With no fitting file the URI stays null and the update is later rejected by
            // IsAvailableForInstall.
            if (string.IsNullOrEmpty(url))
            {
                Log.Warning($"Could not download update for the current architecture, or the update does not have valid url: {Title}");
                return;
            }

            // A malformed URL is logged instead of thrown. _downloadUri then stays null, because
            // the Uri is built before either field is assigned.
            try
            {
                SetDownloadUrlAndDownloadSize(url, fileSizeWithFittingArchitecture);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExtractUpdateDownloadInfoFromModel() got an exception when calling SetDownloadUrlAndDownloadSize with title={0}, url={1}", Title, url);
            }
        }

        private void SetDownloadUrlAndDownloadSize(string url, long downloadSize)
        {
            _downloadUri = new Uri(url);
            _downloadSize = downloadSize;

            Log.Information($"Download URL for {Title} is {_downloadUri.ToString()}");
        }

        private void GetMediaType(string element, FileDesc fileDescriptor)
        {
            // Deleted doubles as the "unknown" marker. It stays when the metadata is missing, null
            // or unparsable, and IsAvailableForInstall then rejects the update.
            _mediaType = MediaType.Deleted;
            try
            {
                if (fileDescriptor.Metadata.ContainsKey(element) && fileDescriptor.Metadata[element] != null)
                {
                    var mediaTypeString = fileDescriptor.Metadata[element].ToString();
                    // Quoting turns the raw value into a JSON string so Json.NET can convert it to
                    // the enum by name. For example File becomes "\"File\"".
                    var json = "\"" + mediaTypeString + "\"";

                    _mediaType = (MediaType)JsonConvert.DeserializeObject(json, typeof(MediaType));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ExtractUpdateDownloadInfoFromModel() got an exception while reading metadata UlcMediaType");
            }

            // A manifest that really says Deleted is logged the same as a failed read.
            if (_mediaType == MediaType.Deleted)
            {
                Log.Error("MediaType could not be determined or is unknown.");
            }
        }

        private void RetrieveAssociatedDigitalSignature(FileDesc fileDescriptor)
        {
            // Each hash type is optional. An absent one stays null and is ignored by
            // IsHashMismatch after the download.
            if (fileDescriptor.Security.ContainsKey(CoreSecurityType.Sha512))
            {
                _sha512DigitalSignature = fileDescriptor.Security[CoreSecurityType.Sha512].ToString();
            }

            if (fileDescriptor.Security.ContainsKey(CoreSecurityType.Sha1))
            {
                _sha1DigitalSignature = fileDescriptor.Security[CoreSecurityType.Sha1].ToString();
            }

            if (fileDescriptor.Security.ContainsKey(CoreSecurityType.Sha256))
            {
                _sha256DigitalSignature = fileDescriptor.Security[CoreSecurityType.Sha256].ToString();
            }

            if (fileDescriptor.Security.ContainsKey(CoreSecurityType.File))
            {
                _fileHashDigitalSignature = fileDescriptor.Security[CoreSecurityType.File].ToString();
            }
        }

        /// <summary>
        /// Gets the architecture value for the install file that the client can download/install
        /// </summary>
        /// <param name="platform">Platform that we are doing SeSu for -- let's say 32bit/64bit</param>
        private static string GetArchitectureValueForPlatform(Platform platform)
        {
            string requiredArchitectureAsString;
            switch (platform)
            {
                case Platform.Windows32Bit:
                    {
                        requiredArchitectureAsString = FileDescConstants.ArchitectureValueWin32;
                        break;
                    }
                case Platform.Windows64Bit:
                    {
                        requiredArchitectureAsString = FileDescConstants.ArchitectureValueWin64;
                        break;
                    }
                default:
                    {
                        // Any other platform value falls back to the bitness of the operating
                        // system, not of the running process.
                        requiredArchitectureAsString = Environment.Is64BitOperatingSystem
                            ? FileDescConstants.ArchitectureValueWin64
                            : FileDescConstants.ArchitectureValueWin32;

                        break;
                    }
            }

            return requiredArchitectureAsString;
        }

        /// <summary>
        /// Sets the product code and the product version of this update.
        /// </summary>
        /// <param name="productGuid">Guid (Product code)</param>
        /// <param name="productVersion">Product version</param>
        internal void SetProductIdentity(Guid productGuid, string productVersion)
        {
            // The "N" format gives 32 hex digits without hyphens or braces, upper-cased here, as
            // in the example on _productCode.
            SetProductCode(productGuid.ToString("N").ToUpperInvariant());
            SetProductVersion(productVersion);
        }

        /// <summary>
        /// Title of the manifest node this object is associated to (the [display
        /// name] thing between brackets).
        /// </summary>
        public string Title
        {
            get
            {
                // Falls back to the default language and then to a fixed placeholder text, so a
                // missing translation still returns text.
                return GetTranslation(_packageData.DisplayName);
            }
        }
        /// <summary>
        /// Simply returns the ProductCode variable of this instance.
        /// </summary>
        public string ProductCode
        {
            get { return _productCode; }
        }

        /// <summary>
        /// Simply sets the ProductCode variable of this instance.
        /// </summary>
        /// <param name="value">String with new value to set</param>
        private void SetProductCode(string value)
        {
            _productCode = value;
        }

        /// <summary>
        /// Sets the product name taken from the settings file.
        /// </summary>
        public string ProductNameFromLuSettingsFile
        {
            set
            {
                _productName = value;
            }
        }
        /// <summary>
        /// Product name, based in Settings file and if that is not set, the
        /// product display name
        /// </summary>
        public string ProductName
        {
            get
            {
                // A non-empty name from the settings file always wins over the display name.
                if (!string.IsNullOrEmpty(_productName))
                    return _productName;
                return ProductDisplayName;
            }
        }

        /// <summary>
        /// Display name of the product.
        /// </summary>
        public string ProductDisplayName
        {
            get
            {
                return StringTable.GetString98();
            }
        }

        /// <summary>
        /// Simply returns the ProductVersion variable of this instance.
        /// </summary>
        public string ProductVersion
        {
            get { return _productVersion; }
        }

        /// <summary>
        /// Simply sets the _productVersion variable of this instance.
        /// </summary>
        /// <param name="value">String with new value to set</param>
        private void SetProductVersion(string value)
        {
            _productVersion = value;
        }

        public string Id
        {
            get
            {
                return _model.NodeId;
            }
        }

        /// <summary>
        /// Description of the update, string provided by the publisher. Preferibly, this will
        /// be not null and not empty. That is not a premise to accomplish by valid manifests
        /// (or valid packages).
        /// </summary>
        public string Description
        {
            get
            {
                return GetTranslation(_packageData.Description);
            }
        }

        /// <summary>
        /// Security type of this update.
        /// </summary>
        public SecurityType SecurityType
        {
            get { return _securityType; }
        }

        private void SetSecurityType(SecurityType value)
        {
            _securityType = value;
        }


        /// <summary>
        /// This one is mandatory from publisher side.
        /// </summary>
        public DateTime AvailabilityDate
        {
            get { return _packageData.StartDate; }
        }

        /// <summary>
        /// A string with the url of a web page with capable info for going an a bit further.
        /// </summary>
        public string AdditionalInfoAddress
        {
            get
            {
                return GetTranslation(_packageData.AdditionalInfoUrl);
            }
        }

        /// <summary>
        /// A nice Uri representation of AdditionalInfoAddress.
        /// </summary>
        public Uri AdditionalInfoUri
        {
            get
            {
                Uri myReturnValue = null;
                if (!string.IsNullOrEmpty(AdditionalInfoAddress))
                {
                    try
                    {
                        myReturnValue = new Uri(AdditionalInfoAddress);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Url of app info invalid!");
                        myReturnValue = null;
                    }
                }

                return myReturnValue;
            }
        }

        /// <summary>
        /// Severity level of this update.
        /// </summary>
        public SeverityType Severity
        {
            get
            {
                var retValue = SeverityType.Normal;
                // Only Critical maps to Critical; every other package severity is reported as
                // Normal.
                if (_packageData.Severity == PackageSeverity.Critical)
                {
                    retValue = SeverityType.Critical;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Does a proper translation of DownloadUrl variable
        /// </summary>
        public string DownloadAddress
        {
            get { return _downloadUri?.ToString(); }
        }

        /// <summary>
        /// Returns a nice Uri version of DownloadAddress.
        /// </summary>
        public Uri DownloadUri
        {
            get
            {
                Uri myReturnValue;
                try
                {   //forcing copy of Uri object
                    // A null _downloadUri makes the Uri constructor throw ArgumentNullException,
                    // which is caught so the property returns null.
                    myReturnValue = new Uri(_downloadUri?.ToString());
                }
                catch (ArgumentNullException ex)
                {
                    Log.Error(ex, StringTable.GetString100());
                    myReturnValue = null;
                }
                catch (UriFormatException ex)
                {
                    Log.Error(ex, StringTable.GetString101());
                    myReturnValue = null;
                }

                return myReturnValue;
            }
        }

        /// <summary>
        /// Number of the file to be downloaded (important for showing
        /// a progress bar of the download).
        /// </summary>
        public long DownloadSize
        {
            get { return _downloadSize; }
        }

        /// <summary>
        /// This is a transformation of "additional installation instructions". These
        /// instructions will be a unique string or a table matching any posibility of
        /// installation format. Then, this property here will be filled and presented using
        /// the current language settings.
        /// </summary>
        public string AdditionalInstallInstructions
        {
            get
            {
                return GetTranslation(_packageData.InstallationInstruction);
            }
        }

        /// <summary>
        /// Type of update
        /// </summary>
        public UpdateType UpdateType
        {
            get
            {
                UpdateType myReturnValue;
                // Deleted and every other unlisted media type report Unknown.
                switch (_mediaType)
                {
                    case MediaType.File:
                        myReturnValue = UpdateType.SingleFile;
                        break;
                    case MediaType.FileSync:
                        myReturnValue = UpdateType.FileSync;
                        break;
                    case MediaType.UlcWebUpdate:
                        myReturnValue = UpdateType.WebUpdate;
                        break;
                    default:
                        myReturnValue = UpdateType.Unknown;
                        break;
                }
                return myReturnValue;
            }
        }
        /// <summary>
        /// Throttle callback member, it is injected to the lower layers to be
        /// properly used.
        /// </summary>
        public DownloadThrottleCallback ThrottleCallback
        {
            get { return throttleCallback; }
            set { throttleCallback = value; }
        }

        /// <summary>
        /// Path of the downloader Windows file system (only usable if the file finished downloading) :(
        /// </summary>
        public string LastTriedDownloadPath
        {
            get { return _installFilePath; }
            protected set { _installFilePath = value; }
        }

        /// <summary>
        /// Errors collected during the last download; a new message is appended
        /// to the existing ones.
        /// </summary>
        public string ErrorsDuringLastDownload
        {
            get { return _errorsDuringLastDownload; }
            set
            {
                // Setting null or empty clears the text, and the first message replaces an empty
                // value. Later messages are appended after the string-table separator, so "A" then
                // "B" gives "A", the separator, then "B".
                if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(_errorsDuringLastDownload))
                {
                    _errorsDuringLastDownload = value;
                    return;
                }

                _errorsDuringLastDownload = _errorsDuringLastDownload + StringTable.GetString102() + value;
            }
        }

        /// <summary>
        /// get the number of times DownloadProgress for this instace has been activated.
        /// This is just to avoid flooding of log files along the normal
        /// ati-hammering procedures with update instances, and DownloadProgress
        /// can be activated A LOT.
        /// </summary>
        public long NumDownloadProgressEvents
        {
            get { return _numDownloadProgressEvents; }
            protected set { _numDownloadProgressEvents = value; }
        }



        public bool IsDownloadBusy
        {
            get
            {
                var retValue = false;
                // After AbortDownload this is always false, even while the engine or a started
                // process is still running. Otherwise it stays true until the started file's
                // process has exited.
                if (!_downloadAborted)
                {
                    if (_engine.IsBusy || _process != null)
                    {
                        retValue = true;
                    }
                    else
                    {
                        retValue = false;
                    }
                }

                return retValue;
            }

        }

        public bool AutomaticUpdate
        {
            get { return _automaticUpdate; }
            set { _automaticUpdate = value; }
        }

        public bool ForcedUpdate
        {
            get { return _forcedUpdate; }
            set { _forcedUpdate = value; }
        }

        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        /// <summary>
        /// Helper for getting the translation of several properties.
        /// </summary>
        /// <param name="translations">The translations by language</param>
        /// <returns>The translated text or a fixed message if the language keys are not found in the dictionary provided by the node.</returns>
        private string GetTranslation(Dictionary<string, string> translations)
        {
            var defaultMsg = "Translation not found in L10NRecords or Concrete CXn!";
            string defaultLanguage = StringTable.GetString95();
            var retValue = defaultMsg;

            if (translations == null)
            {
                Log.Error("The translation dictionary is null!");
            }
            else if (translations.ContainsKey(_language))
            {
                retValue = translations[_language];
            }
            else if (translations.ContainsKey(defaultLanguage))
            {
                retValue = translations[defaultLanguage];
            }
            else
            {
                Log.Error("Translation not found in L10NRecords or Concrete CXn!");
            }

            return retValue;
        }

        /// <summary>
        /// Stops the current download asap, if there is one.
        /// </summary>
        /// <returns>True if a running download was asked to stop.</returns>
        public bool CancelDownloadAsap()
        {
            var cancelled = false;
            // The flag is set only for a running download. The progress and finished handlers read
            // it to report cancellation instead of failure.
            if (IsDownloadBusy)
            {
                _downloadCancelRequested = true;
                _engine.StopDownloadAsap();
                cancelled = true;
            }

            return cancelled;
        }

        /// <summary>
        /// Start a download process, and run the downloaded file at the end
        /// when withExecute is set to true.
        /// </summary>
        /// <param name="targetFolderPath">Target folder of the file -- probably the Windows temporal folder.</param>
        /// <param name="targetFileName">Filename to set for the downloaded file</param>
        /// <param name="proxyDescription">Supports downloads through proxy users/passwords descriptions</param>
        /// <param name="withExecute">Whether the downloaded file is to be run after a successful download</param>
        /// <returns>If the download couldn't be started because there was already a download going on, or other kind of
        /// resource being busy, this method will return a nice enumerated with the cause.</returns>
        public StartDownloadResult StartDownload(string targetFolderPath, string targetFileName, ProxyDescription proxyDescription = null, bool withExecute = false)
        {
            Log.Information("Downloading " + DownloadAddress);
            var myReturnValue = StartDownloadResult.Succeeded;
            // Clears errors from any earlier download, since the setter treats empty as a reset.
            ErrorsDuringLastDownload = string.Empty;


            // Without a name, the text after the last '/' of the address is used, query string
            // included. For example ".../files/setup.exe" gives "setup.exe". An address ending in
            // '/' throws.
            if (string.IsNullOrEmpty(targetFileName) && DownloadAddress != null)
            {
                var lastSlash = DownloadAddress.LastIndexOf("/", StringComparison.InvariantCultureIgnoreCase);
                if (lastSlash >= 0 && DownloadAddress.Length > lastSlash + 1)
                {
                    targetFileName = DownloadAddress.Substring(lastSlash + 1);
                }
                else
                {
                    throw new UnknownSesuException("updateURI was not manipulable (? or /) in " + DownloadAddress);
                }
            }

            // Set before the aborted and busy checks. A call that returns without starting still
            // changes the path the finished handler later moves, hashes and runs.
            LastTriedDownloadPath = Path.Combine(targetFolderPath, targetFileName);

            // Once aborted, an instance never starts another download.
            if (_downloadAborted)
            {
                myReturnValue = StartDownloadResult.LastWasAborted;
            }
            else if (_engine.IsBusy)
            {
                myReturnValue = StartDownloadResult.UpdateIsCurrentlyDownloaded;
            }
            else
            {
                // The cancel flag is cleared only when a download really starts, so an earlier
                // cancel does not leak into it.
                _downloadCancelRequested = false;
                _executeAfterDownload = withExecute;
                NetworkCredential proxyCurrentNetworkCredentialToUse = null;
                if (proxyDescription != null && proxyDescription.ProxyCredential != null)
                {
                    // Only the proxy credential is handed to the engine.
                    proxyCurrentNetworkCredentialToUse = proxyDescription.ProxyCredential;
                }

                _engine.NetworkCredentialToUse = proxyCurrentNetworkCredentialToUse;
                // The engine gets only the folder and saves under the address's last segment.
                // Engine_FinishedEvent later renames the file to LastTriedDownloadPath.
                _engine.StartDownload(_downloadUri, targetFolderPath);
            }

            return myReturnValue;
        }

        /// <summary>
        /// Called by the download engine while it is downloading the corresponding
        /// file. This one just raises DownloadProgress ASAP.
        /// </summary>
        /// <param name="sender">Sender of this event, the download engine.</param>
        /// <param name="eventArguments">Unused.</param>
        private void Engine_ProgressEvent(object sender, EventArgs eventArguments)
        {
            // Re-issues the stop on every progress event after an abort; the event is still
            // reported below.
            if (_downloadAborted)
            {
                Log.Error($"User aborted the download of {Title}");
                _engine.StopDownloadAsap();
            }

            _numDownloadProgressEvents++;
            // Logs only every 25th event to keep the log small; the throttle message below shares
            // this counter.
            if (_numDownloadProgressEvents % 25 == 0)
            {
                Log.Information("Downloading {0} -- {1} from {2}", Title, _engine.DownloadedFileSizeInBytes, _engine.TotalFileSizeInBytes);
            }

            var dpea = new DownloadProgressEventArgs(DownloadStage.DAD_DOWNLOADING, _engine.DownloadedFileSizeInBytes, _engine.TotalFileSizeInBytes, null);
            // After a cancel request, every later progress event reports the cancelled stage
            // instead of the downloading stage.
            if (_downloadCancelRequested)
            {
                Log.Information("The download has been aborted intentionally by the user");
                dpea = new DownloadProgressEventArgs(DownloadStage.WORKER_DOWNLOAD_CANCELLED, _engine.DownloadedFileSizeInBytes, _engine.TotalFileSizeInBytes, null);
            }

            DownloadProgress?.Invoke(this, dpea);

            // Throttling needs a previous timestamp, so the first event after construction is
            // never delayed.
            if (ThrottleCallback != null && ThrottleCallback.Invoke() && _lastTimeDownloadProgressEventReceived.HasValue)
            {
                // Introduce sleeping period of RTO*2 so that the download speed drops aproximately by half
                // (Speed calulation takes current time between Last received DATA packet and next incoming DATA packet and calculates
                //  based on data size and the time passed since between the receipt of those packets, but does not take the sleep period into account,
                //  hence the sleeping period of RTO*2 will cause the calculated speed to drop by approx. by 50%)
                TimeSpan durationSinceLastPacket = DateTime.Now - _lastTimeDownloadProgressEventReceived.Value;
                // The gap is truncated to whole milliseconds before doubling. Events 40 ms apart
                // give an 80 ms sleep, and a gap under 1 ms gives none. The sleep blocks whichever
                // thread raised the engine event.
                int sleepPeriod = (int)durationSinceLastPacket.TotalMilliseconds * 2;
                if (sleepPeriod > 0)
                {
                    Thread.Sleep(sleepPeriod);
                    if ((_numDownloadProgressEvents % 25) == 0)
                    {
                        Log.Information("Downloader is throttled, sleeping for " + sleepPeriod.ToString() + " ms");
                    }
                }
            }
            // Stamped after the sleep, so the next gap excludes the sleep and the delay does not
            // keep growing.
            _lastTimeDownloadProgressEventReceived = DateTime.Now;
        }

        /// <summary>
        /// Called by the download engine when it has finished downloading
        /// the corresponding file. This one just raises DownloadProgress ASAP
        /// and triggers a not blocking process execution of the downloaded upgrade file.
        /// </summary>
        /// <param name="sender">Sender of this event, the download engine.</param>
        /// <param name="eventArguments">Unused.</param>
        private void Engine_FinishedEvent(object sender, EventArgs eventArguments)
        {
            // Any of the checks below can clear this flag, and only a download that passes them
            // all is announced as ended or executed.
            var isDownloadSuccessful = true;

            //--- first check for exceptions in DownloadBrick -------------------
            if (!_engine.IsLocalFileReadyToUse)
            {
                // if not then it isn't necessary to got further please see below
                Log.Error("SeSu was not able to fully download the update. (note: don't forget to check SR ticket in SDK)");
                isDownloadSuccessful = false;
            }
            else
            {
                // Sends a final progress event with the full byte counts before the end events.
                var dpeaDoubleEnd = new DownloadProgressEventArgs(DownloadStage.DAD_DOWNLOADING, _engine.DownloadedFileSizeInBytes, _engine.TotalFileSizeInBytes, null);
                DownloadProgress?.Invoke(this, dpeaDoubleEnd);

                // The engine saves the file under the last segment of its address; it is moved to
                // the file name asked for, which the checks and the execution below use.
                var downloadedPath = Path.Combine(Path.GetDirectoryName(LastTriedDownloadPath), Path.GetFileName(_downloadUri.LocalPath));
                // Paths are compared ignoring case; when they are equal, the file is already where
                // the later steps expect it.
                if (!string.Equals(downloadedPath, LastTriedDownloadPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The existing target is deleted first because File.Move fails when the
                        // destination exists; deleting a missing file does not throw.
                        File.Delete(LastTriedDownloadPath);
                        File.Move(downloadedPath, LastTriedDownloadPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Exception while moving the downloaded file to " + LastTriedDownloadPath);
                        isDownloadSuccessful = false;
                    }
                }
            }

            //--- check if any exception occurred during the last download ------
            var exception = _engine.ExceptionCaughtDuringLastDownload;
            if (exception != null)
            {
                Log.Error(exception, "Exception happened during download");
                ErrorsDuringLastDownload = "Download failure: " + exception.Message;

                if (DownloadProgress != null)
                {
                    var dpeaEx = new DownloadProgressEventArgs(DownloadStage.WORKER_EXCEPTION, -1, -1, exception);
                    DownloadProgress(this, dpeaEx);
                }
                isDownloadSuccessful = false;
            }

            //--- last check: if integrity is damaged discard file --------------
            if (isDownloadSuccessful)
            {
                // Each call starts by setting exception to null, so afterwards it only holds the
                // outcome of the last comparison.
                var sha512ControlResult = CompareAllDigitalSignature(_sha512DigitalSignature, out var sha512LocalFile, ref exception);
                var sha1ControlResult = CompareAllDigitalSignature(_sha1DigitalSignature, out var sha1LocalFile, ref exception);
                var sha256ControlResult = CompareAllDigitalSignature(_sha256DigitalSignature, out var sha256LocalFile, ref exception);
                var fileHashControlResult = CompareAllDigitalSignature(_fileHashDigitalSignature, out var fileHashLocalFile, ref exception);
                var sha1FileControlResult = CompareAllDigitalSignature(sha1File, out var sha1FileLocalFile, ref exception);

                // A hash counts only when an expected value was given. A file with no expected
                // hashes at all passes this block.
                if (IsHashMismatch(_sha512DigitalSignature, sha512ControlResult)
                    || IsHashMismatch(_sha1DigitalSignature, sha1ControlResult)
                    || IsHashMismatch(_sha256DigitalSignature, sha256ControlResult)
                    || IsHashMismatch(_fileHashDigitalSignature, fileHashControlResult)
                    || IsHashMismatch(sha1File, sha1FileControlResult))
                {
                    Log.Debug($"Failure in too much signature comparisons for the file {LastTriedDownloadPath}");
                    isDownloadSuccessful = false;
                    // The file is kept only when the shared setting asks to keep files with bad
                    // signatures.
                    if (!SharedBrickHelpers.KeepFilesWithBadSignature())
                    {
                        try
                        {
                            Log.Information("A status is ULTRA wrong, let's delete the file (using U/I setting FY_DISCARD_INVALID_PACKAGES=true): " + LastTriedDownloadPath);
                            File.Delete(LastTriedDownloadPath);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Exception while removing file which is not valid");
                        }
                    }

                    if (DownloadProgress != null)
                    {
                        var exSignFailed = new InvalidSignatureException(_sha512DigitalSignature, sha512LocalFile, exception);

                        var dpeaSignFailed = new DownloadProgressEventArgs(DownloadStage.DAD_DOWNLOAD_FAIL, -1, -1, exSignFailed);

                        DownloadProgress.Invoke(this, dpeaSignFailed);
                    }
                }
            }

            //--- if there's no problem then raise the event for everybody ------
            if (DownloadProgress != null)
            {
                // Both are plain bools, so & gives the same result as &&.
                if (!_downloadCancelRequested & isDownloadSuccessful)
                {
                    var dpeaEnd = new DownloadProgressEventArgs(DownloadStage.DAD_DOWNLOAD_END, -1, -1, null);
                    DownloadProgress.Invoke(this, dpeaEnd);
                }

                //--- finally we must inform about ending ----------------------
                var dpeaOverallEnd = new DownloadProgressEventArgs(DownloadStage.WORKER_ENDING, -1, -1, null);

                // A cancel overrides success: it reports the cancelled stage, resets the request
                // and blocks the execution below.
                if (_downloadCancelRequested)
                {
                    dpeaOverallEnd.SetStage(DownloadStage.WORKER_DOWNLOAD_CANCELLED);
                    _downloadCancelRequested = false;
                    isDownloadSuccessful = false;
                    DownloadProgress.Invoke(this, dpeaOverallEnd);
                }
                else if (!_executeAfterDownload || !isDownloadSuccessful)
                {
                    DownloadProgress.Invoke(this, dpeaOverallEnd);
                }
                else
                {
                    Log.Debug("DownloadBrick library already did execute the file");
                }
            }

            //--- if wanted start the downloaded file -----
            if (_executeAfterDownload && isDownloadSuccessful)
            {
                Log.Debug("Checking integrity of the downloaded file");
                // The file runs only if the engine's own integrity check also passes.
                if (_engine.IntegrityCheck(LastTriedDownloadPath))
                {
                    StartDownloadedFile();
                    return;
                }

                Log.Error("Hash / signature comparison failed");
            }
        }

        /// <summary>
        /// Runs the downloaded file, first directly and then through the shell if needed.
        /// </summary>
        private void StartDownloadedFile()
        {
            var retryWithShellExecute = false;
            var dpea = new DownloadProgressEventArgs(DownloadStage.DAD_EXECUTION_START, -1, -1, null);
            DownloadProgress?.Invoke(this, dpea);

            //--- System.Diagnostics.Process starter ----------------------
            var process = new Process { StartInfo = { FileName = LastTriedDownloadPath, UseShellExecute = false }, EnableRaisingEvents = true };
            process.Exited += _process_Exited;

            try
            {
                // A false return sends the file to the shell retry below, and the handler is
                // removed so this process object never reports an exit.
                if (!process.Start())
                {
                    process.Exited -= _process_Exited;
                    retryWithShellExecute = true;
                }
                else
                {
                    // Kept so IsDownloadBusy stays true until the process exits.
                    _process = process;
                }
            }
            catch (Win32Exception win32Ex)
            {
                // 740 means the file needs elevation. Starting it through the shell lets Windows
                // show the elevation prompt.
                if (win32Ex.NativeErrorCode == 740)
                {
                    Log.Information(win32Ex, "NativeErrorCode == 740: this is an admin operation, trying again with the admin privilege prompt.");
                    retryWithShellExecute = true;
                }
                else
                {
                    Log.Error(win32Ex, "OS raised an unknwon excepion when I tried to run the downloaded file, notifying UI about an exception...");
                    process.Exited -= _process_Exited;
                    // Failures are reported through DownloadProgress, not thrown, and the handler
                    // is removed first so no second ending is sent.
                    ThrowExceptionUp(win32Ex);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OS raised an unknwon excepion when I tried to run the downloaded file, notifying UI about an exception...");
                process.Exited -= _process_Exited;
                ThrowExceptionUp(ex);
            }

            // If the file isn't an executable neither a supported script launchable by WINDOWS, then
            // it must be executed with the default program defined that windows does for this kind
            // of extensions, which normally doesn't need admin privileges, but we'll try that anyway,
            // hoping the OS could need user permission, and receiving an exception 740 to notify
            // that we need to try it again as admins.
            if (retryWithShellExecute)
            {
                // A new Process object is needed because the first one is not started again.
                process = new Process { StartInfo = { FileName = LastTriedDownloadPath, UseShellExecute = true }, EnableRaisingEvents = true };
                process.Exited += _process_Exited;

                try
                {
                    if (!process.Start())
                    {
                        process.Exited -= _process_Exited;
                        ThrowExceptionUp(new ApplicationException("Weird issue in user install program process control: Value of _process was false"));
                    }
                    else
                    {
                        _process = process;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "OS raised an unknwon excepion when I tried to run the downloaded file, notifying UI about an exception...");
                    process.Exited -= _process_Exited;
                    ThrowExceptionUp(ex);
                }
            }
        }

        private void ThrowExceptionUp(Exception ex)
        {
            // Clears the tracked process so IsDownloadBusy drops, then reports the exception
            // followed by WORKER_ENDING. It never throws.
            _process = null;
            // just here to directly resume the update operation as failed
            var dpeaError = new DownloadProgressEventArgs(DownloadStage.WORKER_EXCEPTION, -1, -1, ex);
            DownloadProgress?.Invoke(this, dpeaError);
            dpeaError = new DownloadProgressEventArgs(DownloadStage.WORKER_ENDING, -1, -1, null);
            DownloadProgress?.Invoke(this, dpeaError);
        }

        /// <summary>
        /// That is just for knowing how to proceed with the state of the whole app.
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="e">unused</param>
        private void _process_Exited(object sender, EventArgs e)
        {
            Log.Information("MultiPlatformUpdate._process_Exited() was called The process has end, so I'm resuming the update to ENDING" + Title);
            // Exited is raised on a thread-pool thread, not on the thread that started the
            // process.
            if (_process != null)
            {
                // The exit code is only logged; WORKER_ENDING is sent whatever the code is.
                Log.Information("The resumed update end (with an associated SeSuDownload.exe process object in local var), was exited is :" + _process.ExitCode.ToString());

                var dpea = new DownloadProgressEventArgs(DownloadStage.WORKER_ENDING, -1, -1, null);
                DownloadProgress?.Invoke(this, dpea);

                _process = null;
            }
            else
            {
                // An exit with no tracked process is reported as an exception plus ending rather
                // than thrown.
                ThrowExceptionUp(new ArgumentNullException(
                    "OSes calls back our MultiPlatformUpdate._process_Exited, but MultiPlatformUpdate object in hand doesn't has associated _process object"
                ));
            }
        }
        /// <summary>
        /// Cancels the current download process asap
        /// </summary>
        /// <param name="reason">String with the reason of the aborting</param>
        public void AbortDownload(string reason)
        {
            // Permanent for this instance. Later StartDownload calls return LastWasAborted and
            // IsDownloadBusy reports false.
            _downloadAborted = true;
            _engine.StopDownloadAsap();

            // The error text and the fail event are produced only when a handler is attached.
            if (DownloadProgress != null)
            {
                var errorMessage = $"Update client was stopped, likely due to updates being deferred, or a shutdown being initiated";
                if (!string.IsNullOrEmpty(reason))
                {
                    errorMessage += $". Reason: {reason}";
                }
                ErrorsDuringLastDownload = errorMessage;

                var dpeaError = new DownloadProgressEventArgs(DownloadStage.DAD_DOWNLOAD_FAIL, -1, -1, null);
                DownloadProgress(this, dpeaError);
            }
        }
        /// <summary>
        /// Tells whether an expected hash was given and the downloaded file did not match it.
        /// </summary>
        private static bool IsHashMismatch(string expectedHash, bool matched)
        {
            // An empty expected hash is never a mismatch, whatever the comparison returned.
            return !string.IsNullOrEmpty(expectedHash) && !matched;
        }

        /// <summary>
        /// Picks the hash algorithm matching the length of the given hex hash.
        /// </summary>
        private static HashAlgorithm CreateHashAlgorithm(string securityHash)
        {
            // The algorithm follows the hex length, not the field the hash came from. 64
            // characters use SHA256, 128 use SHA512, and any other length, such as 40, uses SHA1.
            // A value of the wrong length just fails the comparison.
            switch (securityHash.Length)
            {
                case 64:
                    return new SHA256Cng();
                case 128:
                    return new SHA512Cng();
                default:
                    return new SHA1Cng();
            }
        }

        /// <summary>
        /// Compares the given hash with the hash of the downloaded file, computed with
        /// the algorithm matching the length of the given hash (SHA1, SHA256 or SHA512).
        /// </summary>
        /// <param name="securityHash">Expected hash</param>
        /// <param name="localFileHash">Hash computed on the downloaded file</param>
        /// <param name="exception">Exception raised while computing the hash, if any</param>
        /// <returns>True if the hashes match.</returns>
        private bool CompareAllDigitalSignature(string securityHash, out string localFileHash, ref Exception exception)
        {
            FileStream fs;
            var myReturnValue = false;
            // Overwrites the caller's exception on every call.
            exception = null;
            localFileHash = "[unset]";
            try
            {
                // Returns false for a missing expected hash; IsHashMismatch does not count that as
                // a mismatch.
                if (string.IsNullOrEmpty(securityHash))
                {
                    return false;
                }

                // A missing or locked file throws into the outer catch, which returns false and
                // hands the exception back.
                fs = File.OpenRead(LastTriedDownloadPath);
                fs.Seek(0, SeekOrigin.Begin);    // restore file pointer to beginning of file

                var hashAlgorithm = CreateHashAlgorithm(securityHash);
                try
                {
                    var hash = hashAlgorithm.ComputeHash(fs);
                    // BitConverter gives upper-case pairs such as "AB-CD"; removing the hyphens
                    // and comparing ignoring case also accepts lower-case hashes from the
                    // manifest.
                    localFileHash = BitConverter.ToString(hash).Replace("-", string.Empty);
                    if (!securityHash.Equals(localFileHash, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("Hash signature comparison failed: expected " + securityHash + " but found " + localFileHash);
                        // Only the first failure of a download sets this warning, so several
                        // failing hashes still leave one message.
                        if (string.IsNullOrEmpty(ErrorsDuringLastDownload))
                        {
                            ErrorsDuringLastDownload =
                                "Warning: Hash signature comparison failed. The corresponding update will be automatically discarded";
                        }
                    }
                    else
                    {
                        Log.Information("Integrity control OK; signature was " + securityHash + " as expected");
                        myReturnValue = true;
                    }
                }
                finally
                {
                    hashAlgorithm.Dispose();
                    // Runs even when ComputeHash throws, so the file is not left open.
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while trying the compare the hash of the downloaded file");
                exception = ex;
            }

            return myReturnValue;
        }

        /// <summary>
        /// Checks whether this update is eligible: availability and expire dates,
        /// supported media type, valid download url, client conditions and visibility rollout.
        /// </summary>
        /// <returns>True if statement is TRUE</returns>
        internal bool IsAvailableForInstall()
        {
            var retValue = true;
            // Every check runs and logs its own reason, so the log lists all causes at once. The
            // dates are compared in local time.
            if (DateTime.Now < _packageData.StartDate)
            {
                Log.Information("Update item ignored as the future availability date was " + _packageData.StartDate.ToString());
                retValue = false;
            }


            if (DateTime.Now > _packageData.ExpireDate)
            {
                Log.Information("Update item ignored as the future expire date was " + _packageData.ExpireDate.ToString());
                retValue = false;
            }

            if (_mediaType != MediaType.File && _mediaType != MediaType.UlcWebUpdate && _mediaType != MediaType.FileSync)
            {
                Log.Information($"This UpdateItem will be ignored as it's a media type not supported at the moment: {_mediaType}");
                retValue = false;
            }

            if (_downloadUri == null)
            {
                Log.Information("This UpdateItem won't be notified as it is a non having a valid download Uri.");
                retValue = false;
            }

            var clientConditionData = _packageData.ClientConditionData;
            // Builds an expression from the condition keys when none was given. Keys A, B, C give
            // "A and B and C"; a single key gives just "A". It writes into the package data, so
            // later calls find the expression set and skip this.
            if (clientConditionData != null && clientConditionData.Conditions != null && string.IsNullOrEmpty(clientConditionData.Expression) && clientConditionData.Conditions.Count > 0)
            {
                for (var index = 0; index < clientConditionData.Conditions.Count - 1; index++)
                {
                    clientConditionData.Expression = clientConditionData.Expression + clientConditionData.Conditions.Keys.ElementAt(index) + " and ";
                }
                clientConditionData.Expression += clientConditionData.Conditions.LastOrDefault().Key;
            }

            // Conditions are evaluated only if the checks above passed. A null evaluation counts
            // as not eligible; otherwise the evaluation decides the result.
            if (clientConditionData != null && clientConditionData.Conditions != null && clientConditionData.Conditions.Count > 0 & retValue)
            {
                var clientChecker = new ClientConditionChecker();
                var evaluation = clientChecker.Evaluate(_packageData.ClientConditionData, out var reason);
                if (!evaluation.HasValue)
                {
                    Log.Error(StringTable.GetString140() + reason);
                    retValue = false;
                }
                else
                {
                    retValue = evaluation.Value;
                    Log.Information(StringTable.GetString141() + retValue.ToString());
                }
            }

            var visibilityInPercentage = _packageData.VisibilityInPercent;
            // The registry is consulted only for a still-eligible update below 100 percent; 100 or
            // more always passes.
            if (retValue && visibilityInPercentage < 100 && !IsInVisibilityRollout(visibilityInPercentage))
            {
                 Log.Information($"Visibility in percentage: [{visibilityInPercentage}]. BrickId is not eligible to receive this notification");
                 retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Confirms if the consumer is eligible receive the Sesu notification
        /// </summary>
        /// <param name="visibilityInPercentage">Percentage of the population that sees the update</param>
        /// <returns>TRUE if the consumer is eligible to receive the notification, FALSE if not.</returns>
        internal bool IsInVisibilityRollout(int visibilityInPercentage)
        {
            RegistryKey baseKey = null, subKey = null;
            var isInRollout = false;

            try {

                // The 32-bit view of the current user hive is used, so 32- and 64-bit processes
                // share one group value.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                // Opened writable because a missing group value is stored. A missing subkey leaves
                // the user outside every rollout.
                subKey = baseKey.OpenSubKey(VisibilityRegistryKeyName, true);
                if (subKey != null)
                {
                    var totalPopulationGroupValue = StringTable.GetString144();
                    // The string-table default marks an unset entry; a stored value equal to it is
                    // also treated as unset.
                    var getValueforTotalPopulationGroup = subKey.GetValue(VisibilityRegistryEntryName, totalPopulationGroupValue).ToString();
                    if (getValueforTotalPopulationGroup.Equals(totalPopulationGroupValue))
                    {
                        //This means that value wasn't set in the regkey, so generate a random between 0 and 99.
                        var r = new Random();
                        // Next(100) gives 0 to 99. The value is stored so the user stays in the
                        // same group for every later update.
                        var randomValue = r.Next(100);

                        subKey.SetValue(VisibilityRegistryEntryName, randomValue.ToString());

                        //If the %population is greater than random value, this means view on-prem notification.
                        isInRollout = visibilityInPercentage > randomValue;
                    }
                    else if (int.TryParse(getValueforTotalPopulationGroup, out var selectedPopulationGroup))
                    {
                        // Visible when the percentage exceeds the group. Group 30 sees updates at
                        // 31 percent or more, and 0 percent reaches nobody.
                        isInRollout = visibilityInPercentage > selectedPopulationGroup;

                    }
                    else
                    {
                        // An unparsable stored value is not replaced, so this user stays outside
                        // partial rollouts until the value changes.
                        Log.Error("Value cann't be parsed for key YN_TOTAL_POPULATION_GROUP in VisiblityRegistryKeyName. Wrong Value is" + getValueforTotalPopulationGroup);
                    }
                }
                else
                {
                    Log.Error("Sub-Registry entry does not Exist!!!");
                }
            }
            catch (Exception ex)
            {
                // Any registry error leaves the result false.
                Log.Error(ex, "An error ocurred while parsing the registry value: ");
            }
            finally
            {
                subKey?.Dispose();
                baseKey?.Dispose();
            }

            return isInRollout;
        }
    }
}
