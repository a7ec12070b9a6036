namespace RemoteAccessManager.Protocol.Files;

/// <summary>Final result for a create-directory operation.</summary>
public sealed record FileCreateDirectoryComplete
{
    /// <summary>Created directory path.</summary>
    public string Path { get; init; } = string.Empty;
}
