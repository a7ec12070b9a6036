/*
 * Value-type cursor description: size, stride, hotspot, kind and a version number.
 */
using System;

namespace RemoteAccessManager.Core.Models
{
    public readonly record struct EmbeddedRdpCursorInfo(
    int Width,
    int Height,
    int Stride,
    int HotspotX,
    int HotspotY,
    ulong Version,
    EmbeddedRdpCursorKind Kind);
}
