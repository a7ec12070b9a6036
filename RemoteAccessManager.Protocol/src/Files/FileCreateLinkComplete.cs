namespace RemoteAccessManager.Protocol.Files;

/// <summary>Final result for a create-link operation.</summary>
public sealed record FileCreateLinkComplete
{
    /// <summary>Created link path.</summary>
    public string LinkPath { get; init; } = string.Empty;
}
