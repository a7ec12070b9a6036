/*
 * Cursor kinds for the embedded RDP surface, plus a damage limit of 64 rectangles.
 */
namespace RemoteAccessManager.Core.Models;

public enum EmbeddedRdpCursorKind
{
    Default,
    Hidden,
    Custom
}

public static class EmbeddedRdpDamageLimits
{
    public const int MaximumRectangles = 64;
}
