namespace RemoteAccessManager.Protocol.Files;

/// <summary>Remote-access request for creating a directory.</summary>
public sealed record FileCreateDirectoryRequest
{
    /// <summary>Path of the directory to create.</summary>
    public string Path { get; init; } = string.Empty;
}
