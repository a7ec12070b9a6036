/*
 * SSH connection options, holding only an optional private key file path.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class SshOptions
{
    public string? PrivateKeyPath { get; set; }
}
