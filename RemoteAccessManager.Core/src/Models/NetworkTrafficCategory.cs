/*
 * Categories of network traffic: RDP transport, SSH payload and SMB payload.
 */
namespace RemoteAccessManager.Core.Models;

public enum NetworkTrafficCategory
{
    RdpTransport,
    SshPayload,
    SmbPayload
}
