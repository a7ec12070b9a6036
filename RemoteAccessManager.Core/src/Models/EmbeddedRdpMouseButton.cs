/*
 * Mouse buttons with explicit values 1, 2 and 3 for Left, Right and Middle.
 */
namespace RemoteAccessManager.Core.Models;

public enum EmbeddedRdpMouseButton
{
    Left = 0x0001,
    Right = 0x0002,
    Middle = 0x0003
}
