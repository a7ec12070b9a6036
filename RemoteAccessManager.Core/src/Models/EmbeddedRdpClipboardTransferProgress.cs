/*
 * Immutable snapshot of a clipboard file transfer: state, direction, current file position among
 * the files, and byte counts.
 */
using System;

namespace RemoteAccessManager.Core.Models
{
    public sealed record EmbeddedRdpClipboardTransferProgress(
    EmbeddedRdpClipboardTransferState State,
    EmbeddedRdpClipboardTransferDirection Direction,
    string FileName,
    int FileIndex,
    int FileCount,
    long BytesTransferred,
    long TotalBytes,
    ulong Version)
    {
        /// <summary>
        /// Shared idle value with no direction, an empty file name and every count and Version
        /// zero.
        /// </summary>
        public static EmbeddedRdpClipboardTransferProgress Inactive { get; } =
            new(
                EmbeddedRdpClipboardTransferState.Inactive,
                EmbeddedRdpClipboardTransferDirection.None,
                string.Empty,
                0,
                0,
                0,
                0,
                0);
    }
}
