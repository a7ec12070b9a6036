/*
 * Disposable embedded RDP runtime. It reports detection status and starts sessions from an initial
 * pixel size and desktop and device scale factors.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IEmbeddedRdpRuntime : IDisposable
{
    ToolDetectionResult GetStatus();

    Task<IEmbeddedRdpSession> StartSessionAsync(
        ConnectionDefinition connection,
        int initialWidth,
        int initialHeight,
        int initialDesktopScaleFactor,
        int initialDeviceScaleFactor,
        CancellationToken cancellationToken);
}
