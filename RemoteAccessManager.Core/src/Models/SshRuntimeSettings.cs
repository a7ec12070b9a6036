/*
 * Holds SSH timing and host-key settings that Apply can change while other threads read them.
 * Apply clamps each number into a fixed range and stores it with a Volatile write, and every
 * getter reads with Volatile.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class SshRuntimeSettings
{
    /// <summary>
    /// ServerAliveCountMax is not a parameter of Apply, and each Apply call resets it to this
    /// value.
    /// </summary>
    private const int DefaultServerAliveCountMax = 3;

    private int _connectionTimeoutSeconds = 10;
    private int _keepAliveSeconds = 30;
    private int _serverAliveCountMax = DefaultServerAliveCountMax;
    private int _monitoringRequestTimeoutSeconds = 15;
    /// <summary>
    /// A value of 1 means new host keys are accepted, and that is the starting state.
    /// </summary>
    private int _acceptNewHostKeys = 1;

    public int ConnectionTimeoutSeconds => Volatile.Read(ref _connectionTimeoutSeconds);

    public int KeepAliveSeconds => Volatile.Read(ref _keepAliveSeconds);

    public int ServerAliveCountMax => Volatile.Read(ref _serverAliveCountMax);

    public int MonitoringRequestTimeoutSeconds => Volatile.Read(ref _monitoringRequestTimeoutSeconds);

    public bool AcceptNewHostKeys => Volatile.Read(ref _acceptNewHostKeys) != 0;

    public void Apply(
        int connectionTimeoutSeconds,
        int keepAliveSeconds,
        int monitoringRequestTimeoutSeconds,
        bool acceptNewHostKeys)
    {
        // Connection and monitoring timeouts are kept between 2 and 120 seconds, and keep-alive
        // between 0 and 300. Example: 1 becomes 2, and 500 becomes 120 for a timeout or 300 for
        // keep-alive.
        Volatile.Write(ref _connectionTimeoutSeconds, Math.Clamp(connectionTimeoutSeconds, 2, 120));
        Volatile.Write(ref _keepAliveSeconds, Math.Clamp(keepAliveSeconds, 0, 300));
        Volatile.Write(ref _serverAliveCountMax, DefaultServerAliveCountMax);
        Volatile.Write(ref _monitoringRequestTimeoutSeconds, Math.Clamp(monitoringRequestTimeoutSeconds, 2, 120));
        Volatile.Write(ref _acceptNewHostKeys, acceptNewHostKeys ? 1 : 0);
    }
}
