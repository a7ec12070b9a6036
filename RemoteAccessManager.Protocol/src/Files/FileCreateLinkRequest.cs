namespace RemoteAccessManager.Protocol.Files;

/// <summary>Remote-access request for creating a file link.</summary>
public sealed record FileCreateLinkRequest
{
    /// <summary>Existing file path that the link should reference.</summary>
    public string TargetPath { get; init; } = string.Empty;

    /// <summary>Path where the link file should be created.</summary>
    public string LinkPath { get; init; } = string.Empty;

    /// <summary>Whether a symbolic link is requested.</summary>
    public bool Symbolic { get; init; }
}
