namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Delegate to handle Throttle Callback
    /// </summary>
    public delegate bool DownloadThrottleCallback();
}
