namespace RemoteAccessManager.Protocol.Files;

/// <summary>Remote-access request for creating an archive from one or more files or directories.</summary>
public sealed record FileCreateArchiveRequest
{
    /// <summary>Source files or directories to archive.</summary>
    public required string[] SourcePaths { get; init; }

    /// <summary>Desired archive format.</summary>
    public FileArchiveFormat Format { get; init; }

    /// <summary>Optional file name hint for the created archive.</summary>
    public string? PreferredArchiveFileName { get; init; }

    /// <summary>Optional password for password-capable archive formats (e.g. zip).</summary>
    public string? ArchivePassword { get; init; }
}
