/*
 * Downloads single updates picked by id through GetUpdatesTests into a fresh temporary folder and
 * checks progress stages, file contents, failure handling, cancelling, aborting, running the file
 * and throttling. Each test subscribes through Watch, which records every progress event in a list
 * and signals when a closing stage arrives. The test then starts the download, blocks in
 * WaitForClosingStage, and asserts on the recorded stage sequence. xUnit makes a new instance for
 * each test, so the folder, event list and signal belong to one test, and Dispose deletes the
 * folder with its contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace JaldeMex.SesuBrick.DAD.Tests
{
    /// <summary>
    /// Downloads the updates that GetUpdates returns from the stand-in DAD server.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so each test instance gets its own folder, created in
        /// the constructor.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Filled by the handler in Watch on whichever thread raises DownloadProgress, and read by
        /// the test only after the closing stage has been signalled.
        /// </summary>
        private readonly List<DownloadProgressEventArgs> _events = new List<DownloadProgressEventArgs>();

        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

        public DownloadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The update with the id, its progress recorded; the handler is also called on each event.
        /// </summary>
        private ISesuUpdate Watch(string id, Action<ISesuUpdate, DownloadProgressEventArgs> handler = null)
        {
            var update = GetUpdatesTests.GetUpdate(id);
            // The handler records first, then calls the test's handler, then signals, so the
            // closing event is already in _events and the test's handler has run when the wait
            // returns.
            update.DownloadProgress += (sender, e) =>
            {
                _events.Add(e);
                handler?.Invoke(update, e);
                // Only these two stages release the wait; failure stages such as DAD_DOWNLOAD_FAIL
                // or WORKER_EXCEPTION must still be followed by one of them, or the wait times
                // out.
                if (e.Stage == DownloadStage.WORKER_ENDING || e.Stage == DownloadStage.WORKER_DOWNLOAD_CANCELLED)
                {
                    _closed.Set();
                }
            };
            return update;
        }

        private void WaitForClosingStage()
        {
            // The timeout turns a hung download into a failed assertion instead of a stuck test
            // run.
            Assert.True(_closed.Wait(TimeSpan.FromSeconds(60)), "No closing stage");
            // Reset so that a later StartDownload in the same test waits for its own closing stage
            // instead of passing on the old signal.
            _closed.Reset();
        }

        private string Stages(int skip = 0)
        {
            // Stage names joined by spaces after the first skip events; with three DAD_DOWNLOADING
            // events first, Stages(3) lists only what follows them.
            return string.Join(" ", _events.Skip(skip).Select(e => e.Stage));
        }

        private string FilePath(string name)
        {
            return Path.Combine(_folder, name);
        }

        [Fact]
        public void DownloadsTheFileWithProgress()
        {
            var update = Watch("released");
            // Only the first call gets the proxy with credentials; the second call, made while the
            // first download still runs, is refused without starting another.
            var proxy = new ProxyDescription { ProxyCredential = new NetworkCredential("user", "secret") };

            Assert.Equal(StartDownloadResult.Succeeded, update.StartDownload(_folder, string.Empty, proxy));
            Assert.True(update.IsDownloadBusy);
            Assert.Equal(StartDownloadResult.UpdateIsCurrentlyDownloaded, update.StartDownload(_folder, string.Empty));
            WaitForClosingStage();

            Assert.False(update.IsDownloadBusy);
            Assert.Equal(FilePath("Update.bin"), update.LastTriedDownloadPath);
            using (var sha256 = SHA256.Create())
            {
                // Compares the SHA-256 of the written file, as uppercase hex without dashes, with
                // a fixed expected value.
                Assert.Equal("8F6138EF05A6B474B52044A45BFADD1BB793E04DE4616769427D602C198AE050", BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(update.LastTriedDownloadPath))).Replace("-", string.Empty));
            }
            // Sizes reported while downloading must rise without going back and end at 131072, the
            // DownloadSize that GetUpdatesTests expects for this update.
            var sizes = _events.Where(e => e.Stage == DownloadStage.DAD_DOWNLOADING).Select(e => e.CurrentSize).ToList();
            Assert.True(sizes.Count > 2);
            Assert.Equal(sizes.OrderBy(size => size), sizes);
            Assert.Equal(131072, sizes.Last());
            // The counter on the update is one less than the number of DAD_DOWNLOADING events
            // seen.
            Assert.Equal(sizes.Count - 1, update.NumDownloadProgressEvents);
            // Skipping sizes.Count events assumes every DAD_DOWNLOADING event comes before the
            // rest, leaving only the two closing stages.
            Assert.Equal("DAD_DOWNLOAD_END WORKER_ENDING", Stages(sizes.Count));
        }

        [Fact]
        public void HashMismatchFailsAndDeletesTheFileUnlessHkcuKeepsIt()
        {
            var update = Watch("bad-hash");

            update.StartDownload(_folder, string.Empty);
            WaitForClosingStage();

            // Single also fails the test if the failure stage is raised twice.
            var failure = _events.Single(e => e.Stage == DownloadStage.DAD_DOWNLOAD_FAIL);
            Assert.IsType<InvalidSignatureException>(failure.Exc);
            Assert.DoesNotContain("DAD_DOWNLOAD_END", Stages());
            Assert.False(string.IsNullOrEmpty(update.ErrorsDuringLastDownload));
            Assert.False(File.Exists(FilePath("Update.bin")));

            // bool.TrueString is "True"; the using block deletes the HKCU key again before the
            // test ends.
            using (BrickRegistry.KeepFilesWithBadSignature(bool.TrueString))
            {
                update.StartDownload(_folder, string.Empty);
                WaitForClosingStage();
                Assert.True(File.Exists(FilePath("Update.bin")));
            }
        }

        [Fact]
        public void RunsTheFileAfterDownload()
        {
            var update = Watch("runnable");

            // Under another name than the address's, which the brick checks and runs.
            update.StartDownload(_folder, "Renamed.exe", null, true);
            WaitForClosingStage();

            // Skipping all downloading events leaves the end of download, the start of execution
            // and the worker's end, in that order.
            Assert.Equal("DAD_DOWNLOAD_END DAD_EXECUTION_START WORKER_ENDING", Stages(_events.Count(e => e.Stage == DownloadStage.DAD_DOWNLOADING)));
            // The brick lets go of the process only after the closing stage's handlers return.
            Assert.True(SpinWait.SpinUntil(() => !update.IsDownloadBusy, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void CancelStopsTheDownload()
        {
            // The handler cancels on the very first event, so exactly one DAD_DOWNLOADING stage is
            // expected before the cancellation.
            var update = Watch("released", (source, e) => source.CancelDownloadAsap());

            update.StartDownload(_folder, string.Empty);
            WaitForClosingStage();

            Assert.Equal("DAD_DOWNLOADING WORKER_DOWNLOAD_CANCELLED", Stages());
            Assert.False(update.IsDownloadBusy);
            // FileInfo.Length throws when the file is missing, so this also checks that the
            // cancelled part stays on disk.
            Assert.True(new FileInfo(FilePath("Update.bin")).Length < 131072);
        }

        [Fact]
        public void AbortFailsAndRefusesLaterDownloads()
        {
            var update = Watch("released", (source, e) =>
            {
                if (e.Stage == DownloadStage.DAD_DOWNLOADING)
                {
                    // Aborts only on a downloading stage; the reason comes back at the end of
                    // ErrorsDuringLastDownload.
                    source.AbortDownload("shutdown");
                }
            });

            update.StartDownload(_folder, string.Empty);
            WaitForClosingStage();

            Assert.Contains("DAD_DOWNLOAD_FAIL", Stages());
            Assert.DoesNotContain("DAD_DOWNLOAD_END", Stages());
            Assert.EndsWith("Reason: shutdown", update.ErrorsDuringLastDownload);
            Assert.False(update.IsDownloadBusy);
            // An abort is remembered: the next StartDownload on the same update is refused with
            // LastWasAborted.
            Assert.Equal(StartDownloadResult.LastWasAborted, update.StartDownload(_folder, string.Empty));
        }

        [Fact]
        public void FailedDownloadReportsTheException()
        {
            // An entry whose file cannot be fetched; the worker reports the exception on
            // WORKER_EXCEPTION.
            var update = Watch("missing-file");

            update.StartDownload(_folder, string.Empty);
            WaitForClosingStage();

            Assert.NotNull(_events.Single(e => e.Stage == DownloadStage.WORKER_EXCEPTION).Exc);
            Assert.DoesNotContain("DAD_DOWNLOAD_END", Stages());
            Assert.StartsWith("Download failure", update.ErrorsDuringLastDownload);

            // Also when the file was to be run.
            update.StartDownload(_folder, string.Empty, null, true);
            // Passes only if the download that was meant to be run also reaches a closing stage
            // after failing.
            WaitForClosingStage();
        }

        [Fact]
        public void ThrottleSlowsTheDownload()
        {
            var clock = Stopwatch.StartNew();
            var times = new List<double>();
            var update = Watch("released", (source, e) => times.Add(clock.Elapsed.TotalMilliseconds));
            // The callback turns true once more than 8 progress events have been counted, so later
            // blocks are slowed.
            update.ThrottleCallback = () => update.NumDownloadProgressEvents > 8;

            update.StartDownload(_folder, string.Empty);
            WaitForClosingStage();

            // Blocks 3 to 8 come unthrottled, blocks 10 to 16 throttled.
            var free = (times[7] - times[2]) / 5;
            // Average gap per block: five gaps from times[2] to times[7] and six from times[9] to
            // times[15].
            var throttled = (times[15] - times[9]) / 6;
            // For example, with free blocks 2 ms apart, throttled blocks must average more than 3
            // ms apart.
            Assert.True(throttled > 1.5 * free, $"throttled {throttled} ms, free {free} ms a block");
        }
    }
}
