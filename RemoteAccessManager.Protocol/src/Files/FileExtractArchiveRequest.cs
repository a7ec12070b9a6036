/*
 * Requests extracting an archive into a directory; the required modifier forces both paths to be
 * set, while an unset Format takes the enum's default value.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileExtractArchiveRequest
{
    public required string ArchivePath { get; init; }

    public required string DestinationDirectoryPath { get; init; }

    public FileArchiveFormat Format { get; init; }

    public bool OverwriteExisting { get; init; }

    public string? ArchivePassword { get; init; }
}
