using RemoteAccessManager.Core.Interfaces;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Tests.Core;

public sealed class EmbeddedRdpFrameTests
{
    private sealed class FrameSession(EmbeddedRdpFrameInfo? frame) : IEmbeddedRdpSession
    {
        public bool TryCopyFrame(nint destination, int destinationStride, int capacity, out EmbeddedRdpFrameInfo frameInfo)
        {
            frameInfo = frame ?? default;
            return frame is not null;
        }

        public ConnectionSession SessionInfo => throw new NotSupportedException();
        public EmbeddedRdpSessionState State => throw new NotSupportedException();
        public string? StatusMessage => null;
        public ulong FrameVersion => 0;
        public ulong CursorVersion => 0;
        public EmbeddedRdpClipboardTransferProgress ClipboardTransferProgress => throw new NotSupportedException();
        public EmbeddedRdpNetworkStatistics NetworkStatistics => throw new NotSupportedException();
        public bool TryCopyFullFrame(nint destination, int destinationStride, int capacity, out EmbeddedRdpFrameInfo frameInfo) => throw new NotSupportedException();
        public bool TryCopyCursor(nint destination, int capacity, out EmbeddedRdpCursorInfo cursorInfo) => throw new NotSupportedException();
        public bool Resize(int width, int height, int desktopScaleFactor, int deviceScaleFactor) => false;
        public bool SendMouseMove(int x, int y) => false;
        public bool SendMouseButton(EmbeddedRdpMouseButton button, bool down, int x, int y) => false;
        public bool SendMouseWheel(int delta, bool horizontal, int x, int y) => false;
        public bool SendScancode(uint scancode, bool down, bool repeat) => false;
        public bool SendUnicodeKeyboardEvent(ushort codeUnit, bool release) => false;
        public void SetClipboardSyncEnabled(bool enabled) { }
        public bool CancelClipboardTransfer() => false;
        public void Dispose() { }
    }

    [Fact]
    public void FrameInfoDescribesItsDamage()
    {
        var full = new EmbeddedRdpFrameInfo(100, 50, 400, 1, 0, 0, 100, 50);
        var partial = new EmbeddedRdpFrameInfo(100, 50, 400, 2, 10, 20, 30, 5);

        Assert.True(full.IsFullFrameDamage);
        Assert.True(partial.HasDamage);
        Assert.False(partial.IsFullFrameDamage);
        Assert.False((partial with { DamageHeight = 0 }).HasDamage);
        Assert.Equal(new EmbeddedRdpDamageRect(10, 20, 30, 5), EmbeddedRdpDamageRect.FromFrameInfo(partial));
        Assert.True(new EmbeddedRdpDamageRect(1, 1, 0, 5).IsEmpty);
    }

    [Fact]
    public void DefaultFrameRegionsCopyReportsTheOneDamageRectangle()
    {
        var partial = new EmbeddedRdpFrameInfo(100, 50, 400, 2, 10, 20, 30, 5);
        var rectangles = new EmbeddedRdpDamageRect[EmbeddedRdpDamageLimits.MaximumRectangles];

        IEmbeddedRdpSession session = new FrameSession(partial);
        Assert.True(session.TryCopyFrameRegions(0, 400, 20000, rectangles, out var frame, out var count));
        Assert.Equal((partial, 1, new EmbeddedRdpDamageRect(10, 20, 30, 5)), (frame, count, rectangles[0]));

        Assert.False(session.TryCopyFrameRegions(0, 400, 20000, Span<EmbeddedRdpDamageRect>.Empty, out _, out count));
        Assert.False(((IEmbeddedRdpSession)new FrameSession(partial with { DamageWidth = 0 })).TryCopyFrameRegions(0, 400, 20000, rectangles, out _, out count));
        Assert.Equal(0, count);
        Assert.False(((IEmbeddedRdpSession)new FrameSession(null)).TryCopyFrameRegions(0, 400, 20000, rectangles, out _, out _));
    }
}
