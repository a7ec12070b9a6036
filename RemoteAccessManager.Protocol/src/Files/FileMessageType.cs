/*
 * Gives each file-operation message kind a fixed one-byte code. Most operations pair a request
 * with a complete, response or progress kind, and reads and writes also have chunk kinds.
 */
using System.Text.Json;

namespace RemoteAccessManager.Protocol.Files
{
    public enum FileMessageType : byte
    {
        /// <summary>
        /// Each value is explicit, so reordering members keeps the codes, while renumbering one
        /// changes its byte.
        /// </summary>
        ListRequest = 1,
        ListResponse = 2,

        ReadRequest = 3,
        ReadChunk = 4,

        WriteBegin = 5,
        WriteChunk = 6,
        WriteCommit = 7,

        DeleteRequest = 8,
        RootsRequest = 9,
        RootsResponse = 10,
        /// <summary>
        /// Codes do not follow operation groups: reads use 3, 4 and 11.
        /// </summary>
        ReadComplete = 11,
        WriteReady = 12,
        WriteComplete = 13,

        CopyRequest = 14,
        CopyComplete = 15,

        WriteProgress = 16,
        CopyProgress = 17,
        CreateDirectoryRequest = 18,
        CreateDirectoryComplete = 19,
        DeleteComplete = 20,
        CreateArchiveRequest = 21,
        CreateArchiveProgress = 22,
        CreateArchiveComplete = 23,
        ExtractArchiveRequest = 24,
        ExtractArchiveProgress = 25,
        ExtractArchiveComplete = 26,
        SetMetadataRequest = 27,
        SetMetadataComplete = 28,
        VolumeInfoRequest = 29,
        VolumeInfoResponse = 30,
        CreateLinkRequest = 31,
        CreateLinkComplete = 32,
        WatchDirectoryRequest = 33,
        WatchDirectoryStarted = 34,
        DirectoryChanged = 35,
        RenameRequest = 36,
        RenameComplete = 37,
        MoveToTrashRequest = 38,
        MoveToTrashComplete = 39,
        /// <summary>
        /// Error uses 100, well apart from the operation codes 1 to 39.
        /// </summary>
        Error = 100
    }
}
