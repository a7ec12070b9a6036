/*
 * Options for exposing local folders inside an RDP session. The feature is off by default, and the
 * share name defaults to remote-access. The mount list pairs virtual paths with local paths, and
 * both may be null.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class RdpVirtualFilesystemOptions
{
    public const string DefaultShareName = "remote-access";

    public bool Enabled { get; set; }
    public string ShareName { get; set; } = DefaultShareName;
    public List<RdpVirtualFilesystemMount> Mounts { get; set; } = new();
}

public sealed class RdpVirtualFilesystemMount
{
    public string? VirtualPath { get; set; }

    public string? LocalPath { get; set; }
}
