/*
 * Immutable region of a frame that changed; FromFrameInfo copies the frame's four damage fields.
 */
namespace RemoteAccessManager.Core.Models;

public readonly record struct EmbeddedRdpDamageRect(
    int X,
    int Y,
    int Width,
    int Height)
{
    /// <summary>
    /// Empty when either side is zero or negative, e.g. 100x0 or -5x20.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public static EmbeddedRdpDamageRect FromFrameInfo(EmbeddedRdpFrameInfo frameInfo)
    {
        return new EmbeddedRdpDamageRect(
            frameInfo.DamageX,
            frameInfo.DamageY,
            frameInfo.DamageWidth,
            frameInfo.DamageHeight);
    }
}
