/*
 * One-byte codes for snapshot and action requests and responses, plus a list of process and
 * service actions.
 */
namespace RemoteAccessManager.Protocol.SystemManagement
{
    public enum SystemMessageType : byte
    {
        SnapshotRequest = 1,
        SnapshotResponse = 2,
        ActionRequest = 3,
        ActionResponse = 4,
        /// <summary>
        /// 255 is the largest byte value.
        /// </summary>
        Error = 255
    }

    /// <summary>
    /// Int-backed, unlike the byte message codes.
    /// </summary>
    public enum SystemActionKind
    {
        TerminateProcess = 0,
        TerminateProcessTree = 1,
        StartService = 2,
        StopService = 3,
        RestartService = 4,
        EnableService = 5,
        DisableService = 6
    }
}
