// Stand-in for the maker's download brick (JaldeMex.DownloadBrick): downloads a file into a folder
// on a worker thread, block by block with HTTP range requests, raising ProgressEvent after each
// block and FinishedEvent once at the end, and checks a file against the hashes registered for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using SE.DAD.Core.Common.Models;

namespace JaldeMex.DownloadBrick
{
    /// <summary>
    /// What a download does when the target file exists already.
    /// </summary>
    public enum ReactOnExistingFileMode
    {
        Overwrite,
        CheckIntegrity
    }

    /// <summary>
    /// Downloads one file at a time into a folder, under the last segment of its address.
    /// </summary>
    public class DownloadChannel
    {
        private const int BlockSize = 8192;

        private const string ProductionHost = "www.update.example";

        private volatile bool _stopRequested;

        public event EventHandler ProgressEvent;

        public event EventHandler FinishedEvent;

        public ReactOnExistingFileMode HowToReactOnExistingFile { get; set; }

        public bool MustCheckSignatureAfterDownload { get; set; }

        /// <summary>
        /// Expected hashes (hex) by owner id; a file passes IntegrityCheck when it matches all of them.
        /// </summary>
        public Dictionary<string, Dictionary<SecurityType, string>> SecurityType { get; } = new Dictionary<string, Dictionary<SecurityType, string>>();

        /// <summary>
        /// Credential given to the proxy.
        /// </summary>
        public NetworkCredential NetworkCredentialToUse { get; set; }

        public bool IsBusy { get; private set; }

        public bool IsLocalFileReadyToUse { get; private set; }

        public long DownloadedFileSizeInBytes { get; private set; }

        public long TotalFileSizeInBytes { get; private set; }

        public Exception ExceptionCaughtDuringLastDownload { get; private set; }

        /// <summary>
        /// Starts downloading the address into the folder on a worker thread.
        /// </summary>
        public void StartDownload(Uri uri, string targetFolderPath)
        {
            var path = Path.Combine(targetFolderPath, Uri.UnescapeDataString(uri.Segments.Last()));
            IsBusy = true;
            IsLocalFileReadyToUse = false;
            ExceptionCaughtDuringLastDownload = null;
            DownloadedFileSizeInBytes = 0;
            TotalFileSizeInBytes = 0;
            _stopRequested = false;
            new Thread(() => Download(uri, path)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops the running download after its current block.
        /// </summary>
        public void StopDownloadAsap()
        {
            _stopRequested = true;
        }

        /// <summary>
        /// Tells whether the file exists and matches every registered hash.
        /// </summary>
        public bool IntegrityCheck(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            foreach (var hash in SecurityType.Values.SelectMany(hashes => hashes.Values))
            {
                using (var algorithm = hash.Length == 128 ? (HashAlgorithm)SHA512.Create() : hash.Length == 64 ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
                using (var stream = File.OpenRead(path))
                {
                    if (!string.Equals(BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", string.Empty), hash, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tells whether the address is on the production download host, whose files are always checked.
        /// </summary>
        protected virtual bool IsUriOnSesuProductionHostUnSafe(Uri uri)
        {
            return string.Equals(uri.Host, ProductionHost, StringComparison.OrdinalIgnoreCase);
        }

        private void Download(Uri uri, string path)
        {
            try
            {
                if (HowToReactOnExistingFile == ReactOnExistingFileMode.CheckIntegrity && IntegrityCheck(path))
                {
                    DownloadedFileSizeInBytes = TotalFileSizeInBytes = new FileInfo(path).Length;
                }
                else
                {
                    DownloadBlocks(uri, path);
                }

                if (!_stopRequested)
                {
                    if ((MustCheckSignatureAfterDownload || IsUriOnSesuProductionHostUnSafe(uri)) && !IntegrityCheck(path))
                    {
                        throw new InvalidDataException("The downloaded file " + path + " does not match its hashes.");
                    }
                    IsLocalFileReadyToUse = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionCaughtDuringLastDownload = ex is AggregateException ? ex.InnerException : ex;
            }
            IsBusy = false;
            FinishedEvent?.Invoke(this, EventArgs.Empty);
        }

        private void DownloadBlocks(Uri uri, string path)
        {
            using (var handler = new HttpClientHandler { DefaultProxyCredentials = NetworkCredentialToUse })
            using (var client = new HttpClient(handler))
            using (var target = File.Create(path))
            {
                TotalFileSizeInBytes = -1;
                while (!_stopRequested && DownloadedFileSizeInBytes != TotalFileSizeInBytes)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.Range = new RangeHeaderValue(DownloadedFileSizeInBytes, DownloadedFileSizeInBytes + BlockSize - 1);
                    using (var response = client.SendAsync(request).Result)
                    {
                        response.EnsureSuccessStatusCode();
                        var block = response.Content.ReadAsByteArrayAsync().Result;
                        target.Write(block, 0, block.Length);
                        DownloadedFileSizeInBytes += block.Length;
                        TotalFileSizeInBytes = response.Content.Headers.ContentRange?.Length ?? DownloadedFileSizeInBytes;
                    }
                    ProgressEvent?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
