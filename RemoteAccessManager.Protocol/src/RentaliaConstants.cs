namespace RemoteAccessManager.Protocol;

public static class RentaliaConstants
{
    public const uint Magic = 0x584D5552; // RUMX, little-endian
    public const ushort Version = 1;
    public const ushort HeaderLength = 24;
    public const int MaxFramePayload = 64 * 1024;
    public const int MaxOpenStreams = 32;
    public const int MaxPendingBytesPerStream = 4 * 1024 * 1024;

    public const string HealthProtocol = "ram.health.v1";
    public const string ShellProtocol = "ram.shell.v1";
    public const string FilesProtocol = "ram.files.v1";
    public const string FilesProtocolV2 = "ram.files.v2";
    public const string ExecProtocol = "ram.exec.v1";
    public const string ExecProtocolV2 = "ram.exec.v2";
    public const string SystemProtocol = "ram.system.v1";

    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(10);
}
