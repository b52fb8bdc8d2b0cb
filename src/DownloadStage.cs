namespace JaldeMex.SesuBrick.DAD
{
	/// <summary>
	/// Stage for downloading
	/// </summary>
    public enum DownloadStage
    {
        /// <summary>
        /// IDLE state
        /// </summary>
        DAD_IDLE,
        /// <summary>
        /// Beginning download
        /// </summary>
        DAD_DOWNLOAD_START,
        /// <summary>
        /// Downloading Stage
        /// </summary>
        DAD_DOWNLOADING,
        /// <summary>
        /// Download ended Succesfully
        /// </summary>
        DAD_DOWNLOAD_END,
        /// <summary>
        /// Download ended with some failure
        /// </summary>
        DAD_DOWNLOAD_FAIL,
        /// <summary>
        /// Execution start
        /// </summary>
        DAD_EXECUTION_START,
        /// <summary>
        /// Execution ended
        /// </summary>
        DAD_EXECUTION_END,
        /// <summary>
        /// Thread worker ending...
        /// </summary>
        WORKER_ENDING,
        /// <summary>
        /// Exception in Thread worker...
        /// </summary>
        WORKER_EXCEPTION,
        /// <summary>
        /// Thread worker download cancelled...
        /// </summary>
        WORKER_DOWNLOAD_CANCELLED
    }
}
