/*
 * Sixteen-bit message codes grouped with gaps: 1–4 handshake and ping, 10–12 stream opening, 20–21
 * data, 30–31 closing, 40 error.
 */
namespace RemoteAccessManager.Protocol;

public enum RentaliaMessageType : ushort
{
    Hello = 0x0001,
    HelloAck = 0x0002,
    Ping = 0x0003,
    Pong = 0x0004,
    OpenStream = 0x000A,
    OpenStreamAck = 0x000B,
    OpenStreamReject = 0x000C,
    Data = 0x0014,
    WindowUpdate = 0x0015,
    CloseStream = 0x001E,
    ResetStream = 0x001F,
    Error = 0x0028
}
