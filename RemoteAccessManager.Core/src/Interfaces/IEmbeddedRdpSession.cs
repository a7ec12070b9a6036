/*
 * Contract for a live, disposable embedded RDP session. Its state, status, clipboard progress and
 * statistics are exposed as properties. Frame and cursor pixels are copied into caller-supplied
 * native buffers. Input, resize and clipboard control go through calls that return a bool.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IEmbeddedRdpSession : IDisposable
{
    ConnectionSession SessionInfo { get; }

    EmbeddedRdpSessionState State { get; }

    string? StatusMessage { get; }

    ulong FrameVersion { get; }

    ulong CursorVersion { get; }

    EmbeddedRdpClipboardTransferProgress ClipboardTransferProgress { get; }

    EmbeddedRdpNetworkStatistics NetworkStatistics { get; }

    bool TryCopyFrame(
        nint destination,
        int destinationStride,
        int capacity,
        out EmbeddedRdpFrameInfo frameInfo);

    bool TryCopyFullFrame(
        nint destination,
        int destinationStride,
        int capacity,
        out EmbeddedRdpFrameInfo frameInfo);

    bool TryCopyCursor(
        nint destination,
        int capacity,
        out EmbeddedRdpCursorInfo cursorInfo);

    bool Resize(int width, int height, int desktopScaleFactor, int deviceScaleFactor);

    bool SendMouseMove(int x, int y);

    bool SendMouseButton(EmbeddedRdpMouseButton button, bool down, int x, int y);

    bool SendMouseWheel(int delta, bool horizontal, int x, int y);

    bool SendScancode(uint scancode, bool down, bool repeat);

    bool SendUnicodeKeyboardEvent(ushort codeUnit, bool release);

    void SetClipboardSyncEnabled(bool enabled);

    bool CancelClipboardTransfer();

    /// <summary>
    /// Default implementation reports at most one damage rectangle, derived from the frame info of
    /// a single TryCopyFrame call. Implementers can override it to report more regions.
    /// </summary>
    public bool TryCopyFrameRegions(
        nint destination,
        int destinationStride,
        int capacity,
        Span<EmbeddedRdpDamageRect> damageRectangles,
        out EmbeddedRdpFrameInfo frameInfo,
        out int damageRectangleCount)
    {
        // Both outputs are reset first, so a false return leaves the count at zero. If
        // TryCopyFrame succeeded but reported no damage, frameInfo still holds that frame's info.
        frameInfo = default;
        damageRectangleCount = 0;
        // An empty span short-circuits before any frame is copied.
        if (damageRectangles.IsEmpty
            || !TryCopyFrame(destination, destinationStride, capacity, out frameInfo)
            || !frameInfo.HasDamage)
        {
            return false;
        }

        damageRectangles[0] = EmbeddedRdpDamageRect.FromFrameInfo(frameInfo);
        damageRectangleCount = 1;
        return true;
    }
}
