/*
 * Queries the updates for one product code and version, prints each, then downloads the first into
 * a folder and reports the resulting file. Main subscribes to the first update's progress events
 * before starting its download. It then blocks on a ManualResetEvent that the handler sets when
 * the worker ends or is cancelled, so the file is inspected only after that.
 */
using System;
using System.IO;
using System.Threading;

namespace JaldeMex.SesuBrick.DAD.Example
{
    /// <summary>
    /// Lists the updates of a product and downloads the first.
    /// Usage: Example.exe [productCode] [productVersion] [downloadFolder]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        public static void Main(string[] args)
        {
            // Arguments are positional, so giving a folder needs a code and a version too; a first
            // argument that is not a GUID makes the Guid constructor throw a FormatException.
            var productCode = args.Length > 0 ? new Guid(args[0]) : Constants.ProductCodeUnitTestProduct1;
            var productVersion = args.Length > 1 ? args[1] : Constants.ProductVersion_1_0;
            var folder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "sesu-example");

            using (var connect = new SesuConnect())
            {
                var updates = connect.GetUpdates(productCode, productVersion);
                Console.WriteLine("{0} update(s) for {1} {2}", updates.Count, productCode, productVersion);
                foreach (var update in updates)
                {
                    Console.WriteLine("- {0} | {1} | {2} | {3} | {4} bytes", update.Title, update.Severity, update.UpdateType, update.DownloadAddress, update.DownloadSize);
                }
                // With no updates Main returns at once, and the using block still disposes the
                // connection.
                if (updates.Count == 0)
                {
                    return;
                }

                var first = updates[0];
                var ended = new ManualResetEvent(false);
                first.DownloadProgress += (sender, e) =>
                {
                    Console.WriteLine("  {0} {1}/{2} {3}", e.Stage, e.CurrentSize, e.TotalSize, e.Exc?.Message);
                    // Only these two stages release the wait below; every other stage just prints
                    // a line.
                    if (e.Stage == DownloadStage.WORKER_ENDING || e.Stage == DownloadStage.WORKER_DOWNLOAD_CANCELLED)
                    {
                        ended.Set();
                    }
                };
                Directory.CreateDirectory(folder);
                Console.WriteLine("Downloading {0} into {1}", first.Title, folder);
                first.StartDownload(folder, string.Empty);
                ended.WaitOne();
                var file = new FileInfo(first.LastTriedDownloadPath);
                Console.WriteLine(file.Exists ? string.Format("{0} ({1} bytes)", file.FullName, file.Length) : "No file: " + first.ErrorsDuringLastDownload);
            }
        }
    }
}
