/*
 * Overrides the base download channel so its production-host check returns false for every URI.
 */
using JaldeMex.DownloadBrick;
using System;

internal sealed class NonProductionDownloadChannel : JaldeMex.DownloadBrick.DownloadChannel
{
    public NonProductionDownloadChannel()
    {
    }

    protected override bool IsUriOnSesuProductionHostUnSafe(Uri uri)
    {
        return false;
    }
}
