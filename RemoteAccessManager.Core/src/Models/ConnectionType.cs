/*
 * Connection protocol kinds, with Unknown as the zero default value.
 */
namespace RemoteAccessManager.Core.Models;

public enum ConnectionType
{
    Unknown,
    Ssh,
    Rdp
}
