/*
 * Direction and state of an embedded RDP clipboard transfer; the zero defaults are None and
 * Inactive.
 */
namespace RemoteAccessManager.Core.Models;

public enum EmbeddedRdpClipboardTransferDirection
{
    None,
    LocalToRemote,
    RemoteToLocal
}

public enum EmbeddedRdpClipboardTransferState
{
    Inactive,
    Active,
    Completed,
    Failed,
    Canceled
}
