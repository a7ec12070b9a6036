/*
 * Hot key modifier flags using one bit each, combinable with bitwise OR; None is zero.
 */
namespace RemoteAccessManager.Core.Services;

[Flags]
public enum SavedTaskHotKeyModifiers
{
    None = 0,
    Ctrl = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Meta = 1 << 3
}
