/*
 * Holds three remote desktop switches that can be changed with Apply while other threads read
 * them. Each flag is an int read and written through Volatile, so readers see a recent value
 * without locks. Apply writes the three one after another, so a reader may briefly see a mix of
 * old and new values.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class RemoteDesktopRuntimeSettings
{
    /// <summary>
    /// A value of 1 means on. The clipboard starts enabled, while audio and multi-monitor start
    /// off.
    /// </summary>
    private int _clipboardEnabled = 1;
    private int _audioPlayback;
    private int _multiMonitor;

    public bool ClipboardEnabled => Volatile.Read(ref _clipboardEnabled) != 0;

    public bool AudioPlayback => Volatile.Read(ref _audioPlayback) != 0;

    public bool MultiMonitor => Volatile.Read(ref _multiMonitor) != 0;

    public void Apply(bool clipboardEnabled, bool audioPlayback, bool multiMonitor)
    {
        Volatile.Write(ref _clipboardEnabled, clipboardEnabled ? 1 : 0);
        Volatile.Write(ref _audioPlayback, audioPlayback ? 1 : 0);
        Volatile.Write(ref _multiMonitor, multiMonitor ? 1 : 0);
    }
}
