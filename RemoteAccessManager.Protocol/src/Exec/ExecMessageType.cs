/*
 * Byte-sized tags for exec messages, numbered one through six.
 */
namespace RemoteAccessManager.Protocol.Exec;

public enum ExecMessageType : byte
{
    Output = 1,
    Completed = 2,
    Error = 3,
    StdinChunk = 4,
    StdinComplete = 5,
    Cancel = 6
}
