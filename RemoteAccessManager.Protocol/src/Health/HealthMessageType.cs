/*
 * One-byte codes for ping, pong, and metrics request and response messages.
 */
namespace RemoteAccessManager.Protocol.Health
{
    public enum HealthMessageType : byte
    {
        Ping = 1,
        Pong = 2,
        MetricsRequest = 3,
        MetricsResponse = 4,
    }
}
