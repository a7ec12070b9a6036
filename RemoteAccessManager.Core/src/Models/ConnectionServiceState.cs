/*
 * States of a connection command service, ranging from on demand through ready or faulted.
 */
namespace RemoteAccessManager.Core.Models;

public enum ConnectionServiceState
{
    OnDemand,
    WaitingForConnection,
    WaitingForService,
    Ready,
    Faulted
}
