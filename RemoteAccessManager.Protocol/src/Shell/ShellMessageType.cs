/*
 * One-byte codes for shell input, output, resize, exit and error messages.
 */
namespace RemoteAccessManager.Protocol.Shell
{
    public enum ShellMessageType : byte
    {
        Input = 1,
        Output = 2,
        Resize = 3,
        Exit = 4,
        Error = 5
    }
}
