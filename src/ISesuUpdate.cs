using System;
namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Defines information in a SESU update.
    /// </summary>
    /// <remarks>
    /// This interface is main interface of Download Facade.
    /// </remarks>
    public interface ISesuUpdate : ISesuNotification
    {
        #region Properties

        /// <summary>
        /// URL address where to download the update content, or contact the partner to install
        /// </summary>
        string DownloadAddress { get; }

        /// <summary>
        /// Url wrapping around value of DownloadAddress property
        /// </summary>
        Uri DownloadUri { get; }

        /// <summary>
        /// Size of the file downloaded, or information provided by server
        /// </summary>
        long DownloadSize { get; }

        /// <summary>
        /// Addition information how to install an update.
        /// </summary>
        string AdditionalInstallInstructions { get; }

        /// <summary>
        /// Flag to know if it is an 'automatic' update
        /// </summary>
        bool AutomaticUpdate { get; }

        /// <summary>
        /// Flag to know if it is a forced update
        /// </summary>
        bool ForcedUpdate { get; }

        /// <summary>
        /// Gets the update type of this Update.
        /// </summary>
        UpdateType UpdateType { get; }

        /// <summary>
        /// Path and of file used in last attempt to download
        /// </summary>
        string LastTriedDownloadPath { get; }

        /// <summary>
        /// Contains trace of error things that might have happened during last downlaod
        /// </summary>
        string ErrorsDuringLastDownload { get; }

        /// <summary>
        /// Tells whether the Download of file has been cancelled asynchronously or not.
        /// </summary>
        /// <returns>true if the cancellation is requested or not</returns>
        bool CancelDownloadAsap();

        /// <summary>
        /// Tells the worker thread to abort the download. 
        /// </summary>
        /// <param name="reason">The reason for aborting</param>
        void AbortDownload(string reason);

        /// <summary>
        /// This is the count of DownloadProgress events raised so far. It can help tell whether a
        /// download has actually progressed.
        /// </summary>
        long NumDownloadProgressEvents { get; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Event is raised when there is progress in download
        /// </summary>
        event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        #endregion Events

     
        /// <summary>
        /// The result reports why the start was refused, for example that the update is already
        /// downloading or that the parallel limit has been reached. A proxy of null means no proxy
        /// description is given, and withExecute defaults to false.
        /// </summary>
        StartDownloadResult StartDownload(string targetFolderPath, string targetFileName, ProxyDescription proxyDescription = null, bool withExecute = false);

        /// <summary>
        /// This is true while a worker holds this update. StartDownload then returns
        /// UpdateIsCurrentlyDownloaded instead of starting a second download.
        /// </summary>
        bool IsDownloadBusy { get; }

        /// <summary>
        /// Handle This Throttle Callback
        /// </summary>
        DownloadThrottleCallback ThrottleCallback
        {
            // This may be null, meaning no throttle callback has been supplied.
            get;
            set;
        }
    }

    /// <summary>
    /// Enumerates types of starting file Download
    /// </summary>
    public enum StartDownloadResult
    {
        /// <summary>
        /// Download of file can be done
        /// </summary>
        Succeeded,
        /// <summary>
        /// Update is currently being dowloaded (or there is an existing thread running for that purpose)
        /// </summary>
        UpdateIsCurrentlyDownloaded, 
        /// <summary>
        /// Maximum number of downloads in parallel has been reached (it is configurable)
        /// </summary>
        MaxDownloadsInParallelReached,
        /// <summary>
        /// No worker thread is free to download the file
        /// </summary>
        NoWorkerFree,
        /// <summary>
        /// Start of download failed
        /// </summary>
        Failed,
        /// <summary>
        /// Some other download was aborted (due to some other client putting us over limit)
        /// </summary>
        LastWasAborted
    }
}
