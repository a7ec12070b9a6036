/*
 * Size, row stride, version and damaged region of one embedded RDP frame.
 */
namespace RemoteAccessManager.Core.Models;

public readonly record struct EmbeddedRdpFrameInfo(
    int Width,
    int Height,
    int Stride,
    ulong Version,
    int DamageX,
    int DamageY,
    int DamageWidth,
    int DamageHeight)
{
    public bool HasDamage => DamageWidth > 0 && DamageHeight > 0;

    /// <summary>
    /// Needs damage starting at 0,0 and reaching at least the frame size, e.g. 1920x1080.
    /// </summary>
    public bool IsFullFrameDamage => HasDamage && DamageX == 0 && DamageY == 0 && DamageWidth >= Width && DamageHeight >= Height;
}
