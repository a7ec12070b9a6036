/*
 * Tunnel settings: an enabled flag, a via host with an optional port and a user or user reference,
 * an optional local port, and an optional target host and port. The nullable members stay null
 * when unset.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class TunnelOptions
{
    public bool Enabled { get; set; }

    public string? Via { get; set; }

    public int? Port { get; set; }

    public string? User { get; set; }

    public string? UserRef { get; set; }

    public int? LocalPort { get; set; }

    public string? TargetHost { get; set; }

    public int? TargetPort { get; set; }
}
