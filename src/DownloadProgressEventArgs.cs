using System;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Download Progress event argument
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the current stage of the Download
        /// </summary>
        public DownloadStage Stage { get; private set; }

        /// <summary>
        /// Gets the current size of the data that has been downloaded at this point
        /// </summary>
        public Int64 CurrentSize { get; private set; }

        /// <summary>
        /// Gets the total size of the data that need to be downloaded.
        /// </summary>
        public Int64 TotalSize { get; private set; }

        /// <summary>
        /// Gets the exception that was catch if the event is raised while in stage Exception
        /// </summary>
        public Exception Exc { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadProgressEventArgs"/> class.
        /// </summary>
        /// <param name="stage">The current stage of the Download</param>
        /// <param name="currentSize">The size of the data that has been downloaded at this point</param>
        /// <param name="totalSize">The total size of the data that need to be downloaded.</param>
        /// <param name="exc">The exception that was catch if the event is raised while in stage Exception</param>
        internal DownloadProgressEventArgs(DownloadStage stage, Int64 currentSize, Int64 totalSize, Exception exc)
        {
            // All four values are taken as given, with no range check; CurrentSize is not checked
            // against TotalSize.
            this.Stage = stage;
            this.CurrentSize = currentSize;
            this.TotalSize = totalSize;
            // Exc is expected to be set only when the stage is the exception stage; otherwise
            // callers may pass null.
            this.Exc = exc;
        }

        /// <summary>
        /// Sets the current stage of the Download
        /// </summary>
        /// <param name="stage">The current stage</param>
        internal void SetStage(DownloadStage stage)
        {
            // The internal setters let one instance be updated and raised again during a download
            // instead of creating a new one each time.
            this.Stage = stage;
        }

        /// <summary>
        /// Sets the current size of the data that has been downloaded
        /// </summary>
        /// <param name="currentSize">The current size</param>
        internal void SetCurrentSize(Int64 currentSize)
        {
            // Not checked against TotalSize, so a value above the total is stored as is.
            this.CurrentSize = currentSize;
        }

        /// <summary>
        /// Sets the total size of the data that need to be downloaded
        /// </summary>
        /// <param name="totalSize">The total size</param>
        internal void SetTotalSize(Int64 totalSize)
        {
            // Stored as is; a zero total is not rejected, so anyone computing a percentage from
            // these values must guard the division.
            this.TotalSize = totalSize;
        }
    }
}
