namespace RemoteAccessManager.Protocol.Files;

/// <summary>Final result for a file-delete operation.</summary>
public sealed record FileDeleteComplete
{
    /// <summary>Path to the deleted file.</summary>
    public string Path { get; init; } = string.Empty;
}
