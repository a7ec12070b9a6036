/*
 * Lifecycle states of an embedded RDP session, with Created as the zero default.
 */
namespace RemoteAccessManager.Core.Models;

public enum EmbeddedRdpSessionState
{
    Created,
    Connecting,
    Connected,
    Disconnected,
    Failed
}
