/*
 * Defines the payload shapes for control messages: a hello and acknowledgement handshake, ping and
 * pong, stream opening with acknowledgement or rejection, and a general error. Most properties
 * have defaults. A hello built without initializers therefore carries a fresh random session token
 * and the full protocol list, and a ping carries a new nonce and the current UTC time.
 */
namespace RemoteAccessManager.Protocol.Control;

/// <summary>
/// Indicates the endpoint role performing the handshake.
/// </summary>
public enum RentaliaEndpointRole
{
    Client,
    Agent
}

public sealed record RentaliaHelloPayload
{
    public string ClientName { get; init; } = "RemoteAccessManager";

    public string ClientVersion { get; init; } = "0.1.0";

    public int ProtocolVersion { get; init; } = RentaliaConstants.Version;

    public string[] SupportedProtocols { get; init; } =
    [
        "ram.health.v1",
        "ram.shell.v1",
        "ram.files.v1",
        "ram.files.v2",
        "ram.exec.v1",
        "ram.exec.v2",
        "ram.system.v1"
    ];

    /// <summary>
    /// Each new instance gets a new GUID in hyphenated "D" form unless an initializer sets one.
    /// </summary>
    public string SessionToken { get; init; } = Guid.NewGuid().ToString("D");
}

public sealed record RentaliaHelloAckPayload
{
    public string AgentName { get; init; } = "RemoteAccessManager.Agent";

    public string AgentVersion { get; init; } = "0.1.0";

    public int ProtocolVersion { get; init; } = RentaliaConstants.Version;

    public string WindowsUser { get; init; } = string.Empty;

    public string MachineName { get; init; } = string.Empty;

    public int SessionId { get; init; }

    public bool IsAdministrator { get; init; }

    /// <summary>
    /// This list matches the hello default but is a separate array, so editing one does not change
    /// the other.
    /// </summary>
    public string[] SupportedProtocols { get; init; } =
    [
        "ram.health.v1",
        "ram.shell.v1",
        "ram.files.v1",
        "ram.files.v2",
        "ram.exec.v1",
        "ram.exec.v2",
        "ram.system.v1"
    ];

    public string SessionTokenEcho { get; init; } = string.Empty;
}

public sealed record RentaliaPingPayload
{
    /// <summary>
    /// The default nonce is a new GUID in 32-digit "N" form, without hyphens.
    /// </summary>
    public string Nonce { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset SentAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record RentaliaPongPayload
{
    public string Nonce { get; init; } = string.Empty;

    /// <summary>
    /// This has no initializer, so it stays default(DateTimeOffset) unless set, whereas
    /// ReceivedAtUtc defaults to the time of construction.
    /// </summary>
    public DateTimeOffset SentAtUtc { get; init; }

    public DateTimeOffset ReceivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record RentaliaOpenStreamPayload
{
    public uint StreamId { get; init; }

    public string Protocol { get; init; } = string.Empty;

    public string MetadataJson { get; init; } = string.Empty;
}

public sealed record RentaliaOpenStreamAckPayload
{
    public uint StreamId { get; init; }
}

public sealed record RentaliaOpenStreamRejectPayload
{
    public uint StreamId { get; init; }

    public RentaliaErrorCode ErrorCode { get; init; } = RentaliaErrorCode.Unknown;

    public string Message { get; init; } = string.Empty;
}

public sealed record RentaliaErrorPayload
{
    public RentaliaErrorCode ErrorCode { get; init; } = RentaliaErrorCode.Unknown;

    public string Message { get; init; } = string.Empty;
}
