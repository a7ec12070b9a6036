/*
 * Archive formats numbered from one, so zero names no format.
 */
namespace RemoteAccessManager.Protocol.Files;

public enum FileArchiveFormat
{
    Zip = 1,
    TarGzip = 2,
    Tar = 3,
    SevenZip = 4
}
