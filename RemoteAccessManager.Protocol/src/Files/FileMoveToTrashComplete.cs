namespace RemoteAccessManager.Protocol.Files;

/// <summary>
/// A result of a <see cref="FileMoveToTrashRequest{TClientInfo}"/>
/// </summary>
public sealed record FileMoveToTrashComplete
{
    /// <summary>
    /// The path of the file/directory that was removed (if successfull).
    /// This path may differ from the input if the path was symbolic
    /// </summary>
    public required string Path { get; init; }
}
