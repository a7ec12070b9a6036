namespace RemoteAccessManager.Protocol.Files;

/// <summary>Remote-access request for copying or moving a single file.</summary>
public sealed record FileCopyRequest
{
    /// <summary>Path to the source file.</summary>
    public string SourcePath { get; init; } = string.Empty;

    /// <summary>Path to the destination file.</summary>
    public string DestinationPath { get; init; } = string.Empty;

    /// <summary>If true, overwrite any existing destination file. Default is false.</summary>
    public bool OverwriteExisting { get; init; }

    /// <summary>If true, append to an existing destination file when present.</summary>
    public bool AppendToExisting { get; init; }

    /// <summary>Bytes already present at the destination for resume support.</summary>
    public long ExistingTargetBytes { get; init; }
}
